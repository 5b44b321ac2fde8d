// Stand-in for Exchange's transport agent API (Microsoft.Exchange.Data.Transport and its Smtp
// and Routing namespaces): what the agents call, plus what a host needs to create them and
// raise their events and to see what they did. It is no transport service.
using System.Collections.Generic;
using System.Net;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public enum PermissionCheckResults { None, Allow, Deny }

    /// <summary>The server's IP allow and deny lists.</summary>
    public class IPPermission
    {
        private readonly ICollection<IPAddress> allowed;
        private readonly ICollection<IPAddress> denied;

        internal IPPermission(ICollection<IPAddress> allowed, ICollection<IPAddress> denied)
        {
            this.allowed = allowed;
            this.denied = denied;
        }

        public PermissionCheckResults Check(IPAddress address)
        {
            if (denied.Contains(address)) return PermissionCheckResults.Deny;
            return allowed.Contains(address) ? PermissionCheckResults.Allow : PermissionCheckResults.None;
        }
    }

    public class SmtpServer
    {
        public SmtpServer(ICollection<IPAddress> allowed, ICollection<IPAddress> denied)
        {
            IPPermission = new IPPermission(allowed, denied);
        }

        public IPPermission IPPermission { get; private set; }
    }

    public class MailItem
    {
        public MailItem(EmailMessage message, string originalAuthenticator)
        {
            Message = message;
            OriginalAuthenticator = originalAuthenticator;
        }

        public EmailMessage Message { get; private set; }

        public string OriginalAuthenticator { get; private set; }
    }

    /// <summary>Tells the host that an agent has finished with an event.</summary>
    public class AgentAsyncContext
    {
        public bool Completed { get; private set; }

        public void Complete() { Completed = true; }
    }

    public abstract class Agent
    {
        /// <summary>The context last handed to the agent, for the host to check.</summary>
        public AgentAsyncContext AsyncContext { get; private set; }

        protected AgentAsyncContext GetAgentAsyncContext()
        {
            return AsyncContext = new AgentAsyncContext();
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public class SmtpSession
    {
        public SmtpSession(IPAddress lastExternalIPAddress) { LastExternalIPAddress = lastExternalIPAddress; }

        public IPAddress LastExternalIPAddress { get; private set; }
    }

    public class EndOfDataEventArgs
    {
        public EndOfDataEventArgs(SmtpSession session, MailItem mailItem)
        {
            SmtpSession = session;
            MailItem = mailItem;
        }

        public SmtpSession SmtpSession { get; private set; }

        public MailItem MailItem { get; private set; }
    }

    public class ReceiveMessageEventSource
    {
        public bool Disconnected { get; private set; }

        public void Disconnect() { Disconnected = true; }
    }

    public abstract class SmtpReceiveAgent : Agent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        /// <summary>What the host does when a message's data has been received.</summary>
        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            if (OnEndOfData != null) OnEndOfData(source, e);
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem) { MailItem = mailItem; }

        public MailItem MailItem { get; private set; }
    }

    public class CategorizedMessageEventSource
    {
        public bool Deleted { get; private set; }

        public void Delete() { Deleted = true; }
    }

    public abstract class RoutingAgent : Agent
    {
        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>What the host does when a message has been categorized.</summary>
        public void RaiseCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            if (OnCategorizedMessage != null) OnCategorizedMessage(source, e);
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }
}

namespace Microsoft.Exchange.Data.Internal
{
    // The routing agent imports this namespace and uses nothing of it.
    internal static class Namespace { }
}
