using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SipNotifier
{
    /// <summary>
    /// Connects and sends one SIP NOTIFY for a single extension, all from inside the constructor,
    /// so creating an instance performs the whole notification.
    /// </summary>
    class SipNotifier : TcpClient
    {
        private NetworkStream _netStream;
        private string _SIPServer;
        private string _ServerPort;
        private string _Extension;
        private byte[] _Readbuffer = new byte[1024];
        private ManualResetEvent _manualEvent = new ManualResetEvent(false);
        private bool _MwiOn = false;
        private bool _SipServerIncludedWithExt = false;

        /// <summary>
        /// ServerPort is kept as text because it is written into the request line and Via header;
        /// Convert.ToInt32 throws on a non-numeric value before any connection is tried.
        /// </summary>
        public SipNotifier(String SIPServer, String ServerPort, String Extension, bool MwiOn, bool SipServerIncludedWithExt)
        {
            _SIPServer = SIPServer;
            _ServerPort = ServerPort;
            _Extension = Extension;
            _MwiOn = MwiOn;
            _SipServerIncludedWithExt = SipServerIncludedWithExt;

            // Try to connect to Server
            Connect(_SIPServer, Convert.ToInt32(_ServerPort));

            // Send Message notification to SIPServer if successful
            if (this.Connected)
            {
                // Sending Async
                sendMWINotifyMessage(true);
            }
            else
            {
                Console.WriteLine("Unable to connect to server");
            }
        }

        /// <summary>
        /// Blocks for up to 5 seconds waiting for ConnectionCallback; the stream is only created
        /// when the socket reports connected, so later sends do nothing if it stays null.
        /// </summary>
        public virtual void Connect(String hostname, int port)
        {
            // Create New Manual Reset Event
            _manualEvent.Reset();

            // Attempting to connect
            Console.WriteLine("Attempting to connect to: " + hostname);
            // The socket itself is passed as state so the callback can finish the connect on the
            // same socket.
            base.Client.BeginConnect(hostname, port, new AsyncCallback(ConnectionCallback), Client);
            // The return value is ignored, so a timeout falls through to the Connected check
            // rather than failing here.
            _manualEvent.WaitOne(5000, true); // Pause thread for up to 5 seconds
                    
            // Set Network Stream
            if (this.Connected)
            {
                // GetStream throws on an unconnected client, which is why it sits behind the
                // Connected check.
                _netStream = base.GetStream();
            }    
        }

        /// <summary>
        /// Send SIP MWI NOTIFY with Message
        /// </summary>
        /// <param name="msgBytes"></param>
        private void sendSync(byte[] msgBytes)
        {
            // Waits a fixed second for a reply and reads at most once, up to 1024 bytes, then
            // closes the stream.
            Console.WriteLine("Sending data to SipServer");
            
            try
           {
                if (_netStream != null)
                {
                    _netStream.Write(msgBytes, 0, msgBytes.Length);

                    // Pause thread 1 sec so SipServer can respond.
                    Thread.Sleep(1000);

                    if (_netStream.DataAvailable == true)
                    {
                        _netStream.Read(_Readbuffer, 0, _Readbuffer.Length);
                        // Prints the whole buffer rather than the count actually read, so bytes
                        // past the reply show as leftovers or zeros.
                        Console.WriteLine(Encoding.ASCII.GetString(_Readbuffer, 0, _Readbuffer.Length));
                    }

                    // Close the network stream
                    _netStream.Close();

               }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Send SIP MWI NOTIFY with Message
        /// </summary>
        /// <param name="msgBytes"></param>
        private void sendASync(byte[] msgBytes)
        {
            // Each wait is capped at 5 seconds, so a silent server delays exit by up to 10 seconds
            // in total.
            try
            {
                if (_netStream != null)
                {
                    // Create New Manual Reset Event
                    _manualEvent.Reset();

                    // Begin Write
                    _netStream.BeginWrite(msgBytes, 0, msgBytes.Length, new AsyncCallback(BeginWriteCallback), msgBytes);

                    // Set to receive one event
                    _manualEvent.WaitOne(5000, true);

                    // Create New Event
                    _manualEvent.Reset();

                    // Begin Read
                    _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);

                    // Set to Receive exactly one event
                    _manualEvent.WaitOne(5000, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Signals the waiting constructor even when the connect failed, so it wakes at once
        /// instead of after the timeout.
        /// </summary>
        private void ConnectionCallback(IAsyncResult ar)
        {
            this.Client = (Socket)ar.AsyncState;
         
            if (Client.Connected)
            {
                // Complete the connection process
                Client.EndConnect(ar);
                Console.WriteLine("Connected to SIPServer");
            }

            _manualEvent.Set();
        }

        /// <summary>
        /// Logs the sent bytes after EndWrite so the text shown matches what was accepted by the
        /// stream.
        /// </summary>
        private void BeginWriteCallback(IAsyncResult ar)
        {
            try
            {
                _netStream.EndWrite(ar);
                byte[] msgBytes = (byte[])ar.AsyncState;

                Console.WriteLine("Sending: " + Environment.NewLine + Encoding.ASCII.GetString(msgBytes, 0, msgBytes.Length));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            _manualEvent.Set();
        }

        /// <summary>
        /// Prints the bytes of the finished read, then, unless the server closed the connection,
        /// starts another read so later data can still arrive; the event is set regardless so the
        /// caller is not held.
        /// </summary>
        private void BeginReadCallback(IAsyncResult ar)
        {
            try
            {
                int length = _netStream.EndRead(ar);

                Console.WriteLine("Attempting to read data from server" + Environment.NewLine);            

                // Check for NetworkStream.CanRead
                if (_netStream.CanRead && length > 0)
                {
                    // Uses length from EndRead, so only the bytes of the completed read are
                    // printed, before the next read fills the buffer again.
                    Console.WriteLine(Encoding.ASCII.GetString(_Readbuffer, 0, length));
                    // Attempt Retrieve
                    _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);
                }
                // Set the event, so the thread may wake up.
                _manualEvent.Set();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds a message-summary NOTIFY where the extension doubles as To, From, Contact and
        /// Call-ID.
        /// </summary>
        private void sendMWINotifyMessage(bool SendAsync)
        {
            String call_id;
            String from;
            String to;
            String contact;
            String useragent;
            String cseq;
            String via;
            String Notification;
            String event_type;
            String cont_type;
            String cont_len;

            // Check if _Ext is including Server
            if (_SipServerIncludedWithExt == false)
            {
                // Add SipServer to Ext to make _Ext complete SipUri
                _Extension = _Extension + "@" + _SIPServer;
            }
            
            // Build message to be sent
            try
            {
                // Notification Method
                Notification = "NOTIFY sip:" + _Extension + ":" + _ServerPort + " SIP/2.0" + Environment.NewLine;
                
                // Via - This needs to reflect the port used for data exchange.
                via = "Via: SIP/2.0/TCP " + _SIPServer + ":" + _ServerPort + Environment.NewLine;
                
                // Without the flag the extension has been widened to ext@server above, so every
                // header carries the full URI.
                to = "To:" + "<sip:" + _Extension + ">" + Environment.NewLine;
                
                from = "From:" + "<sip:" + _Extension + ">"+ Environment.NewLine;
                
                contact = "Contact:" + "<sip:" + _Extension + ">" + Environment.NewLine;
                
                call_id = "Call-ID:" + _Extension + Environment.NewLine;
                
                cseq = "CSeq: 1 NOTIFY" + Environment.NewLine;
                
                useragent = "User-Agent: ExchangeMWI" + Environment.NewLine;
                
                event_type = "Event: message-summary" + Environment.NewLine;
                
                cont_type = "Content-Type: application/simple-message-summary" + Environment.NewLine;
                
                string waitingMsg;
                string voicemailMsg;
              
                // Check if MWI is ON
                if (_MwiOn == true)
                {
                    waitingMsg = "Messages-Waiting: Yes" + Environment.NewLine;
                    // Counts are fixed to one message: 1/1 when on, 0/1 when off.
                    voicemailMsg = "Voicemail: 1/1";
                }
                else
                {
                    waitingMsg = "Messages-Waiting: No" + Environment.NewLine;
                    voicemailMsg = "Voicemail: 0/1";
                }

                // Body length is counted in characters of both body lines; the NewLine inside
                // waitingMsg counts, e.g. "Messages-Waiting: Yes\r\n" (23) plus "Voicemail: 1/1"
                // (14) gives 37 on Windows. The two NewLines end the last header and leave a blank
                // line before the body.
                cont_len = "Content-Length:" + (waitingMsg.Length + voicemailMsg.Length).ToString() + Environment.NewLine + Environment.NewLine;
                
                string msg = Notification + via + to + from + contact + call_id + cseq +
                    useragent + event_type + cont_type + cont_len + waitingMsg + voicemailMsg;
                
                // Convert message to byte
                byte[] msgBytes = Encoding.ASCII.GetBytes(msg);

                // Check to see if we are sending async or sync
                if (SendAsync == true)
                {
                    // Send the msg
                    sendASync(msgBytes);
                }
                else
                {
                    // Never reached from the constructor, which always passes true.
                    sendSync(msgBytes);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
