/*
 * Resolves the address of a server for the IPv4 sockets the server opens: an address given as
 * digits is taken as it is, a name is looked up and only its IPv4 addresses are kept, so that
 * AddressList[0] fits an InterNetwork socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VideoOS.Central.Shared.Util
{
	public class IPaddressResolve
	{
		public static readonly IPaddressResolve instance = new IPaddressResolve();

		/// <summary>
		/// Throws SocketException when the name is unknown or has no IPv4 address.
		/// </summary>
		public IPHostEntry hostEntry(string address)
		{
			IPAddress ip;
			IPHostEntry entry = new IPHostEntry();
			entry.HostName = address;
			if (IPAddress.TryParse(address, out ip))
			{
				entry.AddressList = new IPAddress[] { ip };
				return entry;
			}
			List<IPAddress> list = new List<IPAddress>();
			foreach (IPAddress a in Dns.GetHostAddresses(address))
				if (a.AddressFamily == AddressFamily.InterNetwork)
					list.Add(a);
			if (list.Count == 0)
				throw new SocketException((int)SocketError.HostNotFound);
			entry.AddressList = list.ToArray();
			return entry;
		}
	}
}
