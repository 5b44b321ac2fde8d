/*
 * Drives the Exchange receive and routing agents built by their factories by raising one event on
 * a MailItem built in memory. Each test then reads the outcome from three places: the event
 * source, the filter recorded by the factory's m_comProxy, and the agent's AsyncContext. A
 * LastFilter of 0 is what these tests read as no scan. Every test also requires the asynchronous
 * context to have completed, whether or not the message was scanned.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;
using ZenleRen.E12Agents.McTxAgent;

public class AgentTests : TestFolder
{
    private static readonly SmtpServer Server = new SmtpServer(new[] { IPAddress.Parse("127.0.0.2") }, new[] { IPAddress.Parse("127.0.0.3") });

    /// <summary>
    /// Puts the given header lines in front of a fixed From, To and Subject, so headers must be
    /// empty or end with CRLF; an empty authenticator is the unauthenticated case.
    /// </summary>
    private static MailItem Mail(string authenticator, string headers)
    {
        MimeDocument document = new MimeDocument();
        document.Load(new MemoryStream(Encoding.ASCII.GetBytes(headers + "From: a@example.com\r\nTo: b@example.com\r\nSubject: s\r\n\r\nbody\r\n")), CachingMode.Copy);
        return new MailItem(EmailMessage.Create(document), authenticator);
    }

    [Fact]
    public void Receive_agent_hands_the_message_to_the_engine_for_anti_spam()
    {
        ZenleRenTxAgentFactory factory = new ZenleRenTxAgentFactory();
        SmtpReceiveAgent agent = factory.CreateAgent(Server);
        ReceiveMessageEventSource source = new ReceiveMessageEventSource();

        agent.RaiseEndOfData(source, new EndOfDataEventArgs(new SmtpSession(IPAddress.Parse("127.0.0.4")), Mail("", "")));

        Assert.Equal((short)McScanFilter.McFANTISPAM, factory.m_comProxy.LastFilter);
        Assert.False(source.Disconnected);
        Assert.True(agent.AsyncContext.Completed);
    }

    [Theory]
    [InlineData("127.0.0.3", "user", "", true)]   // denied IP: session dropped
    [InlineData("127.0.0.2", "user", "", false)]  // allowed IP
    [InlineData("127.0.0.4", "user", "", false)]  // authenticated session
    [InlineData("127.0.0.4", "", "X-MS-Exchange-Organization-SCL: -1\r\n", false)]
    public void Receive_agent_leaves_the_message_unscanned(string clientIP, string authenticator, string headers, bool dropped)
    {
        ZenleRenTxAgentFactory factory = new ZenleRenTxAgentFactory();
        SmtpReceiveAgent agent = factory.CreateAgent(Server);
        ReceiveMessageEventSource source = new ReceiveMessageEventSource();

        agent.RaiseEndOfData(source, new EndOfDataEventArgs(new SmtpSession(IPAddress.Parse(clientIP)), Mail(authenticator, headers)));

        Assert.Equal(0, factory.m_comProxy.LastFilter);
        Assert.Equal(dropped, source.Disconnected);
        Assert.True(agent.AsyncContext.Completed);
    }

    [Fact]
    public void Routing_agent_without_licence_neither_deletes_nor_scans()
    {
        ZenleRenTxRoutingAgentFactory factory = new ZenleRenTxRoutingAgentFactory();
        RoutingAgent agent = factory.CreateAgent(Server);
        CategorizedMessageEventSource source = new CategorizedMessageEventSource();
        // The McASDelete header marks the item for deletion, yet with nothing set in the registry
        // the agent is expected to leave it alone.
        MailItem mailItem = Mail("user", "X-MS-Exchange-Organization-McASDelete: 1\r\n");

        agent.RaiseCategorizedMessage(source, new QueuedMessageEventArgs(mailItem));

        Assert.False(source.Deleted);
        Assert.Equal(0, factory.m_comProxy.LastFilter);
        Assert.DoesNotContain(mailItem.Message.RootPart.Headers, header => header.Name.StartsWith("X-MS-Exchange-Organization-AVStamp"));
        Assert.True(agent.AsyncContext.Completed);
    }
}
