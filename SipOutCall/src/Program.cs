/*
 * Console entry point that takes a server, port, callee address and caller address, then opens one
 * SIP call attempt over TCP. It waits a random delay, connects, and polls until the call object
 * raises its close event or two minutes pass. If the server stops sending data, the
 * NotReceivingData handler detaches from the first object and starts a second attempt flagged as a
 * retry, whose close event ends the polling loop. The static okToClose flag is shared between the
 * polling loop and the handlers, which run on callback or timer threads.
 */
using System;
using System.Linq;

namespace SipOutCall
{
    class Program
    {
        static bool okToClose = false;
        private static string _sipServer;
        private static string _Port;
        private static string _to;
        private static string _from;


        static void Main(string[] args)
        {
            try
            {
                // With fewer than four arguments only a message is printed, and the exit code
                // stays 0.
                if (args.Length < 4)
                {
                    Console.WriteLine("ExchangeMWI calls this application.");

                }
                else
                {
                    var random = new Random(DateTime.Now.Millisecond);
                    var dtime = DateTime.Now;

                    _sipServer = args[0].Trim();
                    _Port = args[1].Trim();
                    _to = args[2].Trim();
                    _from = args[3].Trim();

                    SipOutCall sipOutCall = new SipOutCall();
                    sipOutCall.OkToClose += new SipOutCall.OkToCloseEventHandler(sipOutCall_OkToClose);
                    sipOutCall.NotReceivingData += new SipOutCall.NotReceivingDataEventHandler(sipOutCall_NotReceivingData);

                    // Delays the connect by 0 to 6999 ms; the generator is seeded from the current
                    // millisecond.
                    System.Threading.Thread.Sleep(random.Next(7000));
                    sipOutCall.Connect(_sipServer, _Port, _to, _from, false);

                    while (!Program.okToClose)
                    {
                        System.Threading.Thread.Sleep(100);
                        // dtime is taken before the random sleep, so the two-minute limit includes
                        // that delay.
                        if ((DateTime.Now - dtime).TotalMinutes >= 2)
                        {
                            okToClose = true;
                            Console.WriteLine("Force oktoclose application..");
                        }
                    }

                 
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Only exceptions reaching Main set exit code 1; a failed connect inside
                // SipOutCall.Connect only prints a message.
                Environment.ExitCode = 1;
            }

        }
        static void sipOutCall_NotReceivingData(SipOutCall soc)
        {
            try
            {
                // The first object's timer fires every second while no reply arrives; removing
                // this handler leaves its event null, so later ticks start no further retries.
                soc.NotReceivingData -= new SipOutCall.NotReceivingDataEventHandler(sipOutCall_NotReceivingData);
                soc.OkToClose -= new SipOutCall.OkToCloseEventHandler(sipOutCall_OkToClose);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);

            }

            System.Threading.Thread.Sleep(2000);
            Console.WriteLine("Not receiving data from server... Trying again");

            SipOutCall sipOutCall = new SipOutCall();
            // Passing true as secondTry stops the new object's timer from raising
            // NotReceivingData, so there is at most one retry.
            sipOutCall.Connect(_sipServer, _Port, _to, _from, true);
            sipOutCall.OkToClose += new SipOutCall.OkToCloseEventHandler(sipOutCall_OkToClose);
        }
        static void sipOutCall_OkToClose()
        {
            okToClose = true;
        }


        
    }
}
