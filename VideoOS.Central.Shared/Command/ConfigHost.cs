/*
 * A configured host: where it is, how the server logs in to it (Central* for the status and event
 * connection, IS* for the image server), and what kind of server it is. The type is saved in the
 * configuration file as its number, with 1 when the element is missing, so the numbers stay as
 * they are.
 */
using System;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class ConfigHost
	{
		/// <summary>
		/// The kind of server decides the handler, the session and the image client of a host.
		/// </summary>
		public enum ServerType
		{
			/// <summary>
			/// An image server: its event port (CentralPort) speaks the event server protocol and
			/// its image port (ISPort) serves the configuration and images. The default.
			/// </summary>
			ImageServer = 1,
			/// <summary>
			/// A management server reached through its command service on CentralPort. It owns
			/// recorders (hosts whose GuidParent is this host), which it adds and removes itself.
			/// </summary>
			MasterServer = 2,
			/// <summary>
			/// A recorder of a management server: status and images go through the parent's session.
			/// </summary>
			Recorder = 3
		}

		/// <summary>
		/// Port used when a port field is empty or not a number.
		/// </summary>
		public const int DefaultPort = 80;

		public Guid GuidHost;
		public Guid GuidParent = Guid.Empty;
		public string Address;
		public string CentralUser;
		public string CentralPassword;
		public string CentralPort;
		public string ISUser;
		public string ISPassword;
		public string ISPort;
		/// <summary>
		/// Write the host's events to the event log.
		/// </summary>
		public bool EventEnable;
		public string EngineName;
		public ServerType Type;
		/// <summary>
		/// Folder of the host in the client's server tree.
		/// </summary>
		public string Path;

		public ConfigHost(Guid guidHost, string address, string centralUser, string centralPassword, string centralPort,
			string isUser, string isPassword, string isPort, bool eventEnable, string engineName, ServerType type, string path)
		{
			GuidHost = guidHost;
			Address = address;
			CentralUser = centralUser;
			CentralPassword = centralPassword;
			CentralPort = centralPort;
			ISUser = isUser;
			ISPassword = isPassword;
			ISPort = isPort;
			EventEnable = eventEnable;
			EngineName = engineName == null ? "" : engineName;
			Type = type;
			Path = path == null ? "" : path;
		}

		public int CentralPortInt
		{
			get { return PortNumber(CentralPort); }
		}

		public int ISPortInt
		{
			get { return PortNumber(ISPort); }
		}

		private static int PortNumber(string port)
		{
			int n;
			if (port != null && Int32.TryParse(port.Trim(), out n) && n > 0)
				return n;
			return DefaultPort;
		}
	}
}
