/*
 * Creates the routing agents. One engine proxy is built when the factory is constructed and handed
 * to every agent that CreateAgent returns, so all of them share it. The finalizer disposes it.
 */
using System;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport;
using McOxComInvoker;

namespace ZenleRen.E12Agents.McTxAgent
{
    /// <summary>
    /// A factory for creating ZenleRenTxRoutingAgent instances
    /// </summary>
    public class ZenleRenTxRoutingAgentFactory : RoutingAgentFactory
    {
        public ComProxy m_comProxy;
        /// <summary>
        /// Fixed class ID of the engine's COM server, the same value the agents declare.
        /// </summary>
        private static Guid loggerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");

        public ZenleRenTxRoutingAgentFactory()
        {
            try
            {
                // On failure the field stays null, and each agent logs an error instead of
                // scanning.
                m_comProxy = new ComProxy(loggerClsid);
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Error, "ComProxy creation failed " + ex.ToString());
            }
        }

        ~ZenleRenTxRoutingAgentFactory()
        {
            try
            {
                // Any exception is ignored, such as the one raised on a null proxy after a failed
                // creation.
                m_comProxy.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the agent instance.
        /// </summary>
        /// <param name="server">The Microsoft.Exchange.Data.Transport.SmtpServer instance</param>
        /// <returns>The Microsoft.Exchange.Data.Transport.Routing.RoutingAgent instance</returns>
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new ZenleRenTxRoutingAgent(server, m_comProxy);
        }
    }
}
