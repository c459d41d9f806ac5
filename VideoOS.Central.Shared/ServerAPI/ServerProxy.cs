/*
 * Where clients reach the server's remoting service: TCP on this port, object URI "Command"
 * (the port the server window shows in its address).
 */
using System;

namespace VideoOS.Central.ServerAPI
{
	public static class ServerProxy
	{
		public const int TcpRemotingPort = 1249;
	}
}
