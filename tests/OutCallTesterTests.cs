using System;
using System.Linq;
using System.Windows.Forms;
using SipOutCallTest;
using Xunit;

namespace ExchangeMWI.Tests
{
    /// <summary>The out-call tester's form against the PBX stand-in (needs an X display).</summary>
    public class OutCallTesterTests
    {
        [Fact]
        public void CallListsItsProgressUntilTheCallIsFinished()
        {
            int port = Paths.FreePort();
            using (Program pbx = Program.SipServer(port))
            using (frmSipOutCallTest form = new frmSipOutCallTest())
            {
                form.Show();
                Private.Field<TextBox>(form, "txtSipServer").Text = "127.0.0.1";
                Private.Field<TextBox>(form, "txtPort").Text = port.ToString();
                Private.Field<TextBox>(form, "txtTo").Text = "98@127.0.0.1";
                Private.Field<TextBox>(form, "txtFrom").Text = "1001@127.0.0.1";
                Private.Field<Button>(form, "btnCall").PerformClick();

                ListBox messages = Private.Field<ListBox>(form, "lbMessages");
                Paths.WaitUntil(() => { Application.DoEvents(); return messages.Items.Contains("Call finished"); }, 30,
                    "Call finished in " + string.Join(", ", messages.Items.Cast<string>()));
                string[] lines = messages.Items.Cast<string>().ToArray();
                Assert.Equal("Attempting to connect to: 127.0.0.1", lines[0]);
                Assert.Equal("Connected to SIPServer", lines[1]);
                Assert.True(Array.IndexOf(lines, "Ringing") < Array.IndexOf(lines, "Starting to close down"));
                pbx.WaitFor("Extension 98 rings, call from <sip:1001@127.0.0.1>");
                pbx.WaitFor("Extension 98: call from <sip:1001@127.0.0.1> cancelled");
            }
        }
    }
}
