/*
 * Reads five command-line arguments (SIP server, port, extension, message-waiting flag, and
 * whether the extension already includes the server), turns the last two into booleans, and passes
 * all five to the SipNotifier constructor, which connects and sends in one step. With fewer
 * arguments it prints a note instead.
 */
using System;

namespace SipNotifier
{
    class Program
    {
        static void Main(string[] args)
        {

            if (args.Length < 5)
            {
                if (args.Length == 1)
                {
                    if (args[0] == "--usage-help")
                    {
                        PrintHelp();
                    }
                }

                Console.WriteLine("ExchangeMWI calls this application.");
            }
            else
            {
                bool _Mwi = false;
                bool _SipServerIncludedWithExt = false;

                #region Parsing MwiOn
                // Case and surrounding spaces are ignored, and any value other than "true" leaves
                // the flag false; for example, "Yes" gives false.
                if (args[3].Trim().ToLower() == "true")
                {
                    _Mwi = true;
                }
                else if (args[3].Trim().ToLower() == "false")
                {
                    _Mwi = false;
                }
                #endregion

                #region Parsing SipServerIncludedWithExt
                if (args[4].Trim().ToLower() == "true")
                {
                    _SipServerIncludedWithExt = true;
                }
                else if (args[4].Trim().ToLower() == "false")
                {
                    _SipServerIncludedWithExt = false;
                }
                #endregion
                
                // The constructor does all the work, so the new object is not kept. Arguments past
                // the fifth are ignored.
                new SipNotifier(args[0].Trim(), args[1].Trim(), args[2].Trim(), _Mwi, _SipServerIncludedWithExt);
            }
        }

        private static void PrintHelp()
        {
            String strMsg = "Usage: SipNotifier SIPServer ServerPort Extension MWI-ON SipServerIncludedWithExt";
            Console.WriteLine(Environment.NewLine + strMsg + Environment.NewLine);

            strMsg = "SIPServer = 10.20.10.1" + Environment.NewLine +
                "ServerPort = 5060" + Environment.NewLine +
                "Extension = 7000" + Environment.NewLine +
                "MWI-ON = True or False" + Environment.NewLine +
                "SipServerIncludedWithExt = True or False";

            Console.WriteLine(strMsg);
        }
    }
}
