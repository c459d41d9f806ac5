/*
 * An internal contract for a packet handler: its XQueue, status sessions looked up by Guid,
 * shutdown, and requests for camera statistics.
 */
using VideoOS.Central.ServerAPI;
using System;
using System.Runtime.InteropServices;

namespace VideoOS.Central.Server
{
	internal interface IPacketHandler
	{
		XQueue getQueue();
		IStatusSession getStatusSession(Guid id);
		void close();

        void requestCameraStatistics(XQueue to, Guid serverGuid, string server, string guid, bool reset, string token);
	}
}
