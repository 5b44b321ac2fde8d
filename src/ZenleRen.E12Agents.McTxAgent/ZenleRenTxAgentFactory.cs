/*
 * Creates the agents for the SMTP receive pipeline. One engine proxy is built when the factory is
 * constructed, and CreateAgent passes that same instance to every agent it returns, so all of them
 * share it. The finalizer disposes it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using RenmeTix;
using Microsoft.Exchange.Data.Transport.Routing;
using McOxComInvoker;
using Microsoft.Exchange.Data.Transport.Smtp;


namespace ZenleRen.E12Agents.McTxAgent
{
    /// <summary>
    /// Factory for creating a ZenleRenTxAgent
    /// </summary>
    
    public class ZenleRenTxAgentFactory : SmtpReceiveAgentFactory
    {
        public ComProxy m_comProxy;
        /// <summary>
        /// Fixed class ID of the engine's COM server, handed to the proxy.
        /// </summary>
        private static Guid loggerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");

        public ZenleRenTxAgentFactory()
        {
            try
            {
                // If this throws, the field stays null, and each agent then logs an error where it
                // would otherwise scan.
                m_comProxy = new ComProxy(loggerClsid);
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "ComProxy creation failed " + ex.ToString());
            }
        }

        ~ZenleRenTxAgentFactory()
        {
            try
            {
                // Any exception is swallowed, including the one raised when the proxy is null
                // after a failed creation.
                m_comProxy.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Returns the agent instance.
        /// </summary>
        /// <param name="server">The Microsoft.Exchange.Data.Transport.SmtpServer instance</param>
        /// <returns>The Microsoft.Exchange.Data.Transport.Smtp.SmtpReceiveAgent instance</returns>
        public override Microsoft.Exchange.Data.Transport.Smtp.SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new ZenleRenTxAgent(server, m_comProxy);
        }
    }
}
