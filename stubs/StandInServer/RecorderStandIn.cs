/*
 * Stands in for a recording server with its image server, and for a management server: the peers
 * the Central server reaches through the VideoOS.Common stand-in proxies (CommandService,
 * RecorderStatusService), the image server clients' systeminfo.xml and "methodcall" protocol, and
 * the map service's token check.
 *
 *   StandInServer recorder <port> <data file> <image folder> [<status file>|-]
 *
 * Listens on 127.0.0.1:<port>; one port serves all of the following, told apart by the first line:
 *   POST <any path>                  a proxy call: <call method=".." token=".."> (see stubs/Vendor/
 *                                    VideoOS.Common/Protocols.cs, CommandService.cs, Proxy.Recorder.Status.cs),
 *                                    answered with <result> or <fault> (500; 401 for a failed Login)
 *   GET /systeminfo.xml              Basic auth; the data file as the image server's system info
 *                                    (methodresponse/userok, engines/engine..., as ImageServerClientBase reads it;
 *                                    the first recorder is the master engine, the others slaves); no
 *                                    Authorization header: 401, a wrong user or password: userok NO
 *   GET /tokenvalidation.xml?token=  <methodresponse><user/><pass/></methodresponse> of the user the token
 *                                    was given to, both empty for an unknown or expired token
 *   <?xml..?><methodcall>..</methodcall> + blank line   the image protocol: connect (user and password,
 *                                    or a login token, or "user:password" as connectiontoken; answers
 *                                    <connected>yes|no</connected>), goto <time> (the camera's image nearest
 *                                    that time: Content-Type, Content-Length and Current header lines, a blank
 *                                    line, the JPEG), output <outputname> (an empty answer)
 * Login gives a token "TOKEN#<n>#<host:port>#<host:port>" (the address the client used, so the map service
 * checks it here) that lives for the data file's session time. Every other call needs a live token:
 * "No token supplied" / "Token invalid" otherwise. Triggers (event, output, preset, PTZ) and what else it
 * is asked are printed to standard output.
 *
 * Data file (XML; read again whenever it changes):
 *   <recorderdata sessionminutes="60" version="{answer of GetSmartClientVersion}">
 *     <user name="admin" password="secret"/>            name may be domain\name; a bare name also matches
 *                                                       a domain\name login
 *     <eventtype id="{guid}" name="Door" type="Generic"/>   type as systeminfo's globalevents give it
 *     <recorder id="{guid}" name=".." description=".." timezone=".." uri="http://127.0.0.1:{port}/" mac="..">
 *       <camera id="{guid}" name=".." ptz="yes" pan="absolute" tilt="relative" zoom="absolute" center="yes"
 *               rectangle="no" ipix="no" matrix="{port:addr:port2:user:pass}"> <preset>Home</preset> </camera>
 *       <input id="{guid}" name=".." camera="{guid}"/>   camera: the camera systeminfo lists it under
 *       <output id="{guid}" name=".." camera="{guid}"/>  (default: the recorder's first camera)
 *       <microphone id="{guid}" name=".."/>  <speaker id="{guid}" name=".."/>
 *     </recorder>
 *   </recorderdata>
 * GetConfiguration answers the eventtype and recorder elements as they are (a recorder without description
 * or timezone is reported without them). Built-in events use the ids in stubs/Vendor/VideoOS.Common/Integration.cs.
 * Images: <image folder>/<camera guid>/<Unix ms>.jpg, the file name being the image's time.
 *
 * Statuses for the open status sessions, one per line on standard input or appended to the status file:
 *   event <event id> <source id> [<sequence no>]      to sessions subscribed to the event id
 *   camera <device id> <enabled> <started> <error>    (0/1) to sessions subscribed to the device
 *   input|output <device id> active|inactive          to sessions subscribed to the device
 *   config                                            to sessions subscribed to configuration changes
 * Each is stamped with the current time; GetStatus hands over what has been queued for its session.
 * A sample data file and images are in recorder-sample/ beside this file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace StandInServer
{
	public static class RecorderStandIn
	{
		private class Session
		{
			public Guid recorder;
			public HashSet<Guid> devices = new HashSet<Guid>(), events = new HashSet<Guid>();
			public bool configuration;
			public List<string> queue = new List<string>();
		}

		private class Token
		{
			public XmlElement user;
			public DateTime expires;
		}

		/// <summary>Raised for a call that fails: its message goes back as the fault.</summary>
		private class Fault : Exception
		{
			public int status;
			public Fault(string message, int status = 500) : base(message) { this.status = status; }
		}

		private static string dataFile, imageFolder;
		private static int port;
		private static XmlDocument data;
		private static DateTime dataTime;
		private static long sequence;
		private static readonly object sync = new object();
		private static readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
		private static readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
		private static readonly UTF8Encoding utf8 = new UTF8Encoding(false);

		public static int Run(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: StandInServer recorder <port> <data file> <image folder> [<status file>|-]");
				return 2;
			}
			port = int.Parse(args[0]);
			dataFile = args[1];
			imageFolder = args[2];
			Data(); // fails early on a missing or bad data file
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("recorder listening on 127.0.0.1:" + port);
			Start(() => TesterInput.Read(Console.In, Status));
			if (args.Length > 3 && args[3] != "-")
				Start(() => TesterInput.Follow(args[3], Status));
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Start(() => Serve(client));
			}
		}

		private static void Start(ThreadStart body)
		{
			new Thread(body) { IsBackground = true }.Start();
		}

		private static XmlElement Data()
		{
			lock (sync)
			{
				DateTime changed = File.GetLastWriteTimeUtc(dataFile);
				if (data == null || changed != dataTime)
				{
					XmlDocument d = new XmlDocument();
					d.Load(dataFile);
					data = d;
					dataTime = changed;
				}
				return data.DocumentElement;
			}
		}

		#region connections

		private static void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				List<byte> buffer = new List<byte>();
				XmlElement camera = null;
				try
				{
					while (true)
					{
						string head = ReadHead(stream, buffer);
						if (head == null)
							return;
						if (head.TrimStart().StartsWith("<"))
							camera = MethodCall(head, stream, camera);
						else if (!Http(head, stream, buffer))
							return;
					}
				}
				catch (IOException)
				{
				}
				catch (Exception e)
				{
					Console.WriteLine("connection error: " + e.Message);
				}
			}
		}

		/// <summary>Bytes up to a blank line (CR LF CR LF), as text without it; null at the end of the stream.</summary>
		private static string ReadHead(Stream stream, List<byte> buffer)
		{
			byte[] chunk = new byte[4096];
			while (true)
			{
				for (int i = 3; i < buffer.Count; i++)
					if (buffer[i - 3] == 13 && buffer[i - 2] == 10 && buffer[i - 1] == 13 && buffer[i] == 10)
					{
						string head = utf8.GetString(buffer.GetRange(0, i - 3).ToArray());
						buffer.RemoveRange(0, i + 1);
						return head;
					}
				int n = stream.Read(chunk, 0, chunk.Length);
				if (n <= 0)
					return null;
				buffer.AddRange(new ArraySegment<byte>(chunk, 0, n));
			}
		}

		private static byte[] ReadBody(Stream stream, List<byte> buffer, int length)
		{
			byte[] chunk = new byte[4096];
			while (buffer.Count < length)
			{
				int n = stream.Read(chunk, 0, chunk.Length);
				if (n <= 0)
					throw new IOException("connection closed");
				buffer.AddRange(new ArraySegment<byte>(chunk, 0, n));
			}
			byte[] body = buffer.GetRange(0, length).ToArray();
			buffer.RemoveRange(0, length);
			return body;
		}

		/// <summary>
		/// Writes header lines, a blank line and the body in one piece. The image server clients read
		/// 1000 bytes at a time and drop a last piece of 3 bytes or less, so a padding header line
		/// keeps the total off such a length.
		/// </summary>
		private static void Send(Stream stream, string head, byte[] body)
		{
			int rest = (utf8.GetByteCount(head) + 2 + body.Length) % 1000;
			if (rest >= 1 && rest <= 3)
				head += "Padding: ....\r\n";
			byte[] h = utf8.GetBytes(head + "\r\n");
			byte[] all = new byte[h.Length + body.Length];
			h.CopyTo(all, 0);
			body.CopyTo(all, h.Length);
			stream.Write(all, 0, all.Length);
		}

		#endregion

		#region HTTP

		/// <summary>Answers one HTTP request; false when the connection is to be closed.</summary>
		private static bool Http(string head, Stream stream, List<byte> buffer)
		{
			string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
			string[] request = lines[0].Split(' ');
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(':');
				if (colon > 0)
					headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
			}
			string value;
			int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
			byte[] body = ReadBody(stream, buffer, length);
			string target = request.Length > 1 ? request[1] : "/";
			string path = target.Split('?')[0].ToLowerInvariant();
			string query = target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "";
			string host = headers.TryGetValue("Host", out value) ? value : "127.0.0.1:" + port;

			int status = 200;
			string extra = "", answer;
			if (request[0] == "POST")
				answer = Call(utf8.GetString(body), headers, host, out status);
			else if (path == "/systeminfo.xml")
			{
				if (!headers.ContainsKey("Authorization"))
				{
					status = 401;
					extra = "WWW-Authenticate: Basic realm=\"recorder\"\r\n";
					answer = "<fault>Authorization needed</fault>";
				}
				else
				{
					XmlElement user = BasicUser(headers);
					Console.WriteLine("SYSTEMINFO " + (user == null ? "refused" : "to " + user.GetAttribute("name")));
					answer = user == null ? "<?xml version=\"1.0\" encoding=\"utf-8\"?><methodresponse><userok>NO</userok></methodresponse>" : SystemInfo();
				}
			}
			else if (path == "/tokenvalidation.xml")
			{
				string token = "";
				foreach (string pair in query.Split('&'))
					if (pair.StartsWith("token="))
						token = Uri.UnescapeDataString(pair.Substring(6).Replace('+', ' '));
				XmlElement user = TokenUser(token);
				Console.WriteLine("TOKENVALIDATION " + (user == null ? "invalid" : "valid for " + user.GetAttribute("name")));
				answer = "<?xml version=\"1.0\" encoding=\"utf-8\"?><methodresponse><user>" + E(user == null ? "" : user.GetAttribute("name"))
					+ "</user><pass>" + E(user == null ? "" : user.GetAttribute("password")) + "</pass></methodresponse>";
			}
			else
			{
				status = 404;
				answer = "<fault>Not found: " + E(target) + "</fault>";
			}
			string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : "Internal Server Error";
			Send(stream, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + utf8.GetByteCount(answer) + "\r\n" + extra, utf8.GetBytes(answer));
			bool close = (headers.TryGetValue("Connection", out value) && value.ToLowerInvariant() == "close") || lines[0].EndsWith("HTTP/1.0");
			return !close;
		}

		/// <summary>The data file's user named by a Basic Authorization header with the right password, or null.</summary>
		private static XmlElement BasicUser(Dictionary<string, string> headers)
		{
			string value;
			if (!headers.TryGetValue("Authorization", out value) || !value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return null;
			string pair = utf8.GetString(Convert.FromBase64String(value.Substring(6).Trim()));
			int colon = pair.IndexOf(':');
			return colon < 0 ? null : User(pair.Substring(0, colon), pair.Substring(colon + 1));
		}

		private static XmlElement User(string name, string password)
		{
			string bare = name.Substring(name.LastIndexOf('\\') + 1);
			foreach (XmlElement u in Data().SelectNodes("user"))
			{
				string n = u.GetAttribute("name");
				if ((String.Equals(n, name, StringComparison.OrdinalIgnoreCase) || (!n.Contains("\\") && String.Equals(n, bare, StringComparison.OrdinalIgnoreCase)))
					&& u.GetAttribute("password") == password)
					return u;
			}
			return null;
		}

		private static XmlElement TokenUser(string token)
		{
			lock (sync)
			{
				Token t;
				return token != null && tokens.TryGetValue(token, out t) && t.expires > DateTime.UtcNow ? t.user : null;
			}
		}

		#endregion

		#region proxy calls

		private static string Call(string body, Dictionary<string, string> headers, string host, out int status)
		{
			status = 200;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(body);
				XmlElement call = doc.DocumentElement;
				string method = call.GetAttribute("method");
				if (method == "Login")
					return Login(BasicUser(headers), Arg(call, "instance"), host);
				string token = call.GetAttribute("token");
				if (token == "")
					throw new Fault("No token supplied");
				if (TokenUser(token) == null)
					throw new Fault("Token invalid");
				string result = Dispatch(method, call);
				return result.StartsWith("<result") ? result : "<result>" + result + "</result>";
			}
			catch (Fault f)
			{
				status = f.status;
				return "<fault>" + E(f.Message) + "</fault>";
			}
			catch (Exception e)
			{
				status = 500;
				return "<fault>" + E(e.GetType().Name + ": " + e.Message) + "</fault>";
			}
		}

		private static string Login(XmlElement user, string instance, string host)
		{
			if (user == null)
				throw new Fault("Login failed", 401);
			int minutes = int.Parse(Data().GetAttribute("sessionminutes"));
			string token = "TOKEN#" + Guid.NewGuid().ToString("N") + "#" + host + "#" + host;
			lock (sync)
				tokens[token] = new Token { user = user, expires = DateTime.UtcNow.AddMinutes(minutes) };
			Console.WriteLine("LOGIN " + user.GetAttribute("name") + " instance " + instance);
			return "<result><token>" + E(token) + "</token><ttl>" + minutes * 60 + "</ttl></result>";
		}

		private static string Dispatch(string method, XmlElement call)
		{
			XmlElement root = Data();
			switch (method)
			{
				case "GetConfiguration":
					StringBuilder sb = new StringBuilder();
					foreach (XmlElement e in root.SelectNodes("eventtype|recorder"))
						sb.Append(e.OuterXml);
					Console.WriteLine("CONFIGURATION");
					return sb.ToString();
				case "GetSmartClientVersion":
					return E(root.GetAttribute("version"));
				case "JPEGGetAt":
				case "JPEGGetAtOrAfter":
				{
					XmlElement camera = Device(call, "camera", "camera");
					long time = long.Parse(Arg(call, "time"));
					string image = Image(new Guid(camera.GetAttribute("id")), time, method == "JPEGGetAt" ? -1 : 1);
					Console.WriteLine(method + " " + camera.GetAttribute("name") + " " + time + " -> " + (image ?? "none"));
					if (image == null)
						return "";
					return "<result time=\"" + Path.GetFileNameWithoutExtension(image) + "\">" + Convert.ToBase64String(File.ReadAllBytes(image)) + "</result>";
				}
				case "EventTrigger":
				{
					Guid id = new Guid(Arg(call, "event"));
					XmlElement e = Find("eventtype", id) ?? Find("input", id);
					if (e == null)
						throw new Fault("Unknown event " + id);
					Console.WriteLine("EVENT " + id + " " + e.GetAttribute("name"));
					return "";
				}
				case "OutputTrigger":
				{
					XmlElement output = Device(call, "output", "output");
					Console.WriteLine("OUTPUT " + output.GetAttribute("id") + " " + output.GetAttribute("name") + " for " + Arg(call, "duration") + " ms");
					return "";
				}
				case "PresetMoveTo":
				{
					XmlElement camera = Device(call, "camera", "camera");
					string preset = Arg(call, "preset");
					if (camera.SelectSingleNode("preset[text()=" + XPathString(preset) + "]") == null)
						throw new Fault("Unknown preset " + preset);
					Console.WriteLine("PRESET " + camera.GetAttribute("name") + " " + preset);
					return "";
				}
				case "PTZSendDriverCommand":
				{
					XmlElement camera = Device(call, "camera", "camera");
					StringBuilder axes = new StringBuilder();
					foreach (XmlElement a in call.SelectNodes("args/axis"))
						axes.Append(" " + a.GetAttribute("name") + "(movement " + a.GetAttribute("movement") + ", speed " + a.GetAttribute("speed") + ", auto " + a.GetAttribute("auto") + ")");
					Console.WriteLine("PTZ " + camera.GetAttribute("name") + " " + Arg(call, "command") + axes);
					return "";
				}
				case "StartStatusSession":
				{
					Guid recorder = new Guid(Arg(call, "recorder"));
					if (Find("recorder", recorder) == null)
						throw new Fault("Unknown recorder " + recorder);
					Guid id = Guid.NewGuid();
					lock (sync)
						sessions[id] = new Session { recorder = recorder };
					Console.WriteLine("STATUS SESSION " + id + " started for recorder " + recorder);
					return id.ToString();
				}
				case "StopStatusSession":
				{
					Guid id = new Guid(Arg(call, "session"));
					lock (sync)
						sessions.Remove(id);
					Console.WriteLine("STATUS SESSION " + id + " stopped");
					return "";
				}
				case "SubscribeDeviceStatus":
				case "SubscribeEventStatus":
				case "SubscribeConfigurationStatus":
				{
					lock (sync)
					{
						Session s = StatusSession(call);
						if (method == "SubscribeConfigurationStatus")
							s.configuration = Arg(call, "subscribe") == "true";
						else
						{
							HashSet<Guid> set = new HashSet<Guid>();
							foreach (XmlElement id in call.SelectNodes("ids/id"))
								set.Add(new Guid(id.InnerText));
							if (method == "SubscribeDeviceStatus") s.devices = set; else s.events = set;
						}
					}
					Console.WriteLine(method + " " + Arg(call, "session"));
					return "";
				}
				case "GetStatus":
				{
					DateTime until = DateTime.UtcNow.AddMilliseconds(int.Parse(Arg(call, "timeout")));
					lock (sync)
					{
						Session s = StatusSession(call);
						while (s.queue.Count == 0 && DateTime.UtcNow < until)
							Monitor.Wait(sync, Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds));
						string statuses = String.Concat(s.queue.ToArray());
						s.queue.Clear();
						return statuses;
					}
				}
				default:
					throw new Fault("Unknown method " + method);
			}
		}

		private static string Arg(XmlElement call, string name)
		{
			XmlElement e = call[name];
			if (e == null)
				throw new Fault("Missing argument " + name);
			return e.InnerText;
		}

		/// <summary>The device the call names (on the recorder it names, if any); a fault when there is none.</summary>
		private static XmlElement Device(XmlElement call, string argument, string element)
		{
			Guid id = new Guid(Arg(call, argument));
			XmlElement device = Find(element, id);
			if (device == null)
				throw new Fault("Unknown " + element + " " + id);
			if (call["recorder"] != null && new Guid(call["recorder"].InnerText) != new Guid(((XmlElement)device.ParentNode).GetAttribute("id")))
				throw new Fault(element + " " + id + " is not on recorder " + call["recorder"].InnerText);
			return device;
		}

		private static XmlElement Find(string element, Guid id)
		{
			Guid g;
			foreach (XmlElement e in Data().SelectNodes("//" + element))
				if (Guid.TryParse(e.GetAttribute("id"), out g) && g == id)
					return e;
			return null;
		}

		private static Session StatusSession(XmlElement call)
		{
			Session s;
			if (!sessions.TryGetValue(new Guid(Arg(call, "session")), out s))
				throw new Fault("Unknown status session");
			return s;
		}

		/// <summary>
		/// The path of the camera's image at or before the time (direction -1), at or after it (1),
		/// or nearest to it (0); null when there is none.
		/// </summary>
		private static string Image(Guid camera, long time, int direction)
		{
			string best = null;
			long bestTime = 0;
			if (!Directory.Exists(imageFolder))
				return null;
			foreach (string folder in Directory.GetDirectories(imageFolder))
			{
				Guid g;
				if (!Guid.TryParse(Path.GetFileName(folder), out g) || g != camera)
					continue;
				foreach (string file in Directory.GetFiles(folder, "*.jpg"))
				{
					long t;
					if (!long.TryParse(Path.GetFileNameWithoutExtension(file), out t) || (direction < 0 && t > time) || (direction > 0 && t < time))
						continue;
					if (best == null || Math.Abs(t - time) < Math.Abs(bestTime - time))
					{
						best = file;
						bestTime = t;
					}
				}
			}
			return best;
		}

		#endregion

		#region image protocol

		/// <summary>Answers one methodcall; gives the camera the connection is connected to.</summary>
		private static XmlElement MethodCall(string text, Stream stream, XmlElement camera)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text.Trim());
			XmlElement call = doc.DocumentElement;
			string name = Text(call, "methodname"), request = Text(call, "requestid");
			if (name == "connect")
			{
				string param = Text(call, "connectparam"), id = "", token = "";
				foreach (string pair in param.Split('&'))
				{
					if (pair.StartsWith("id=")) id = pair.Substring(3);
					if (pair.StartsWith("connectiontoken=")) token = pair.Substring(16);
				}
				int colon = token.IndexOf(':');
				bool allowed = User(Text(call, "username"), Text(call, "password")) != null || TokenUser(token) != null
					|| (colon > 0 && !token.StartsWith("TOKEN#") && User(token.Substring(0, colon), token.Substring(colon + 1)) != null);
				Guid g;
				camera = null;
				if (allowed)
				{
					camera = Guid.TryParse(id, out g) ? Find("camera", g) : null;
					foreach (XmlElement c in Data().SelectNodes("//camera"))
						if (camera == null && c.GetAttribute("name") == Text(call, "cameraid"))
							camera = c;
				}
				Console.WriteLine("CONNECT " + Text(call, "cameraid") + " user " + Text(call, "username") + " -> " + (camera != null ? "yes" : "no"));
				string answer = "<?xml version=\"1.0\" encoding=\"utf-8\"?><methodresponse><requestid>" + E(request) + "</requestid><methodname>connect</methodname><connected>"
					+ (camera != null ? "yes" : "no") + "</connected></methodresponse>\r\n\r\n";
				byte[] bytes = utf8.GetBytes(answer);
				stream.Write(bytes, 0, bytes.Length);
				return camera;
			}
			if (name == "goto" && camera != null)
			{
				long time = long.Parse(Text(call, "time"));
				string image = Image(new Guid(camera.GetAttribute("id")), time, 0);
				Console.WriteLine("GOTO " + camera.GetAttribute("name") + " " + time + " -> " + (image ?? "none"));
				if (image != null)
				{
					byte[] jpeg = File.ReadAllBytes(image);
					Send(stream, "Content-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\nCurrent: " + Path.GetFileNameWithoutExtension(image) + "\r\n", jpeg);
					return camera;
				}
			}
			else if (name == "output" && camera != null)
			{
				string output = Text(call, "outputname");
				XmlElement found = null;
				foreach (XmlElement o in Data().SelectNodes("//output"))
					if (o.GetAttribute("name") == output)
						found = o;
				Console.WriteLine("OUTPUT " + output + (found == null ? " (unknown)" : " " + found.GetAttribute("id")) + " via " + camera.GetAttribute("name"));
			}
			else
				Console.WriteLine("METHODCALL " + name + " refused (not connected)");
			Send(stream, "Content-Type: text/plain\r\nContent-Length: 0\r\n", new byte[0]);
			return camera;
		}

		private static string Text(XmlElement e, string name)
		{
			return e[name] == null ? "" : e[name].InnerText;
		}

		private static string SystemInfo()
		{
			XmlElement root = Data();
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><methodresponse><userok>YES</userok><engines>");
			bool master = true;
			foreach (XmlElement r in root.SelectNodes("recorder"))
			{
				sb.Append("<engine name=\"" + E(r.GetAttribute("name")) + "\" master=\"" + (master ? "yes" : "no") + "\"><guid>" + r.GetAttribute("id") + "</guid>");
				if (!master)
				{
					Uri uri = new Uri(r.GetAttribute("uri"));
					sb.Append("<hostname>" + E(uri.Host) + "</hostname><port>" + uri.Port + "</port><cameras>");
					foreach (XmlElement c in r.SelectNodes("camera"))
						sb.Append("<camera cameraid=\"" + E(c.GetAttribute("name")) + "\"><guid>" + c.GetAttribute("id") + "</guid></camera>");
					sb.Append("</cameras></engine>");
					continue;
				}
				sb.Append("<macaddress>" + E(r.GetAttribute("mac")) + "</macaddress><cameras>");
				XmlElement first = r["camera"];
				foreach (XmlElement c in r.SelectNodes("camera"))
				{
					sb.Append("<camera cameraid=\"" + E(c.GetAttribute("name")) + "\"><guid>" + c.GetAttribute("id") + "</guid>");
					if (c.HasAttribute("matrix"))
						sb.Append("<mparam>" + E(c.GetAttribute("matrix")) + "</mparam><mparam2>" + E(c.GetAttribute("matrix")) + "</mparam2>");
					sb.Append("<events>" + Attached(r, "input", c, first, "<event guid=\"{0}\" type=\"Input\">{1}</event>") + "</events>");
					sb.Append("<outputs>" + Attached(r, "output", c, first, "<output guid=\"{0}\">{1}</output>") + "</outputs>");
					if (c.GetAttribute("ptz") == "yes")
					{
						sb.Append("<ptz>");
						foreach (string axis in new[] { "pan", "tilt", "zoom" })
							if (c.HasAttribute(axis))
								sb.Append("<" + axis + ">" + E(c.GetAttribute(axis)) + "</" + axis + ">");
						sb.Append("<ptzcenter>" + (c.GetAttribute("center") == "yes" ? "yes" : "no") + "</ptzcenter><ptzrectangle>" + (c.GetAttribute("rectangle") == "yes" ? "yes" : "no") + "</ptzrectangle></ptz>");
					}
					if (c.GetAttribute("ipix") == "yes")
						sb.Append("<ipix><enabled>yes</enabled></ipix>");
					if (c["preset"] != null)
					{
						sb.Append("<presets>");
						foreach (XmlElement p in c.SelectNodes("preset"))
							sb.Append("<preset>" + E(p.InnerText) + "</preset>");
						sb.Append("</presets>");
					}
					sb.Append("</camera>");
				}
				sb.Append("</cameras><globalevents>");
				foreach (XmlElement e in root.SelectNodes("eventtype"))
					sb.Append("<event guid=\"" + e.GetAttribute("id") + "\" type=\"" + E(e.HasAttribute("type") ? e.GetAttribute("type") : "Generic") + "\">" + E(e.GetAttribute("name")) + "</event>");
				sb.Append("</globalevents><audiodevices>");
				foreach (XmlElement m in r.SelectNodes("microphone"))
					sb.Append("<audiodevice><guid>" + m.GetAttribute("id") + "</guid><displayname>" + E(m.GetAttribute("name")) + "</displayname></audiodevice>");
				sb.Append("</audiodevices><speakerdevices>");
				foreach (XmlElement s in r.SelectNodes("speaker"))
					sb.Append("<speakerdevice><guid>" + s.GetAttribute("id") + "</guid><displayname>" + E(s.GetAttribute("name")) + "</displayname></speakerdevice>");
				sb.Append("</speakerdevices></engine>");
				master = false;
			}
			return sb.Append("</engines></methodresponse>").ToString();
		}

		/// <summary>The recorder's inputs or outputs that systeminfo lists under the camera.</summary>
		private static string Attached(XmlElement recorder, string element, XmlElement camera, XmlElement first, string format)
		{
			StringBuilder sb = new StringBuilder();
			foreach (XmlElement d in recorder.SelectNodes(element))
			{
				string on = d.GetAttribute("camera");
				if (on == "" ? camera == first : new Guid(on) == new Guid(camera.GetAttribute("id")))
					sb.AppendFormat(format, d.GetAttribute("id"), E(d.GetAttribute("name")));
			}
			return sb.ToString();
		}

		#endregion

		#region statuses

		private static void Status(string line)
		{
			string[] f = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (f.Length == 0)
				return;
			long now = (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;
			try
			{
				string xml;
				Guid id = Guid.Empty;
				Func<Session, bool> to;
				switch (f[0])
				{
					case "event":
						id = new Guid(f[1]);
						long seq = f.Length > 3 ? long.Parse(f[3]) : Interlocked.Increment(ref sequence);
						xml = "<event time=\"" + now + "\" eventid=\"" + id + "\" sourceid=\"" + new Guid(f[2]) + "\" seq=\"" + seq + "\"/>";
						to = s => s.events.Contains(id);
						break;
					case "camera":
						id = new Guid(f[1]);
						xml = "<camera time=\"" + now + "\" device=\"" + id + "\" enabled=\"" + f[2] + "\" started=\"" + f[3] + "\" error=\"" + f[4] + "\"/>";
						to = s => s.devices.Contains(id);
						break;
					case "input":
					case "output":
						id = new Guid(f[1]);
						string state = f[2].ToLowerInvariant() == "active" ? "Active" : f[2].ToLowerInvariant() == "inactive" ? "Inactive" : null;
						if (state == null)
							throw new FormatException("state must be active or inactive");
						xml = "<" + f[0] + " time=\"" + now + "\" device=\"" + id + "\" enabled=\"1\" started=\"1\" error=\"0\" state=\"" + state + "\"/>";
						to = s => s.devices.Contains(id);
						break;
					case "config":
						xml = "<configurationchanged time=\"" + now + "\"/>";
						to = s => s.configuration;
						break;
					default:
						throw new FormatException("unknown status " + f[0]);
				}
				int count = 0;
				lock (sync)
				{
					foreach (Session s in sessions.Values)
						if (to(s))
						{
							s.queue.Add(xml);
							count++;
						}
					Monitor.PulseAll(sync);
				}
				Console.WriteLine("STATUS " + line.Trim() + " -> " + count + " session(s)");
			}
			catch (Exception e)
			{
				Console.WriteLine("bad status line (" + e.Message + "): " + line);
			}
		}

		#endregion

		private static string E(string s)
		{
			return SecurityElement.Escape(s ?? "");
		}

		private static string XPathString(string s)
		{
			return s.Contains("'") ? "\"" + s + "\"" : "'" + s + "'";
		}
	}
}
