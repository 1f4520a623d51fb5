/*
 * Runs the SipNotifier and SIPOutCall executables as child processes and checks both what they
 * print and what reaches the SIP peer. Some tests start Program.SipServer on a free port and wait
 * for its log lines. Others open a raw TcpListener so the test can capture the exact bytes sent
 * and script the reply, or withhold it. Read is the shared helper that collects ASCII text from a
 * connection until a marker appears, and Notify wraps it for the message-summary test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ExchangeMWI.Tests
{
    /// <summary>SipNotifier.exe and SIPOutCall.exe, run as the service runs them.</summary>
    public class SipHelperTests
    {
        [Fact]
        public void SipNotifierTurnsTheLampOnAtTheSipServer()
        {
            int port = Paths.FreePort();
            using (Program pbx = Program.SipServer(port))
            using (Program notifier = new Program("SipNotifier.exe", "127.0.0.1 " + port + " 1001 True False"))
            {
                // The notifier is awaited first so that its Output is complete, including the 200
                // OK it received, before the assertions and the wait on the server's lamp line.
                notifier.WaitForExit(20);
                Assert.Contains("SIP/2.0 200 OK", notifier.Output);
                pbx.WaitFor("Extension 1001: message waiting lamp ON");
            }
        }

        [Fact]
        public void SipNotifierWithoutItsArgumentsSendsNothing()
        {
            using (Program help = new Program("SipNotifier.exe", "--usage-help"))
            using (Program tooFew = new Program("SipNotifier.exe", "127.0.0.1 5060 1001"))
            {
                help.WaitForExit(20);
                tooFew.WaitForExit(20);
                // With --usage-help both the usage line and the closing line are printed.
                Assert.Contains("Usage: SipNotifier SIPServer ServerPort Extension MWI-ON SipServerIncludedWithExt", help.Output);
                Assert.Contains("ExchangeMWI calls this application.", help.Output);
                // Three of the five arguments print only the closing line, with no usage line and
                // nothing sent.
                Assert.Equal("ExchangeMWI calls this application.", tooFew.Output.Trim());
            }
        }

        /// <summary>
        /// The NOTIFY as it reaches the server: lamp on and off, its Content-Length counting the
        /// body after the blank line, and the extension widened to ext@server unless it holds the
        /// server already.
        /// </summary>
        [Fact]
        public void SipNotifierBuildsTheMessageSummaryNotify()
        {
            string on = Notify("1001 True False");
            Assert.StartsWith("NOTIFY sip:1001@127.0.0.1:", on);
            Assert.Contains("Event: message-summary", on);
            string onBody = "Messages-Waiting: Yes" + Environment.NewLine + "Voicemail: 1/1";
            // Content-Length counts the body's characters, using the platform newline. With "\r\n"
            // that is 21 + 2 + 14 = 37, and with "\n" it is 36.
            Assert.EndsWith("Content-Length:" + onBody.Length + Environment.NewLine + Environment.NewLine + onBody, on);

            string off = Notify("1002@pbx.example.local False True");
            Assert.StartsWith("NOTIFY sip:1002@pbx.example.local:", off);
            Assert.Contains("To:<sip:1002@pbx.example.local>", off);
            string offBody = "Messages-Waiting: No" + Environment.NewLine + "Voicemail: 0/1";
            Assert.EndsWith("Content-Length:" + offBody.Length + Environment.NewLine + Environment.NewLine + offBody, off);
        }

        /// <summary>Runs SipNotifier against a listener that answers 200 OK; returns what it sent.</summary>
        private static string Notify(string args)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The notifier is started before AcceptTcpClient blocks, so the accept waits for the
            // notifier's own connection.
            using (Program notifier = new Program("SipNotifier.exe", "127.0.0.1 " + port + " " + args))
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // Reading stops once "Voicemail: " appears, without waiting for the connection to
                // close.
                string request = Read(client, "Voicemail: ");
                // The empty 200 OK reply lets the notifier finish and exit.
                byte[] ok = Encoding.ASCII.GetBytes("SIP/2.0 200 OK\r\nContent-Length: 0\r\n\r\n");
                client.GetStream().Write(ok, 0, ok.Length);
                notifier.WaitForExit(20);
                listener.Stop();
                return request;
            }
        }

        /// <summary>
        /// Collects ASCII text until it contains the marker, or until the peer closes, in which
        /// case the text gathered so far is returned. The 20000 ms receive timeout makes a silent
        /// peer end in an IOException instead of a hang.
        /// </summary>
        internal static string Read(TcpClient client, string until)
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            client.ReceiveTimeout = 20000;
            // The check runs on all the text gathered so far, so a marker split across two reads
            // is still found.
            while (!text.ToString().Contains(until))
            {
                int n = client.GetStream().Read(buffer, 0, buffer.Length);
                if (n == 0) break;
                text.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            return text.ToString();
        }

        [Fact]
        public void SipOutCallRingsTheExtensionAndCancels()
        {
            int port = Paths.FreePort();
            using (Program pbx = Program.SipServer(port))
            using (Program outCall = new Program("SIPOutCall.exe", "127.0.0.1 " + port + " 98@127.0.0.1 1001@127.0.0.1"))
            {
                outCall.WaitForExit(40);
                Assert.Contains("Received CANCEL", outCall.Output);
                pbx.WaitFor("Extension 98 rings, call from <sip:1001@127.0.0.1>");
                pbx.WaitFor("Extension 98: call from <sip:1001@127.0.0.1> cancelled");
            }
        }

        /// <summary>
        /// A server that takes the INVITE and never answers gets the INVITE once more on a new
        /// connection; the out-call ends when that connection is closed without a reply (after
        /// the retry's Connect has returned, as only then is its OkToClose handler attached).
        /// </summary>
        [Fact]
        public void SipOutCallTriesOnceMoreWhenTheServerDoesNotAnswer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Paths.FreePort());
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (Program outCall = new Program("SIPOutCall.exe", "127.0.0.1 " + port + " 98@127.0.0.1 1001@127.0.0.1"))
            using (TcpClient first = listener.AcceptTcpClient())
            {
                // This first INVITE is read but never answered.
                Assert.StartsWith("INVITE", Read(first, "Content-Length: 0"));
                using (TcpClient second = listener.AcceptTcpClient())
                {
                    string again = Read(second, "Content-Length: 0");
                    Assert.StartsWith("INVITE sip:98@127.0.0.1:" + port, again);
                    Assert.Contains("From:<sip:1001@127.0.0.1>", again);
                    // The connection is held open without a reply for 7000 ms, then closed when
                    // the using block disposes it.
                    Thread.Sleep(7000);
                }
                outCall.WaitForExit(30);
                // Both the retry message and the close message must appear in the output.
                Assert.Contains("Not receiving data from server... Trying again", outCall.Output);
                Assert.Contains("Closing connection, server return no data to process", outCall.Output);
            }
            listener.Stop();
        }
    }
}
