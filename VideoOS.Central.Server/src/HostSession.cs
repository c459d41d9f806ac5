/*
 * Runs one TCP client connection to a remote host on its own thread. connect resolves the host,
 * builds the endpoint and starts run, which connects and then loops. On each pass it decodes
 * received bytes into a text buffer and uses concat to cut out complete messages ending in the
 * closing Surveillance tag, posting each to the shared packetQueue. It also sends at most one
 * outgoing message per pass, taken from inQueue, which callers get through getQueue. The first
 * bytes received fix the encoding, Unicode or UTF-8, for both directions, and close, an
 * OUT_DISCONNECT message, a closed peer or an exception ends the loop and posts IN_DISCONNECTED.
 */
using System;
using VideoOS.Central.Shared.Command;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Manages a socket connection to a remote host.
	/// </summary>
	internal class HostSession
	{
		private string                hostIP      = "";
		private int                   port        = 1237;
		private Socket                mySocket;
		private IPEndPoint            endPoint;
		private IPHostEntry			  hostEntry;
		private bool                  shutDown;
		private bool                  isClosed    = true;
		/// <summary>
		/// Decoded text not yet cut into messages; concat removes each complete message from its
		/// front and leaves any partial tail for the next receive.
		/// </summary>
		private string                receiveBuffer = "";
		/// <summary>
		/// Little-endian UTF-16 that emits no byte-order mark itself; the outgoing mark is written
		/// by hand in run.
		/// </summary>
		private UnicodeEncoding	      encoder = new UnicodeEncoding(false,false);
		private UTF8Encoding          UTF8encoder = new UTF8Encoding( );
		/// <summary>
		/// Decoders keep the bytes of a character that a receive splits until the next receive
		/// completes it.
		/// </summary>
		private Decoder               decoder     = new UnicodeEncoding(false,false).GetDecoder();
		private Decoder               UTF8decoder = new UTF8Encoding( ).GetDecoder();
		private ThreadStart threadStart;
		private Thread thread;
		private XQueue packetQueue;
		private XQueue inQueue;
		private ServerSessionInfo ssi;
		private Guid guid;
		/// <summary>
		/// Stays true until the first packet arrives; that packet alone selects the encoding and
		/// the XMLstart/XMLend pair.
		/// </summary>
		private bool firstTime=true;
		private bool unicodeChar=true;
		/// <summary>
		/// byteBufSize must match the length of byteBuf, since Receive is asked to fill that many
		/// bytes from offset 0.
		/// </summary>
		private byte[] byteBuf = new byte[10000];
		private int byteBufSize = 10000;
		/// <summary>
		/// Marker that concat searches for: the text up to and including it is one message.
		/// </summary>
		private string        endString   = "</"+VideoOS.Central.Util.CentralConstants.CentralAPIPrefix+"Surveillance>";
		private string XMLstartUnicode="<?xml version=\"1.0\"?>\r\n<"+VideoOS.Central.Util.CentralConstants.CentralAPIPrefix+"Surveillance protocolVersion=\"2.0\">";
		private string XMLendUnicode="</"+VideoOS.Central.Util.CentralConstants.CentralAPIPrefix+"Surveillance>\r\n";
		private string XMLstartUTF8="<?xml version=\"1.0\"?><"+VideoOS.Central.Util.CentralConstants.CentralAPIPrefix+"Surveillance protocolVersion=\"2.0\">";
		private string XMLendUTF8="</"+VideoOS.Central.Util.CentralConstants.CentralAPIPrefix+"Surveillance>";
		/// <summary>
		/// Empty until the first packet has been received and the encoding chosen.
		/// </summary>
		internal string XMLstart="";
		internal string XMLend="";

		internal HostSession(ServerSessionInfo ssi, Guid guid)
		{
			this.ssi=ssi;
			this.guid=guid;
			firstTime=true;
		}
	
		internal bool isUnicode()
		{
			return unicodeChar;
		}

        /// <summary>
        /// Returns true once the worker thread is started, not once the TCP connection exists; a
        /// failed connect is reported later as IN_DISCONNECTED. inQueue is created before the
        /// thread starts, so getQueue is usable after this call. A strPort that is not a number
        /// throws from Int32.Parse before the try, so the caller gets the exception rather than
        /// false.
        /// </summary>
        internal bool connect(string host, string strPort, XQueue packetQueue)
        {
            hostIP = host;
            port = Int32.Parse(strPort);
            this.packetQueue = packetQueue;

            inQueue = new XQueue();

            try
            {
                mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                hostEntry = Shared.Util.IPaddressResolve.instance.hostEntry(hostIP);

                isClosed = false;
                // Only the first resolved address is used; a failed resolution or an empty address
                // list ends in the catch and returns false.
                endPoint = new IPEndPoint(hostEntry.AddressList[0], port);

                threadStart = new ThreadStart(run);
                thread = new Thread(threadStart);
                thread.Name = "ServerRequest:" + host;
                thread.Start();
                return true;
            }
            catch (Exception e)
            {
                Log.Info("HostSession", "connect:" + host + " Exception :" + e.Message);
                return false;
            }
        }//end connect.

        private void run()
        {
            try
            {
                try
                {
                    //wait for remote host to connect in its own thread,
                    //in order not to block parent thread.
                    Log.Debug("HostSession", "Try to establish connection to:" + hostIP);
                    mySocket.Connect(endPoint);
                    if (!mySocket.Connected)
                    {
                        mySocket = null;
                        shutDown = true;
						Log.Debug("HostSession", "connection failed to:"+hostIP);
                    }
					else
					{
						ssi.connectTime=DateTime.Now.ToUniversalTime();
						Log.Debug("HostSession", "connection established to:"+hostIP);
					}
				}
				catch (Exception)
				{
					// With mySocket null and shutDown set, the loop below is skipped and only the
					// disconnect message is posted.
					mySocket = null;
					shutDown = true;
				}
				//read and write forever (or at least until shut down)
				while(!shutDown && !Server.ShuttingDown) 
				{
					//try to receive from remote host.

					if(mySocket.Available>0)
					{
						ssi.trafficTime=DateTime.Now.ToUniversalTime();
						int size=mySocket.Receive(byteBuf, 0, byteBufSize, SocketFlags.None);
						ssi.pckRcv++;
						ssi.bytesRcv+=size;
						int offset=0;
						// A first byte of 0xFF (start of a little-endian byte-order mark) or a
						// zero second byte (high byte of an ASCII character in UTF-16LE) selects
						// Unicode; anything else is UTF-8. For example, '<' sent as UTF-16LE
						// arrives as 3C 00 and is caught by the zero byte.
						if(firstTime)
						{
							//verify file-character.
							if(byteBuf[0]==0xFF || byteBuf[1]==0x00)
							{ //unicode.
								unicodeChar=true;
								XMLstart=XMLstartUnicode;
								XMLend=XMLendUnicode;
								endString=XMLendUTF8;
							}
							else
							{ //utf-8
								unicodeChar=false;
								XMLstart=XMLstartUTF8;
								XMLend=XMLendUTF8;
								endString=XMLendUTF8;
							}
							firstTime=false;
						}
						if(unicodeChar)
						{
							// A byte-order mark decoded here becomes the character U+FEFF, which
							// concat skips at the start of a message.
							char[] temp=new char[decoder.GetCharCount(byteBuf,offset,size)];
							decoder.GetChars(byteBuf,offset,size,temp,0);
							receiveBuffer+=new string(temp);
						}
						else
						{
							char[] temp=new char[UTF8decoder.GetCharCount(byteBuf,offset,size)];
							UTF8decoder.GetChars(byteBuf,offset,size,temp,0);
							receiveBuffer+=new String(temp);
						}
						//received a message from remote host?
						bool cont=true;
						// One receive can hold several messages, so concat is called until it
						// finds no complete one; each message goes to packetQueue tagged with this
						// session's guid, host and inQueue.
						while(cont)
						{
							string[] strBuf=new string[3];
							if(concat(strBuf)>0)
							{       //strBuf now contains message.
								packetQueue.enq(inQueue, guid,  hostIP,
									Msg.Id.IN_DATA, strBuf[0], null);
							}
							else
								cont=false;
						}
					}
					else if(mySocket.Poll(1,SelectMode.SelectRead)
						&& mySocket.Available==0) 
					{
						// Poll reporting readable while Available is zero means the peer closed
						// the connection.
						shutDown = true;
					}
						
					//see if there are any
					//commands to write to remote host.
					if(inQueue.count()!=0) 
					{
						// Only one queued message is handled per pass, so a backlog drains one
						// message per loop iteration.
						Msg m=inQueue.deq();
						if(m.messageId==Msg.Id.IN_DATA)
						{//message to remote host.
							// IN_DATA here carries text to send to the host. In Unicode mode the
							// frame is an FF FE mark, the UTF-16LE text and two zero bytes; in
							// UTF-8 mode it is the bare text. The buffer holds the encoded text and
							// the four bytes of mark and terminator.
							byte[] buf = new byte[(unicodeChar ? encoder.GetByteCount(m.data) : UTF8encoder.GetByteCount(m.data)) + 4];
							int offset=0;
							int size;

							if(unicodeChar)
							{
								buf[0]=0xFF;buf[1]=0xFE;
								offset=2;
								size=encoder.GetBytes(m.data,0,m.data.Length,buf,offset);
							}
							else
							{
								size=UTF8encoder.GetBytes(m.data,0,m.data.Length,buf,offset);
							}
							//terminate with a null character; the size then includes the byte-order mark
							if(unicodeChar)
							{
								buf[size+offset]=0; buf[size+offset+1]=0;
								// Example: a 5-character message encodes to 10 bytes, so size is
								// 10, the terminator goes to bytes 12 and 13, and size becomes 14
								// = 2 mark + 10 text + 2 terminator.
								size+=4;
							}
							ssi.pckSent++;
							ssi.bytesSent+=size;
							int sentSize=mySocket.Send(buf, 0, size, SocketFlags.None);
							// Send can return fewer bytes than asked; the loop resends the rest
							// starting where the previous send stopped.
							if(sentSize!=size)
							{
								Console.WriteLine("Debug: UPS .. send did NOT send all bytes !");
								int rem=size-sentSize;
								while(rem>0)
								{
									int sent = mySocket.Send(buf, sentSize, rem, SocketFlags.None);
									sentSize+=sent;
									rem-=sent;
								}
							}
						}
						else if(m.messageId==Msg.Id.OUT_DISCONNECT)
						{
							shutDown=true;
						}
					}
					// Keeps the polling loop from spinning while idle.
					Thread.Sleep(1);
				}
				// Reached on every orderly exit, including a failed connect; IN_DISCONNECTED tells
				// the reader of packetQueue that this session is over.
				if(mySocket!=null)
				{
					mySocket.Shutdown(SocketShutdown.Both);
					mySocket.Close();
				}
				packetQueue.enq(inQueue, guid,  hostIP, Msg.Id.IN_DISCONNECTED, null, null);
				Log.Debug("HostSession", "connection closed to:"+hostIP);
			} //end main loop.
			catch (Exception e)
			{
				Log.Error("HostSession", "mainloop: ("+hostIP+") exception : "+e);
				shutDown = true;
				mySocket.Close();
				packetQueue.enq(inQueue, guid, hostIP, Msg.Id.IN_DISCONNECTED, null, null);
		
			}
			isClosed = true;
        }//end run.

        internal XQueue getQueue()
        {
            return inQueue;
        }//end getQueue.

        /// <summary>
        /// Returns the length of the message copied into buf[0], or 0 when the buffer is empty or
        /// holds no end marker yet. Leading carriage returns, line feeds, nulls and byte-order
        /// marks are skipped, and each one shortens endPosition so the substring still ends right
        /// after the marker. Example: buffer "\r\n&lt;a&gt;&lt;/X&gt;tail" with marker "&lt;/X&gt;"
        /// found at 5 gives endPosition 9; skipping two characters makes i 2 and endPosition 7, so
        /// buf[0] is "&lt;a&gt;&lt;/X&gt;" and the buffer keeps "tail".
        /// </summary>
        internal int concat(string[] buf)
        {
            if (receiveBuffer.Length == 0)
            {
                return 0;
            }
            int endPosition;
            endPosition = receiveBuffer.IndexOf(endString);
            if (endPosition != -1)
            {
				endPosition += endString.Length;

                int i = 0;
                bool cont = true;
                while (i < receiveBuffer.Length && cont != false)
                {
                    char ch = receiveBuffer[i];
                    if (ch == '\r' || ch == '\n' || ch == '\0' || ch== 0xFEFF)
                    {
                        i++;
                        endPosition--;
                    }
                    else
                    {
                        cont = false;
                    }
                }
                buf[0] = receiveBuffer.Substring(i, endPosition);
                receiveBuffer = receiveBuffer.Substring(i + endPosition);
                return endPosition;
            }
            else
            {
                return 0;
            }
        }//end concat.

        /// <summary>
        /// Only sets the flag; the worker thread sees it on its next pass, shuts the socket down
        /// and posts IN_DISCONNECTED.
        /// </summary>
        internal void close()
        {
            this.shutDown = true;
        }//end close.

        internal bool isInactive()
        {
            return isClosed;
        }//end isInactive.
	
	}//end HostSession.
}//end namespace.
