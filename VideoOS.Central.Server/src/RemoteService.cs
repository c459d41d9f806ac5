/*
 * Publishes the given Command object through .NET Remoting on a TCP channel at
 * ServerProxy.TcpRemotingPort under the URI "Command". Stop withdraws the object and releases the
 * channel.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using VideoOS.Central.ServerAPI;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Initializes a service to allow remoting from clients
	/// Ties the Command service to the remoting port
	/// </summary>
	class RemoteService
	{
        private Command _command;
        private TcpServerChannel _tc;

		/// <summary>
		/// The standard constructor
		/// </summary>
        internal RemoteService(Command command)
		{
            _command = command;
            System.Collections.Specialized.ListDictionary props = new System.Collections.Specialized.ListDictionary();
            props.Add("port", ServerProxy.TcpRemotingPort);
			// With rejectRemoteRequests set, the channel accepts only connections from the local
			// machine.
			props.Add("rejectRemoteRequests", "true");
			int retryCount = 60;
			// Registration is tried up to 60 times, one second apart, for example while the port
			// is still in use; if the last attempt fails, its exception is rethrown.
			while (retryCount-- > 0)
			{
				try
				{
					BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
					// The Low filter level limits remoting deserialization to the basic set of
					// types.
					formatter.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
					_tc = new TcpServerChannel(props, formatter);
					ChannelServices.RegisterChannel(_tc, false);
					retryCount = 0;
				}
				catch(Exception e)
				{
					if(retryCount == 0) throw e;
					System.Threading.Thread.Sleep(1000);
				}
			}
			RemotingServices.Marshal(_command, "Command");
        }

		/// <summary>
		/// Stops this instance
		/// </summary>
		internal void Stop()
        {
			// Checking for null lets Stop be called more than once without error.
			if (_tc != null)
			{
				RemotingServices.Disconnect(_command);
				_tc.StopListening(null);
				ChannelServices.UnregisterChannel(_tc);
				_tc = null;
			}
        }
    }
}
