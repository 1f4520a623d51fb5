using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SipOutCallTest;
using Xunit;

namespace ExchangeMWI.Tests
{
    /// <summary>The out-call tester's form against the PBX stand-in (needs an X display).</summary>
    public class OutCallTesterTests
    {
        /// <summary>The form shown, its fields filled in for a call from 1001 to 98 through the given port.</summary>
        static frmSipOutCallTest Form(int port)
        {
            // The form is shown before its fields are set, so it is fully created when the test
            // clicks Call.
            frmSipOutCallTest form = new frmSipOutCallTest();
            form.Show();
            Private.Field<TextBox>(form, "txtSipServer").Text = "127.0.0.1";
            Private.Field<TextBox>(form, "txtPort").Text = port.ToString();
            Private.Field<TextBox>(form, "txtTo").Text = "98@127.0.0.1";
            Private.Field<TextBox>(form, "txtFrom").Text = "1001@127.0.0.1";
            return form;
        }

        [Fact]
        public void CallListsItsProgressUntilTheCallIsFinished()
        {
            // FreePort keeps the port below 32768, which this form's port field needs.
            int port = Paths.FreePort();
            using (Program pbx = Program.SipServer(port))
            using (frmSipOutCallTest form = Form(port))
            {
                Private.Field<Button>(form, "btnCall").PerformClick();

                ListBox messages = Private.Field<ListBox>(form, "lbMessages");
                // DoEvents pumps the form's pending messages on this thread, so its message list
                // can fill while the test polls. The failure text lists what arrived by the time
                // polling starts.
                Paths.WaitUntil(() => { Application.DoEvents(); return messages.Items.Contains("Call finished"); }, 30,
                    "Call finished in " + string.Join(", ", messages.Items.Cast<string>()));
                string[] lines = messages.Items.Cast<string>().ToArray();
                // The first two entries must be the connect attempt and the connection, in that
                // order.
                Assert.Equal("Attempting to connect to: 127.0.0.1", lines[0]);
                Assert.Equal("Connected to SIPServer", lines[1]);
                Assert.True(Array.IndexOf(lines, "Ringing") < Array.IndexOf(lines, "Starting to close down"));
                pbx.WaitFor("Extension 98 rings, call from <sip:1001@127.0.0.1>");
                pbx.WaitFor("Extension 98: call from <sip:1001@127.0.0.1> cancelled");
            }
        }

        /// <summary>Two calls from the same address: the server closes each after its INVITE.</summary>
        [Fact]
        public void EachCallHasACallIdOfItsOwn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Paths.FreePort());
            listener.Start();
            List<string> callIds = new List<string>();
            // Accepts exactly two connections. For each one, the thread reads until a blank body
            // header and keeps that message's Call-ID line, and disposing the client closes the
            // connection after the INVITE.
            Thread server = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                    using (TcpClient client = listener.AcceptTcpClient())
                        callIds.Add(SipHelperTests.Read(client, "Content-Length: 0").Split('\n').First(l => l.StartsWith("Call-ID:")));
            });
            server.Start();
            using (frmSipOutCallTest form = Form(((IPEndPoint)listener.LocalEndpoint).Port))
            {
                Private.Field<Button>(form, "btnCall").PerformClick();
                // Both calls come from the same form instance, so any Call-ID state held by the
                // form is reused between them.
                Private.Field<Button>(form, "btnCall").PerformClick();
            }
            // callIds is read only after Join, once the server thread has stopped writing to it.
            Assert.True(server.Join(20000));
            listener.Stop();
            Assert.Equal(2, callIds.Count);
            Assert.NotEqual(callIds[0], callIds[1]);
        }
    }
}
