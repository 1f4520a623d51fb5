/*
 * Starts the Windows Forms app and blocks on frmSipOutCallTest until that window closes.
 */
using System;
using System.Windows.Forms;

namespace SipOutCallTest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new frmSipOutCallTest());
        }
    }
}
