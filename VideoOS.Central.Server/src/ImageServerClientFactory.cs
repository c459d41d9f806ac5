/*
 * Chooses the client implementation for a remote server from its server type and, for the
 * remaining types, from the form of the user name.
 */
using System;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Factory used to create remote server client. 
	/// </summary>
	internal class ImageServerClientFactory
	{
		internal static IImageServerClient Create(Guid serverGuid, string addr, int portNumber, string user, string password, ConfigHost.ServerType serverType, bool testMode)
		{
			// Types are tested first, so MasterServer and Recorder servers never get the AD client;
			// for other types a user name with a backslash selects ImageServerClientAD, and a null
			// user throws in Contains.
			if (serverType == ConfigHost.ServerType.MasterServer)
			{
				return new ImageServerClientServer(serverGuid, addr, portNumber, user, password, serverType, testMode);
			}
			else if (serverType == ConfigHost.ServerType.Recorder)
			{
				return new ImageServerClientRecorder(serverGuid, addr, portNumber, user, password, serverType, testMode);
			}
			else if (user.Contains(@"\"))
			{
				return new ImageServerClientAD(serverGuid, addr, portNumber, user, password, serverType, testMode);
			}
			return new ImageServerClientBasic(serverGuid, addr, portNumber, user, password, serverType, testMode);
		}
	}
}
