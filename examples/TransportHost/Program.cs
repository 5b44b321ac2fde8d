// Does the transport service's part for the two agents and no more:
//   TransportHost.exe <mail file> <client IP> <authenticator> [<allowed IPs> [<denied IPs>]]
// The IP lists are comma-separated.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using ZenleRen.E12Agents.McTxAgent;

class Program
{
    /// <summary>
    /// Parses the comma-separated list at args[index] into addresses. An absent argument gives an
    /// empty array. Empty entries between commas are dropped. An entry that is not an IP address
    /// makes IPAddress.Parse throw.
    /// </summary>
    static IPAddress[] Addresses(string[] args, int index)
    {
        if (args.Length <= index) return new IPAddress[0];
        return args[index].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse).ToArray();
    }

    static void Main(string[] args)
    {
        // Argument 3 fills the server's allow list and argument 4 its deny list. Both factories
        // get this one server, so both agents check the same lists.
        SmtpServer server = new SmtpServer(Addresses(args, 3), Addresses(args, 4));
        ZenleRenTxAgentFactory receiveFactory = new ZenleRenTxAgentFactory();
        ZenleRenTxRoutingAgentFactory routingFactory = new ZenleRenTxRoutingAgentFactory();
        SmtpReceiveAgent receiveAgent = receiveFactory.CreateAgent(server);
        RoutingAgent routingAgent = routingFactory.CreateAgent(server);

        MimeDocument document = new MimeDocument();
        using (FileStream stream = File.OpenRead(args[0]))
            document.Load(stream, CachingMode.Copy);
        // The third argument becomes the item's original authenticator. This one item, wrapping
        // the loaded document, goes to both agents below.
        MailItem mailItem = new MailItem(EmailMessage.Create(document), args[2]);

        ReceiveMessageEventSource session = new ReceiveMessageEventSource();
        // Runs the receive agent's end-of-data handlers for a session whose external address is
        // argument 1. The event source records whether a handler disconnected it.
        receiveAgent.RaiseEndOfData(session, new EndOfDataEventArgs(new SmtpSession(IPAddress.Parse(args[1])), mailItem));
        Console.WriteLine("Session dropped: " + session.Disconnected);
        Console.WriteLine("Handed to the engine at end of data: " + Filter(receiveFactory.m_comProxy.LastFilter));
        Console.WriteLine("Receive agent's async context completed: " + receiveAgent.AsyncContext.Completed);

        CategorizedMessageEventSource categorized = new CategorizedMessageEventSource();
        // The same mail item is passed on, so anything the receive agent changed in the message is
        // already there when the routing agent sees it.
        routingAgent.RaiseCategorizedMessage(categorized, new QueuedMessageEventArgs(mailItem));
        Console.WriteLine("Message deleted: " + categorized.Deleted);
        Console.WriteLine("Handed to the engine when categorized: " + Filter(routingFactory.m_comProxy.LastFilter));
        Console.WriteLine("Routing agent's async context completed: " + routingAgent.AsyncContext.Completed);
        Console.WriteLine("Headers:");
        // The headers are printed last, after both agents have run, from the document the item
        // wraps.
        foreach (Header header in mailItem.Message.MimeDocument.RootPart.Headers)
            Console.WriteLine("  " + header.Name + ": " + header.Value);
    }

    static string Filter(short filter)
    {
        // Zero reads as no hand-off. Any other value is shown as a number and also cast to
        // McScanFilter. The cast prints the member's name, or the number again for a value the
        // enum does not define.
        return filter == 0 ? "no" : "yes, filter " + filter + " (" + (McScanFilter)filter + ")";
    }
}
