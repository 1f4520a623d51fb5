/*
 * A TcpClient subclass that sends a SIP INVITE over TCP and cancels it once the server reports
 * ringing. The public Connect stores the addresses and runs a connect that waits up to 5 s for
 * ConnectionCallback, then builds the INVITE and hands it to sendASync. That method writes the
 * message and starts one read, waiting up to 5 s for each on the shared ManualResetEvent.
 * BeginReadCallback checks each reply: "Trying" chains another read, "Ringing" sends a CANCEL, and
 * a reply carrying the CANCEL CSeq, or an empty read, raises OkToClose. A repeating timer started
 * on each send raises NotReceivingData while no read has completed, unless the object is a retry.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace SipOutCall
{
    class SipOutCall : System.Net.Sockets.TcpClient
    {
        public delegate void OkToCloseEventHandler();
        /// <summary>
        /// Raised when the CANCEL reply arrives or a read returns no bytes.
        /// </summary>
        public event OkToCloseEventHandler OkToClose;

        public delegate void NotReceivingDataEventHandler(SipOutCall sipOutCall);
        /// <summary>
        /// Passes the object itself so the subscriber can detach its handlers.
        /// </summary>
        public event NotReceivingDataEventHandler NotReceivingData;

        NetworkStream _netStream;

        /// <summary>
        /// One 1024-byte buffer is reused for every read; a longer reply arrives over several
        /// reads, and each piece is searched for markers on its own.
        /// </summary>
        private byte[] _Readbuffer = new byte[1024];
        /// <summary>
        /// Shared by the connect, write and read waits; each is Reset before its async call and Set
        /// in the matching callback.
        /// </summary>
        ManualResetEvent _manualEvent = new ManualResetEvent(false);
        private string _randomCallerID = "";
        private string _SIPServer;
        private string _ServerPort;
        private string _toSipAddress;
        private string _fromSipAddress;
        /// <summary>
        /// Set true on each send and cleared by the first completed read; the timer reads it.
        /// </summary>
        bool noDataMoving = false;
        System.Threading.Timer connectionTimer;
        bool _secondTry = false;

        public SipOutCall()
        {
            var random = new Random(DateTime.Now.Millisecond);
            // A non-negative random int as text, prefixed to the caller address to form the
            // Call-ID, e.g. "12345" and "user@host" give "12345user@host". The INVITE and the
            // CANCEL from one object share it.
            _randomCallerID = random.Next().ToString();
        }

        public void Connect(string SIPServer, string ServerPort, string ToSipAddress, string FromSipAddress, bool secondTry)
        {
            
            _secondTry = secondTry;
            _SIPServer = SIPServer;
            _ServerPort = ServerPort;
            _toSipAddress = ToSipAddress;
            _fromSipAddress = FromSipAddress;
            // Convert.ToInt16 throws for a non-numeric port or one above 32767, and the exception
            // propagates out of this method.
            this.Connect(_SIPServer, Convert.ToInt16(_ServerPort));

            if (this.Connected)
            {
                sendInvite(true);
            }
            else
            {
                Console.WriteLine("Unable to connect to server");
            }
        }
        /// <summary>
        /// Timer callback, first run 5 s after a send and then every second, so it keeps raising
        /// the event on each tick until a read completes or the handler is removed.
        /// </summary>
        public void CheckConnectionTimer(Object state)
        {
            if (noDataMoving)
            {
                if (!_secondTry)
                {
                    if (NotReceivingData != null)
                    {
                        NotReceivingData(this);
                    }
                }
            }
        }
        public virtual void Connect(string hostname, int port)
        {
            // Reset first, so a Set left from an earlier wait cannot end this wait early.
            _manualEvent.Reset();
            Console.WriteLine("Attempting to connect to: " + hostname);
            
            Client.BeginConnect(hostname, port, new AsyncCallback(ConnectionCallback), Client);
            // Waits at most 5000 ms; if not connected by then, no stream is taken and sends are
            // skipped.
            _manualEvent.WaitOne(5000, true);
            if (Connected == true)
            {
                _netStream = this.GetStream();
            }
        }

        /// <summary>
        /// Writes, waits one second, reads once only if data is already there, prints the full
        /// buffer length and then closes the stream, so no later send can use it.
        /// </summary>
        private void sendSync(byte[] msgBytes)
        {
            Console.WriteLine("Sending data to SipServer");
            try
            {
                if (_netStream != null)
                {
                    _netStream.Write(msgBytes, 0, msgBytes.Length);
                    System.Threading.Thread.Sleep(1000);
                    if (_netStream.DataAvailable)
                    {
                        _netStream.Read(_Readbuffer, 0, _Readbuffer.Length);
                        Console.WriteLine(Encoding.ASCII.GetString(_Readbuffer, 0, _Readbuffer.Length));
                    }
                    _netStream.Close();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private void sendASync(byte[] msgBytes)
        {
            try
            {
                noDataMoving = true;
                // A new timer is created per send, so the INVITE and the CANCEL each start their
                // own 5 s watch; the earlier send's timer is disposed.
                if (connectionTimer != null) connectionTimer.Dispose();
                // A fresh timer per send, due after 5000 ms and repeating every 1000 ms.
                connectionTimer = new System.Threading.Timer(CheckConnectionTimer, null, 5000, 1000);
                if (_netStream != null)
                {
                    _manualEvent.Reset();
                    _netStream.BeginWrite(msgBytes, 0, msgBytes.Length, new AsyncCallback(BeginWriteCallback), msgBytes);
                    // If the write does not finish within 5 s, the read is started anyway.
                    _manualEvent.WaitOne(5000, true);
                    _manualEvent.Reset();
                    _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);
                    // Returns after the first read callback sets the event or 5 s pass; any reads
                    // chained by that callback run without this wait.
                    _manualEvent.WaitOne(5000, true);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private void ConnectionCallback(IAsyncResult ar)
        {
            // The state is the same socket passed to BeginConnect.
            Client = (Socket)ar.AsyncState;
            
            // EndConnect is only called on success, but the event is set either way, so a refused
            // connect ends the wait at once.
            if (Client.Connected)
            {
                Client.EndConnect(ar);
                Console.WriteLine("Connected to SIPServer");
            }

            _manualEvent.Set();
        }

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
            // Set even after an error, so sendASync's wait ends.
            _manualEvent.Set();
        }

        private void BeginReadCallback(IAsyncResult ar)
        {
            try
            {
                int bytesRead = _netStream.EndRead(ar);

                Console.WriteLine("Attempting to read data from server" + Environment.NewLine);
                noDataMoving = false;

                if (_netStream.CanRead)
                {
                   
                        string result = Encoding.ASCII.GetString(_Readbuffer, 0, bytesRead);

                        Console.WriteLine("Recieved: " + Environment.NewLine);
                        Console.WriteLine(result);

                        // Ringing is tested before Trying, so a reply holding both sends the
                        // CANCEL and chains no read. sendCancel runs inside this callback, so its
                        // own write and read waits block this thread.
                        if (result.Contains("Ringing"))
                        {
                            Console.WriteLine("Sending cancel");
                            sendCancel();
                        }
                        else if (result.Contains("Trying"))
                        {
                            _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);
                        }

                        // Tested separately from the checks above; the server's reply to the
                        // CANCEL repeats this CSeq line.
                        if (result.Contains("CSeq: 1 CANCEL"))
                        {
                            Console.WriteLine("Received CANCEL");

                            Console.WriteLine("POP event to close down");
                            Client.Disconnect(false);
                            if (OkToClose != null)
                            {
                                OkToClose();
                            }

                        }
                        // Only possible when bytesRead is 0, meaning the peer closed the
                        // connection.
                        if (result.Length == 0)
                        {
                            Console.WriteLine("Closing connection, server return no data to process");
                            OkToClose();
                           
                        }
                    
                }
                else
                {
                    Console.WriteLine("Could not read data");
                }

                // Skipped if an exception is thrown above, which leaves the waiting send to time
                // out after 5 s.
                _manualEvent.Set();
            }catch(Exception e)
            {
                Console.WriteLine("Error 1: " + e.Message);
            }
        }

        private void sendInvite(bool SendAsync)
        {
            try
            {
                // The request URI joins the callee address with the server port, e.g. "100@pbx"
                // and "5060" give "INVITE sip:100@pbx:5060 SIP/2.0". Each line ends with
                // Environment.NewLine, and the three breaks after Content-Length end the headers
                // with a blank line and no body.
                string invite = string.Format("INVITE sip:{0}:{1} SIP/2.0" + Environment.NewLine, _toSipAddress, _ServerPort);
                string via = string.Format("Via: SIP/2.0/TCP {0}:{1}" + Environment.NewLine, _SIPServer, _ServerPort);
                string to = string.Format("To:<sip:{0}>" + Environment.NewLine, _toSipAddress);
                string from = string.Format("From:<sip:{0}>" + Environment.NewLine, _fromSipAddress);
                string contact = string.Format("Contact:<sip:{0}>" + Environment.NewLine, _SIPServer);
                string callID = string.Format("Call-ID:{0}" + Environment.NewLine, _randomCallerID + _fromSipAddress);
                string cSeq = "CSeq: 1 INVITE" + Environment.NewLine;
                string userAgent = "User-Agent: ExchangeMWI" + Environment.NewLine;
                string ContentType = "Content-Type: application/sdp" + Environment.NewLine;
                string ContentLength = "Content-Length: 0" + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                string Command = invite + via + to + from + contact + callID + cSeq + userAgent + ContentType + ContentLength;
                byte[] msgBytes = Encoding.ASCII.GetBytes(Command);

                if (SendAsync == true)
                {
                    sendASync(msgBytes);
                }
                else
                {
                    sendSync(msgBytes);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        private void sendCancel()
        {
            try
            {
                
                // Reuses the INVITE's URI, Via, To, From and Call-ID so the CANCEL refers to the
                // same call; its CSeq is the marker BeginReadCallback looks for.
                string cancel = string.Format("CANCEL sip:{0}:{1} SIP/2.0" + Environment.NewLine,  _toSipAddress, _ServerPort);
                string via = string.Format("Via: SIP/2.0/TCP {0}:{1}" + Environment.NewLine, _SIPServer, _ServerPort);
                string to = string.Format("To:<sip:{0}>" + Environment.NewLine, _toSipAddress);
                string from = string.Format("From:<sip:{0}>" + Environment.NewLine, _fromSipAddress);
                string MaxForwards = "Max-Forwards: 70" + Environment.NewLine;
                string callID = string.Format("Call-ID:{0}" + Environment.NewLine, _randomCallerID + _fromSipAddress);
                string cSeq = "CSeq: 1 CANCEL" + Environment.NewLine;
                string userAgent = "User-Agent: ExchangeMWI" + Environment.NewLine;
                string ContentLength = "Content-Length: 0" + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                string Command = cancel + via + to + from + MaxForwards + callID + cSeq + userAgent + ContentLength;
                byte[] msgBytes = Encoding.ASCII.GetBytes(Command);
                // Always sent asynchronously, which also starts a new no-data timer.
                sendASync(msgBytes);
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

    }
}
