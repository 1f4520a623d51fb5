// Stand-in for the SIP server / PBX that lights the phones' message waiting lamps and rings the
// phones. It is not a PBX: it answers NOTIFY, INVITE and CANCEL on a loopback TCP port and prints
// what a phone would show.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SipServerStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5060;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SIP server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers every request read from the connection until the caller closes it.
        /// </summary>
        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[4096];
                try
                {
                    int length;
                    while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        foreach (string reply in Answer(Encoding.ASCII.GetString(buffer, 0, length)))
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection ended: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The replies to one request, and what the phone shows printed.
        /// </summary>
        static List<string> Answer(string request)
        {
            string[] lines = request.Replace("\r", "").Split('\n');
            Match requestLine = Regex.Match(lines[0], @"^(NOTIFY|INVITE|CANCEL) sip:([^@:\s]+)\S* SIP/2\.0$");
            List<string> replies = new List<string>();
            if (!requestLine.Success)
            {
                Console.WriteLine("Bad request: " + lines[0]);
                replies.Add("SIP/2.0 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
                return replies;
            }

            string extension = requestLine.Groups[2].Value;
            string copied = "";
            string from = "";
            foreach (string line in lines)
            {
                string name = line.Split(':')[0].Trim().ToLower();
                if (name == "via" || name == "from" || name == "to" || name == "call-id" || name == "cseq")
                    copied += line.Trim() + "\r\n";
                if (name == "from")
                    from = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            copied += "Content-Length: 0\r\n\r\n";

            switch (requestLine.Groups[1].Value)
            {
                case "NOTIFY":
                    bool lampOn = Regex.IsMatch(request, @"Messages-Waiting:\s*Yes", RegexOptions.IgnoreCase);
                    Console.WriteLine("Extension " + extension + ": message waiting lamp " + (lampOn ? "ON" : "OFF"));
                    replies.Add("SIP/2.0 200 OK\r\n" + copied);
                    break;
                case "INVITE":
                    Console.WriteLine("Extension " + extension + " rings, call from " + from);
                    // An INVITE gets only 100 and 180 here and never a final response; under the
                    // SIP standard a server ends every INVITE transaction with one, 487 after a
                    // CANCEL.
                    replies.Add("SIP/2.0 100 Trying\r\n" + copied);
                    replies.Add("SIP/2.0 180 Ringing\r\n" + copied);
                    break;
                default:
                    Console.WriteLine("Extension " + extension + ": call from " + from + " cancelled");
                    replies.Add("SIP/2.0 200 OK\r\n" + copied);
                    break;
            }
            return replies;
        }
    }
}
