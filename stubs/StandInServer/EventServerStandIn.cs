/*
 * Stands in for an event server: the peer the Central server's HostSession/PacketHandler connect to
 * (host type eventServer) and speak the <{prefix}Surveillance> XML with over TCP, UTF-8.
 *
 *   StandInServer event <port> <user> <password> <data file> [<event file>|-] [<prefix>]
 *
 * Listens on 127.0.0.1:<port>. On each connection it speaks first (a greeting reply naming the server
 * object), then answers the commands the Central server sends:
 *   197001 Sign In                  checks parameter/login/{user,pass} against the arguments; Enabled with a
 *                                   new event client id, or Error with the reason
 *   197002 Request Status Condenser for the signed-in client id: Enabled with the status list id (the server id)
 *   197003 Request Status           for that list id: the status list of the cameras in the data file
 *   any other token                 a reply with base Error
 * It sends <alive/> to every connection at half the alive interval, and a <bubble> to every signed-in
 * connection for each event line read from standard input or appended to the event file:
 *   <camera id> <status text>       a camera event; the server's own id instead of a camera id gives a
 *                                   server event (base XMLBubble)
 * The data file is read again for every status list, alive pass and event, so edits take effect at once;
 * its format is described in event-cameras.txt beside this file. What it receives is printed (the password
 * masked), and what it sends is printed as "send".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace StandInServer
{
	public static class EventServerStandIn
	{
		/// <summary>One accepted connection; signedIn stays false until a 197001 with the right login.</summary>
		private class Session
		{
			public Socket socket;
			public string clientId;
			public bool signedIn;
		}

		/// <summary>What the data file says: the server's own fields and one camera per row.</summary>
		private class Data
		{
			public string id = "", name = "", classification = "";
			public int aliveInterval = 60;
			public List<string[]> cameras = new List<string[]>(); // classification, id, name, status[, guid]
		}

		private static string user, password, dataFile, prefix = "Central";
		private static readonly List<Session> sessions = new List<Session>();
		private static readonly UTF8Encoding utf8 = new UTF8Encoding(false);

		public static int Run(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: StandInServer event <port> <user> <password> <data file> [<event file>|-] [<prefix>]");
				return 2;
			}
			int port = int.Parse(args[0]);
			user = args[1];
			password = args[2];
			dataFile = args[3];
			if (args.Length > 5)
				prefix = args[5];
			ReadData(); // fails early on a missing or bad data file

			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("event server listening on 127.0.0.1:" + port);
			Start(AliveLoop);
			Start(() => TesterInput.Read(Console.In, Event));
			if (args.Length > 4 && args[4] != "-")
				Start(() => TesterInput.Follow(args[4], Event));
			while (true)
			{
				Session s = new Session { socket = listener.AcceptSocket() };
				Console.WriteLine("connection from " + s.socket.RemoteEndPoint);
				lock (sessions)
					sessions.Add(s);
				Start(() => Serve(s));
			}
		}

		private static void Start(ThreadStart body)
		{
			new Thread(body) { IsBackground = true }.Start();
		}

		private static Data ReadData()
		{
			Data d = new Data();
			foreach (string raw in File.ReadAllLines(dataFile))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				int eq = line.IndexOf('=');
				if (eq > 0 && line.IndexOf(';') < 0)
				{
					string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
					if (key == "id") d.id = value;
					else if (key == "name") d.name = value;
					else if (key == "classification") d.classification = value;
					else if (key == "aliveinterval") d.aliveInterval = int.Parse(value);
					else throw new FormatException(dataFile + ": unknown key " + key);
					continue;
				}
				string[] f = line.Split(';');
				if (f.Length < 4)
					throw new FormatException(dataFile + ": a camera line needs classification;id;name;status[;guid]: " + line);
				d.cameras.Add(f);
			}
			if (d.id == "")
				throw new FormatException(dataFile + ": no id=");
			return d;
		}

		/// <summary>Reads the connection, cutting messages at the closing root tag as HostSession does.</summary>
		private static void Serve(Session s)
		{
			string end = "</" + prefix + "Surveillance>";
			Decoder decoder = utf8.GetDecoder();
			byte[] buf = new byte[10000];
			char[] chars = new char[10000];
			StringBuilder text = new StringBuilder();
			try
			{
				Data d = ReadData();
				Send(s, "<reply><object><id>" + X(d.id) + "</id><classification>" + X(d.classification) + "</classification></object>" +
					"<product><name>" + X(d.name) + "</name><version>" + typeof(EventServerStandIn).Assembly.GetName().Version + "</version></product></reply>");
				int n;
				while ((n = s.socket.Receive(buf)) > 0)
				{
					text.Append(chars, 0, decoder.GetChars(buf, 0, n, chars, 0));
					int at;
					while ((at = text.ToString().IndexOf(end)) >= 0)
					{
						string message = text.ToString(0, at + end.Length).TrimStart('\r', '\n', '\0', '\uFEFF');
						text.Remove(0, at + end.Length);
						Console.WriteLine("recv: " + Regex.Replace(message, "<pass>.*?</pass>", "<pass>***</pass>"));
						Handle(s, message);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("connection error: " + e.Message);
			}
			lock (sessions)
				sessions.Remove(s);
			s.socket.Close();
			Console.WriteLine("connection closed");
		}

		private static void Handle(Session s, string message)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(message);
			XmlElement root = doc.DocumentElement;
			if (root.Name != prefix + "Surveillance")
			{
				Console.WriteLine("ignored: root is not " + prefix + "Surveillance");
				return;
			}
			foreach (XmlElement command in root.SelectNodes("command"))
			{
				string token = command.GetAttribute("token");
				string destination = Text(command, "action/destinations/object/id");
				Data d = ReadData();
				if (token == "197001")
				{
					if (Text(command, "parameter/login/user") == user && Text(command, "parameter/login/pass") == password)
					{
						s.clientId = Guid.NewGuid().ToString();
						s.signedIn = true;
						Reply(s, token, "<object><id>" + s.clientId + "</id><status>Enabled</status></object>");
					}
					else
					{
						s.signedIn = false;
						Reply(s, token, "<object><id>" + X(destination) + "</id><status>Error</status><error>Wrong user name or password</error></object>");
					}
				}
				else if (token == "197002" && s.signedIn && destination == s.clientId)
					Reply(s, token, "<object><id>" + X(d.id) + "</id><status>Enabled</status></object>");
				else if (token == "197003" && s.signedIn && destination == d.id)
				{
					StringBuilder list = new StringBuilder("<object><statuslist><object><classification>StatusList</classification>");
					list.Append("<id>" + X(d.id) + "</id><name>" + X(d.name) + "</name><aliveinterval>" + d.aliveInterval + "</aliveinterval>");
					foreach (string[] c in d.cameras)
						list.Append(CameraObject(c, c[3]));
					Reply(s, token, list.Append("</object></statuslist></object>").ToString());
				}
				else
					Reply(s, token, "<base>Error</base><error>" + (s.signedIn ? "Unknown command or destination" : "Not signed in") + "</error>");
			}
		}

		private static string CameraObject(string[] c, string status)
		{
			return "<object><classification>" + X(c[0]) + "</classification><id>" + X(c[1]) + "</id><name>" + X(c[2]) +
				"</name><status>" + X(status) + "</status>" + (c.Length > 4 && c[4] != "" ? "<guid>" + X(c[4]) + "</guid>" : "") + "</object>";
		}

		private static void Reply(Session s, string token, string body)
		{
			Send(s, "<reply token=\"" + X(token) + "\">" + body + "</reply>");
		}

		private static void Send(Session s, string body)
		{
			string message = "<?xml version=\"1.0\"?><" + prefix + "Surveillance protocolVersion=\"2.0\">" + body + "</" + prefix + "Surveillance>";
			byte[] bytes = utf8.GetBytes(message);
			try
			{
				lock (s)
					s.socket.Send(bytes);
				Console.WriteLine("send: " + body);
			}
			catch (Exception e)
			{
				Console.WriteLine("send failed: " + e.Message);
			}
		}

		private static void AliveLoop()
		{
			while (true)
			{
				int interval = 60;
				try
				{
					interval = ReadData().aliveInterval;
				}
				catch (Exception e)
				{
					Console.WriteLine("data file: " + e.Message);
				}
				Thread.Sleep(Math.Max(1, interval) * 500);
				foreach (Session s in Snapshot())
					Send(s, "<alive/>");
			}
		}

		private static Session[] Snapshot()
		{
			lock (sessions)
				return sessions.ToArray();
		}

		private static void Event(string line)
		{
			line = line.Trim();
			if (line.Length == 0)
				return;
			int space = line.IndexOf(' ');
			string id = space < 0 ? line : line.Substring(0, space);
			string status = space < 0 ? "" : line.Substring(space + 1).Trim();
			Data d;
			try
			{
				d = ReadData();
			}
			catch (Exception e)
			{
				Console.WriteLine("data file: " + e.Message);
				return;
			}
			string source;
			if (id == d.id)
				source = "<base>XMLBubble</base><source><object><id>" + X(d.id) + "</id><status>" + X(status) + "</status></object></source>";
			else
			{
				string[] camera = d.cameras.Find(c => c[1] == id);
				if (camera == null)
				{
					Console.WriteLine("event ignored: no camera " + id + " in " + dataFile);
					return;
				}
				source = "<base>XMLEvent</base><source><object><id>" + X(d.id) + "</id>" + CameraObject(camera, status) + "</object></source>";
			}
			string spawnTime = "<spawnTime format=\"UTC\">" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "</spawnTime>";
			Session[] signedIn = Array.FindAll(Snapshot(), s => s.signedIn);
			if (signedIn.Length == 0)
				Console.WriteLine("event not sent: no signed-in connection");
			foreach (Session s in signedIn)
				Send(s, "<bubble>" + spawnTime + source + "</bubble>");
		}

		private static string Text(XmlNode node, string path)
		{
			XmlNode n = node.SelectSingleNode(path);
			return n == null ? null : n.InnerText;
		}

		private static string X(string s)
		{
			return SecurityElement.Escape(s ?? "");
		}
	}
}
