using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SipOutCallTest
{
    /// <summary>
    /// Places one MWI out-call through SipOutCall and lists every message it reports.
    /// </summary>
    public class frmSipOutCallTest : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox txtSipServer;
        private TextBox txtPort;
        private TextBox txtTo;
        private TextBox txtFrom;
        private Button btnCall;
        private ListBox lbMessages;
        private IContainer components = null;

        public frmSipOutCallTest()
        {
            InitializeComponent();
        }

        private void btnCall_Click(object sender, EventArgs e)
        {
            // Each click makes a new SipOutCall; the handlers go on before Connect so events from
            // the start of the call reach the list.
            SipOutCall.SipOutCall sipOutCall = new SipOutCall.SipOutCall();
            sipOutCall.NewMessage += new SipOutCall.SipOutCall.NewMessageEventHandler(ShowMessage);
            sipOutCall.OkToClose += new SipOutCall.SipOutCall.OkToCloseEventHandler(sipOutCall_OkToClose);
            sipOutCall.NotReceivingData += new SipOutCall.SipOutCall.NotReceivingDataEventHandler(sipOutCall_NotReceivingData);
            // The fields are trimmed; the port goes over as text.
            sipOutCall.Connect(txtSipServer.Text.Trim(), txtPort.Text.Trim(), txtTo.Text.Trim(), txtFrom.Text.Trim(), false);
        }

        /// <summary>
        /// Runs off the form's thread; ShowMessage hands the text over.
        /// </summary>
        private void sipOutCall_OkToClose()
        {
            ShowMessage("Call finished");
        }

        private void sipOutCall_NotReceivingData()
        {
            ShowMessage("The SIP server is not answering");
        }

        /// <summary>
        /// Adds a line to the list; the events come from socket and timer threads, so the line is
        /// handed to the form's thread.
        /// </summary>
        private void ShowMessage(string msg)
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts the line and returns at once, so the socket or timer thread
                // never waits on the form's thread.
                BeginInvoke(new SipOutCall.SipOutCall.NewMessageEventHandler(ShowMessage), msg);
                return;
            }
            lbMessages.Items.Add(msg);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// lbMessages is anchored on all four sides so it grows with the form; the port box starts
        /// at 5060, the usual SIP port.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.txtSipServer = new TextBox();
            this.txtPort = new TextBox();
            this.txtTo = new TextBox();
            this.txtFrom = new TextBox();
            this.btnCall = new Button();
            this.lbMessages = new ListBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "SIP server:";
            // 
            // txtSipServer
            // 
            this.txtSipServer.Location = new Point(90, 12);
            this.txtSipServer.Name = "txtSipServer";
            this.txtSipServer.Size = new Size(150, 20);
            this.txtSipServer.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(250, 15);
            this.label2.Name = "label2";
            this.label2.Text = "Port:";
            // 
            // txtPort
            // 
            this.txtPort.Location = new Point(290, 12);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new Size(60, 20);
            this.txtPort.TabIndex = 1;
            this.txtPort.Text = "5060";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 41);
            this.label3.Name = "label3";
            this.label3.Text = "To address:";
            // 
            // txtTo
            // 
            this.txtTo.Location = new Point(90, 38);
            this.txtTo.Name = "txtTo";
            this.txtTo.Size = new Size(260, 20);
            this.txtTo.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 67);
            this.label4.Name = "label4";
            this.label4.Text = "From address:";
            // 
            // txtFrom
            // 
            this.txtFrom.Location = new Point(90, 64);
            this.txtFrom.Name = "txtFrom";
            this.txtFrom.Size = new Size(260, 20);
            this.txtFrom.TabIndex = 3;
            // 
            // btnCall
            // 
            this.btnCall.Location = new Point(360, 62);
            this.btnCall.Name = "btnCall";
            this.btnCall.Size = new Size(75, 23);
            this.btnCall.TabIndex = 4;
            this.btnCall.Text = "Call";
            this.btnCall.UseVisualStyleBackColor = true;
            this.btnCall.Click += new EventHandler(this.btnCall_Click);
            // 
            // lbMessages
            // 
            this.lbMessages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lbMessages.HorizontalScrollbar = true;
            this.lbMessages.Location = new Point(12, 94);
            this.lbMessages.Name = "lbMessages";
            this.lbMessages.Size = new Size(423, 225);
            this.lbMessages.TabIndex = 5;
            // 
            // frmSipOutCallTest
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(447, 331);
            this.Controls.Add(this.lbMessages);
            this.Controls.Add(this.btnCall);
            this.Controls.Add(this.txtFrom);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtTo);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtSipServer);
            this.Controls.Add(this.label1);
            this.Name = "frmSipOutCallTest";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SIP Out-Call Test";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
