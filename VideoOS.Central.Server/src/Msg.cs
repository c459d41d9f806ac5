/*
 * Carries one message between queues: a guid, a server address, an Id, text data, an extra object
 * and the XQueue the receiver can reply to.
 */
using System;

namespace VideoOS.Central.Server
{
	internal class Msg {
	    /// <summary>
	    /// IN_ values are numbered from 1 and OUT_ values from 10, which keeps the two groups
	    /// apart.
	    /// </summary>
	    internal enum Id {
	        IN_DATA = 1,
	        IN_CONNECTED = 2,
	        IN_DISCONNECT = 3,
	        IN_DISCONNECTED = 4,
	        IN_ALIVE = 5,

	        OUT_CONNECT = 10,
	        OUT_DISCONNECT = 11,
	        OUT_SHUTDOWN = 12,
	        OUT_RELOADCONFIG = 13
	    }

	    internal Guid guid;
	    internal string addr;
	    internal Id messageId;
	    internal string data;
	    internal object parm;
	    internal XQueue retQueue;

	    internal Msg(XQueue senderQueue, Guid guid, string server, Id messageId, string data, object parm) {
	        this.guid = guid;
	        addr = server;
	        retQueue = senderQueue;
	        this.messageId = messageId;
	        this.data = data;
	        this.parm = parm;
	    }
	}
}
