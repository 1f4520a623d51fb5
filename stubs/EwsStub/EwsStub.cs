// Stand-in for Exchange Web Services: answers FindItem at /ews/exchange.asmx (SOAP 1.1) from a
// mailbox file that is read again at every request, so that a change to the file shows on the
// next poll. It serves no other call.
//
// The mailbox file:
//   <mailboxes>
//     <mailbox address="user@domain">
//       <folder name="voicemail">
//         <item id="..." class="IPM.Note.Microsoft.Voicemail.UM.CA" read="false" />
//       </folder>
//     </mailbox>
//   </mailboxes>
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace EwsStub
{
    static class Program
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace m = "http://schemas.microsoft.com/exchange/services/2006/messages";
        static readonly XNamespace t = "http://schemas.microsoft.com/exchange/services/2006/types";

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: EwsStub <port> <mailbox file>");
                return;
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/ews/");
            listener.Start();
            Console.WriteLine("Exchange Web Services stand-in listening on http://127.0.0.1:" + args[0] + "/ews/exchange.asmx");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    XElement mailboxes = XElement.Load(args[1]);
                    XDocument request = XDocument.Load(context.Request.InputStream);
                    Answer(context.Response, mailboxes, request);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    Reply(context.Response, 500, new XElement(soap + "Fault",
                        new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message)));
                }
            }
        }

        static void Answer(HttpListenerResponse response, XElement mailboxes, XDocument request)
        {
            // ItemShape and Traversal in the request are ignored here, unlike Exchange, which
            // returns only the properties the shape asks for.
            string address = (string)request.Descendants(t + "PrimarySmtpAddress").FirstOrDefault();
            string folderName = (string)request.Descendants(t + "DistinguishedFolderId").First().Attribute("Id");
            XElement constant = request.Descendants(t + "Constant").FirstOrDefault();
            XElement mailbox = mailboxes.Elements("mailbox").FirstOrDefault(b => (string)b.Attribute("address") == address);
            if (mailbox == null)
            {
                Console.WriteLine("FindItem " + address + ": no such mailbox");
                Reply(response, 500, new XElement(soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", "The impersonation principal name " + address + " is invalid.")));
                return;
            }

            XElement folder = mailbox.Elements("folder").FirstOrDefault(f => (string)f.Attribute("name") == folderName);
            XElement message;
            if (folder == null)
            {
                Console.WriteLine("FindItem " + address + " " + folderName + ": folder not found");
                message = new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(m + "MessageText", "The specified folder could not be found in the store."),
                    new XElement(m + "ResponseCode", "ErrorFolderNotFound"));
            }
            else
            {
                // The restriction the service sends: message:IsRead equal to the constant 0 or 1.
                var items = folder.Elements("item").Where(i => constant == null ||
                    (bool)i.Attribute("read") == ((string)constant.Attribute("Value") == "1")).ToList();
                Console.WriteLine("FindItem " + address + " " + folderName + ": " + items.Count + " item(s)");
                message = new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(m + "ResponseCode", "NoError"),
                    new XElement(m + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", "true"),
                        new XElement(t + "Items", items.Select(i => new XElement(t + "Message",
                            new XElement(t + "ItemId", new XAttribute("Id", (string)i.Attribute("id")), new XAttribute("ChangeKey", "CQAAAA==")),
                            new XElement(t + "ItemClass", (string)i.Attribute("class")),
                            new XElement(t + "ExtendedProperty",
                                new XElement(t + "ExtendedFieldURI", new XAttribute("PropertyTag", "0xfff"), new XAttribute("PropertyType", "Binary")),
                                new XElement(t + "Value", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)i.Attribute("id"))))))))));
            }
            Reply(response, 200, new XElement(m + "FindItemResponse",
                new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(XNamespace.Xmlns + "t", t),
                new XElement(m + "ResponseMessages", message)));
        }

        static void Reply(HttpListenerResponse response, int status, XElement body)
        {
            XElement envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                new XElement(soap + "Body", body));
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
