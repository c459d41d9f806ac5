/*
 * Stand-in for the maker's VideoOS.Common.Protocols namespace (imported by VisualElementManager;
 * nothing of it is called there). Holds the transport of this stand-in library's proxies
 * (CommandService, RecorderStatusService): each call is one HTTP POST to the proxy's URL with a
 * plain XML body of our own, answered by the server named in the URL (the stand-in server's
 * "recorder" mode answers it):
 *
 *   POST {url}   Content-Type: text/xml; charset=utf-8   Authorization: Basic base64(user:password)
 *   <call method="Login|GetConfiguration|..." token="{login token}"> <name>value</name> ... </call>
 *
 *   200  <result>...</result>        the answer, read by the calling proxy method
 *   4xx/5xx  <fault>message</fault>  thrown to the caller as Exception(message), e.g. "Token invalid"
 *
 * The user and password come from the proxy's Credentials (a NetworkCredential, or a CredentialCache
 * entry for the URL under any of the schemes Basic, Negotiate, NTLM, Digest); with a domain the user
 * is sent as domain\user. Windows' Negotiate can't be had here, so the credential always goes as
 * Basic. Values are sent as text: ids as Guid strings, times as Unix milliseconds (UTC).
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace VideoOS.Common.Protocols
{
	internal static class XmlCall
	{
		static readonly string[] schemes = { "Basic", "Negotiate", "NTLM", "Digest" };

		/// <summary>One argument element: &lt;name&gt;value&lt;/name&gt;, the value escaped.</summary>
		internal static string Arg(string name, object value)
		{
			return "<" + name + ">" + SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</" + name + ">";
		}

		/// <summary>Posts the call and returns the &lt;result&gt; element of the answer.</summary>
		internal static XmlElement Invoke(string url, ICredentials credentials, string method, string token, string args)
		{
			if (String.IsNullOrEmpty(url))
				throw new InvalidOperationException("No server URL");
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.KeepAlive = false;
			string auth = BasicAuthorization(new Uri(url), credentials);
			if (auth != null)
				request.Headers["Authorization"] = auth;
			string body = "<call method=\"" + method + "\"" + (String.IsNullOrEmpty(token) ? "" : " token=\"" + SecurityElement.Escape(token) + "\"") + ">" + args + "</call>";
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			request.ContentLength = bytes.Length;
			using (Stream s = request.GetRequestStream())
				s.Write(bytes, 0, bytes.Length);
			string answer;
			try
			{
				using (WebResponse response = request.GetResponse())
					answer = Read(response);
			}
			catch (WebException e)
			{
				if (e.Response == null)
					throw;
				string text = Read(e.Response);
				XmlDocument fault = new XmlDocument();
				try { fault.LoadXml(text); }
				catch (XmlException) { throw e; }
				throw new Exception(fault.DocumentElement.InnerText);
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(answer);
			return doc.DocumentElement;
		}

		static string Read(WebResponse response)
		{
			using (StreamReader r = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				return r.ReadToEnd();
		}

		static string BasicAuthorization(Uri uri, ICredentials credentials)
		{
			if (credentials == null)
				return null;
			foreach (string scheme in schemes)
			{
				NetworkCredential c = credentials.GetCredential(uri, scheme);
				if (c == null)
					continue;
				string user = String.IsNullOrEmpty(c.Domain) ? c.UserName : c.Domain + "\\" + c.UserName;
				return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + c.Password));
			}
			return null;
		}
	}
}
