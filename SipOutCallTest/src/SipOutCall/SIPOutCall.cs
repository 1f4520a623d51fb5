/*
 * Places one outgoing SIP call over TCP and cancels it once the callee rings. Connect opens the
 * socket and waits up to five seconds on a shared ManualResetEvent. sendInvite then builds an
 * INVITE, and sendASync writes it and starts one read, each step again waiting on that same event.
 * BeginReadCallback inspects each reply: Trying starts another read, Ringing sends a CANCEL, and a
 * reply to the CANCEL, a 400 or an empty read raises OkToClose. While no reply has arrived, a
 * timer raises NotReceivingData, unless the call is flagged as a second try.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace SipOutCall
{
    /// <summary>
    /// Extends TcpClient so that its Client socket and GetStream are used directly. The Call-ID
    /// number is fixed at construction, so every call made through one instance shares it.
    /// </summary>
    class SipOutCall : System.Net.Sockets.TcpClient
    {

        //Event publishing. Based on this guide.
        //http://msdn.microsoft.com/en-us/library/9aackb16.aspx

        /// <summary>
        /// A complete SIP ELSATIA request has been sent.
        /// </summary>
        public event OkToCloseEventHandler OkToClose;

        /// <summary>
        /// No data could be send of the network connection. The connection is not Ok.
        /// </summary>
        public event NotReceivingDataEventHandler NotReceivingData;

        /// <summary>
        /// A new message has been reported for the SipOutCallTest application.
        /// </summary>
        public event NewMessageEventHandler NewMessage;

        //EventHandler and Delegates
        public delegate void OkToCloseEventHandler();
        public delegate void NotReceivingDataEventHandler();
        /// <summary>
        /// NewMessage and OkToClose are raised without a null check, so handlers must be attached
        /// before Connect is called.
        /// </summary>
        public delegate void NewMessageEventHandler(String msg);


        private System.Net.Sockets.NetworkStream _netStream = null;
        private string _SIPServer;
        private string _ServerPort;
        private string _toSipAddress;
        private string _fromSipAddress;
        /// <summary>
        /// Every read fills this buffer and takes at most 1024 bytes, so a longer reply arrives
        /// over several reads and each callback sees only its own part.
        /// </summary>
        private byte[] _Readbuffer = new byte[1024];

        /// <summary>
        /// Each of the connect, write and read steps resets this event, starts an asynchronous
        /// call, and waits until that call's callback sets it or 5 seconds pass.
        /// </summary>
        private ManualResetEvent _manualEvent = new ManualResetEvent(false);

        private System.Threading.Timer connectionTimer;

        /// <summary>
        /// True from each send until a read completes; CheckConnectionTimer reads it on a timer
        /// thread.
        /// </summary>
        private bool noDataMoving = false;

        /// <summary>
        /// When true, CheckConnectionTimer never raises NotReceivingData.
        /// </summary>
        private bool _secondTry = false;

        private string _randomCallerID = "";


        public SipOutCall()
        {
            // The numeric part of the Call-ID, so that each call has its own.
            _randomCallerID = new Random().Next().ToString();
        }

        /// <summary>
        /// Stores the parameters that sendInvite and sendCancel read later, then connects and sends
        /// the INVITE. ServerPort goes through Convert.ToInt16, so a non-numeric value throws
        /// FormatException and one above 32767 throws OverflowException to the caller.
        /// </summary>
        public void Connect(string SIPServer, string ServerPort, string ToSipAddress, string FromSipAddress, bool secondTry)
        {
            _secondTry = secondTry;

            _SIPServer = SIPServer;
            _ServerPort = ServerPort;
            _toSipAddress = ToSipAddress;
            _fromSipAddress = FromSipAddress;
            Connect(_SIPServer, Convert.ToInt16(_ServerPort));

            if (base.Connected)
            {
                sendInvite(true);
            }
            else
            {
                NewMessage("Unable to connect to server");
            }
        }

        /// <summary>
        /// Timer callback, first run 5 seconds after a send and then every second. For example, an
        /// INVITE that gets no reply raises NotReceivingData at 5, 6, 7 seconds and on, on a first
        /// try only. This continues until a read clears noDataMoving or the next send disposes the
        /// timer.
        /// </summary>
        public void CheckConnectionTimer(Object state)
        {
            if (noDataMoving)
            {
                if (!_secondTry)
                {
                    if (NotReceivingData != null)
                    {
                        NotReceivingData();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the caller until ConnectionCallback sets the event or 5 seconds pass. The result
        /// of WaitOne is ignored; only Connected decides whether the stream is taken.
        /// </summary>
        public virtual void Connect(String hostname, int port)
        {
            _manualEvent.Reset();

            NewMessage("Attempting to connect to: " + hostname);

            base.Client.BeginConnect(hostname, port, new AsyncCallback(ConnectionCallback), Client);
            _manualEvent.WaitOne(5000, true);

            if (base.Connected)
            {
                _netStream = GetStream();
            }
        }

        /// <summary>
        /// Writes the message, gives the server one second, and reads into _Readbuffer if anything
        /// arrived. It then closes the stream without examining the bytes read.
        /// </summary>
        private void sendSync(byte[] msgBytes)
        {
            NewMessage("Sending data to SipServer");

            try
            {
                if (_netStream != null)
                {
                    _netStream.Write(msgBytes, 0, msgBytes.Length);
                    Thread.Sleep(1000);
                    if (_netStream.DataAvailable)
                    {
                        _netStream.Read(_Readbuffer, 0, _Readbuffer.Length);
                    }
                    _netStream.Close();
                }
            }
            catch (Exception ex)
            {
                NewMessage(ex.Message);
            }
        }

        /// <summary>
        /// Each of the write and the first read is bounded by a 5-second wait. Further reads or a
        /// CANCEL are started from BeginReadCallback.
        /// </summary>
        private void sendASync(byte[] msgBytes)
        {
            try
            {
                //Reset timer all 1 second and start checks after 5 seconds.
                noDataMoving = true;
                // First check after 5 seconds, then every second. Every call creates a new timer,
                // so a CANCEL replaces the INVITE's, which is disposed.
                if (connectionTimer != null) connectionTimer.Dispose();
                connectionTimer = new System.Threading.Timer(CheckConnectionTimer, null, 5000, 1000);

                if (_netStream != null)
                {
                    _manualEvent.Reset();
                    _netStream.BeginWrite(msgBytes, 0, msgBytes.Length, new AsyncCallback(BeginWriteCallback), msgBytes);
                    _manualEvent.WaitOne(5000, true);

                    _manualEvent.Reset();
                    _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);
                    // The callback sets the event once the first reply is handled, even when that
                    // reply was Trying and another read is still pending.
                    _manualEvent.WaitOne(5000, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// AsyncState is the socket passed to BeginConnect, and EndConnect runs only when it
        /// connected. The event is set in both cases, so a failed attempt does not hold Connect for
        /// the full 5 seconds.
        /// </summary>
        private void ConnectionCallback(IAsyncResult ar)
        { 
            // Complete the connection.

            Client = (Socket)ar.AsyncState;

            if (Client.Connected)
            {
                Client.EndConnect(ar);
                NewMessage("Connected to SIPServer");
            }
            // Signal that the connection has been made.
            _manualEvent.Set();
        }

        private void BeginWriteCallback(IAsyncResult ar)
        {
            try
            {
                _netStream.EndWrite(ar);
            }
            catch (Exception ex)
            {
                NewMessage(ex.Message);
            }

            // Set even when EndWrite threw, so sendASync still goes on to start its read.
            _manualEvent.Set();
        }

        private void BeginReadCallback(IAsyncResult ar)
        {
            try
            {
                // EndRead returns 0 once the server has closed the connection, which leads to the
                // empty-reply branch below.
                int bytesRead = _netStream.EndRead(ar);

                NewMessage("Attempting to read data from server" + Environment.NewLine);

                // Any completed read clears the flag, whatever it holds, so CheckConnectionTimer
                // stops raising NotReceivingData.
                noDataMoving = false;

                if (_netStream.CanRead)
                {
                    string reply = System.Text.Encoding.ASCII.GetString(_Readbuffer, 0, bytesRead);

                    // The CANCEL is sent from within this callback. sendASync resets the shared
                    // event and waits for the CANCEL's own write and reply before this callback
                    // goes on to the checks below.
                    if (reply.Contains("Ringing"))
                    {
                        NewMessage("Ringing");
                        sendCancel();
                    }
                    else if (reply.Contains("Trying"))
                    {
                       // A Trying reply is provisional, so another read with this same callback
                       // waits for the next reply.
                       _netStream.BeginRead(_Readbuffer, 0, _Readbuffer.Length, new AsyncCallback(BeginReadCallback), _Readbuffer);
                    }

                    // These checks are not exclusive. One buffer holding several replies can
                    // trigger more than one of them, but a reply to the CANCEL closes down once,
                    // even when it is a 400 Bad Request.
                    if (reply.Contains("CSeq: 1 CANCEL"))
                    {
                        NewMessage("Starting to close down");
                        // Disconnect(false) leaves the socket unusable for a new connection.
                        this.Client.Disconnect(false);
                        OkToClose();
                    }
                    else if (reply.Contains("400 Bad Request"))
                    {
                        NewMessage("Bad Request");
                        this.Client.Disconnect(false);
                        OkToClose();
                    }

                    // An empty reply comes from a zero-byte read, meaning the server closed the
                    // stream; OkToClose is raised here without Disconnect.
                    if (reply.Length == 0)
                    {
                        NewMessage("Closing connection, server return no data to process");
                        OkToClose();
                    }
                }
                else
                {
                    //Could not read data. Something is wrong with the connection.
                    NewMessage("Could not read data");
                }
                // The Set is inside the try, so if anything above throws, the waiting sendASync
                // resumes only at its 5-second timeout.
                _manualEvent.Set();
            }
            catch (Exception ex)
            {
                NewMessage(ex.Message);
            }

        }

        /// <summary>
        /// Builds the INVITE from the values stored by Connect. SendAsync picks sendASync, which
        /// follows replies through BeginReadCallback, or sendSync, which never inspects them.
        /// </summary>
        private void sendInvite(bool SendAsync)
        {
            try
            {
                // Each line ends with Environment.NewLine: CR LF on Windows, LF on other
                // platforms.
                string requestLine = string.Format("INVITE sip:{0}:{1} SIP/2.0" + Environment.NewLine, _toSipAddress, _ServerPort);
                string viaHeader = string.Format("Via: SIP/2.0/TCP {0}:{1}" + Environment.NewLine, _SIPServer, _ServerPort);
                string toHeader = string.Format("To:<sip:{0}>" + Environment.NewLine, _toSipAddress);
                string fromHeader = string.Format("From:<sip:{0}>" + Environment.NewLine, _fromSipAddress);
                string contactHeader = string.Format("Contact:<sip:{0}>" + Environment.NewLine, _SIPServer);
                // The Call-ID is this call's random number followed by the From address.
                string CallIdHeader = string.Format("Call-ID:{0}" + Environment.NewLine, _randomCallerID + _fromSipAddress);
                string Sequence = "CSeq: 1 INVITE" + Environment.NewLine;
                string UserAgent = "User-Agent: ExchangeMWI" + Environment.NewLine;
                string contentTypeHeader = "Content-Type: application/sdp" + Environment.NewLine;
                // Content-Length 0 states that no SDP body follows, and the blank line after this
                // header ends the header block.
                string ContentLengthHeader = "Content-Length: 0" + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                string msg =
                    requestLine +
                    viaHeader +
                    toHeader +
                    fromHeader +
                    contactHeader +
                    CallIdHeader +
                    Sequence +
                    UserAgent +
                    contentTypeHeader +
                    ContentLengthHeader;

                byte[] messageBytes = Encoding.ASCII.GetBytes(msg);

                if (SendAsync)
                {
                    sendASync(messageBytes);
                }
                else
                {
                    sendSync(messageBytes);
                }
            }
            catch (Exception ex)
            {
                NewMessage(ex.Message);
            }

        }

        /// <summary>
        /// Reuses the INVITE's request URI, Via, To, From and Call-ID, and always sends
        /// asynchronously, so its reply reaches BeginReadCallback, where the CSeq: 1 CANCEL check
        /// closes down.
        /// </summary>
        private void sendCancel()
        {
            try
            {
                string requestLine = string.Format("CANCEL sip:{0}:{1} SIP/2.0" + Environment.NewLine, _toSipAddress, _ServerPort);
                string viaHeader = string.Format("Via: SIP/2.0/TCP {0}:{1}" + Environment.NewLine, _SIPServer, _ServerPort);
                string toHeader = string.Format("To:<sip:{0}>" + Environment.NewLine, _toSipAddress);
                string fromHeader = string.Format("From:<sip:{0}>" + Environment.NewLine, _fromSipAddress);
                // Max-Forwards caps how many proxies may relay the request; the INVITE carries no
                // such header.
                string forwarding = "Max-Forwards: 70" + Environment.NewLine;
                // A CANCEL is matched to its INVITE by Call-ID and CSeq number. Both must stay
                // identical to the INVITE's.
                string CallIdHeader = string.Format("Call-ID:{0}" + Environment.NewLine, _randomCallerID + _fromSipAddress);
                string Sequence = "CSeq: 1 CANCEL" + Environment.NewLine;
                string UserAgent = "User-Agent: ExchangeMWI" + Environment.NewLine;
                string ContentLengthHeader = "Content-Length: 0" + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                string msg =
                    requestLine +
                    viaHeader +
                    toHeader +
                    fromHeader +
                    forwarding +
                    CallIdHeader +
                    Sequence +
                    UserAgent +
                    ContentLengthHeader;

                byte[] messageBytes = Encoding.ASCII.GetBytes(msg);
                sendASync(messageBytes);
            }
            catch (Exception ex)
            {
                NewMessage(ex.Message);
            }

        }
    }
}
