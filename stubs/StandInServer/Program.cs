/*
 * Stand-in for the servers the Central server talks to and that can't be had here: one console
 * program with a mode per server, each bound to 127.0.0.1 on the port given as an argument.
 *   StandInServer sql [port]          SQL Server: a TDS listener that hands each statement to MariaDB
 *   StandInServer event <port> ...    an event server: the XML "Surveillance" protocol over TCP
 *   StandInServer recorder <port> ... a recording/image and management server over HTTP
 * Each mode's class says at its top what it answers and from which input.
 */
using System;

namespace StandInServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("usage: StandInServer <mode> [arguments]");
				return 2;
			}
			string[] rest = new string[args.Length - 1];
			Array.Copy(args, 1, rest, 0, rest.Length);
			switch (args[0].ToLowerInvariant())
			{
				case "sql": return SqlServerStandIn.Run(rest);
				case "event": return EventServerStandIn.Run(rest);
				case "recorder": return RecorderStandIn.Run(rest);
				default:
					Console.Error.WriteLine("unknown mode " + args[0]);
					return 2;
			}
		}
	}
}
