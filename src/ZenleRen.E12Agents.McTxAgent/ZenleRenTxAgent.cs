using System;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using RenmeTix;
using Microsoft.Exchange.Data.Transport.Smtp;
using McOxComInvoker;

namespace ZenleRen.E12Agents.McTxAgent
{
    /// <summary>
    /// SMTP receive agent that hands received messages to the scanning engine
    /// for anti-spam filtering.
    /// 
    /// This agent uses the Smtp.ReceiveMessageEventSource.EndOfData event, invokes an
    /// asynchronous operation inside this event, and uses the
    /// Data.Transport.AgentAsyncContext method of that agent so that the server's
    /// Common Language Runtime (CLR) thread pool is not blocked by this agent.
    /// </summary>
    /// 
    public class ZenleRenTxAgent : Microsoft.Exchange.Data.Transport.Smtp.SmtpReceiveAgent
    {
        private static Guid loggerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");
        public ComProxy comProxy;

        /// <summary>
        /// hold the AgentAsyncContext reference
        /// </summary>
        private AgentAsyncContext agentAsyncContext;

        private ComProxy.AsyncCompletionCallback m_comServiceCompletedCallback;

        private SmtpServer m_server;

        /// <summary>
        /// Constructor for the class
        /// </summary>
        public ZenleRenTxAgent(SmtpServer server, ComProxy ComProxy)
        {
            try
            { 
                m_server = server;
                // register event handlers
                OnEndOfData += new EndOfDataEventHandler(this.OnEndOfDataHandler);

                this.comProxy = ComProxy;
            }
            catch (COMException ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "exception [ComAgent] " + ex.ToString());
            }
            catch (Exception e)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "exception [ComAgent] " + e.ToString());
            }
        }//constructor

        /// <summary>
        /// default agent destructor
        /// </summary>
        ~ZenleRenTxAgent()
        {
        }//destructor

        /// <summary>
        /// Event handler for the SMTPReceiveAgent.OnEndOfData event.
        /// The method is an async-read method
        /// 1. it tells the server to wait for the agent by calling agentAsyncContext = GetAgentAsyncContext();
        /// 2. invokes the async-read method
        /// 3. calls agentAsyncContext.Complete() in ComAsyncCallback when
        ///		this agent is done
        /// Note that this agent have to return in the event handler in time to not
        /// to block the thread pool
        /// </summary>
        public void OnEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs eodArgs)
        {
            try
            {
                agentAsyncContext = null;
                agentAsyncContext = GetAgentAsyncContext();

                IPAddress clientIP = eodArgs.SmtpSession.LastExternalIPAddress;

                // Check with denied IP Addr in IPFiltering
                PermissionCheckResults permissionCheck = m_server.IPPermission.Check(clientIP);
                if (permissionCheck == PermissionCheckResults.Deny)
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "drop this session, as this mail is from a denied IP addr ");
                    source.Disconnect();
                    return;
                }

                if (permissionCheck == PermissionCheckResults.Allow)
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "AS filter is not reqd, as this mail is from an Allowed IP addr ");
                    return;
                }

                if (eodArgs.MailItem.OriginalAuthenticator != "")
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "AS filter is not reqd, as this mail is from an Authenticated session ");
                    return;
                }

                // Check if SCL header is -1 (send as other user) then no scanning needed
                Int64 sclOut = 0;
                Microsoft.Exchange.Data.Mime.Header sclHeader = null;                
                sclHeader = eodArgs.MailItem.Message.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
                if (sclHeader != null)
                {
                    if (Int64.TryParse(sclHeader.Value, out sclOut))
                    {
                        if (sclOut == -1)
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "AS filter is not reqd, as SCL is -1");
                            return;
                        }
                    }
                }
                else
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "SCLHeader is NULL ");
                }


                // called async
                m_comServiceCompletedCallback = new ComProxy.AsyncCompletionCallback(this.ComAsyncCallback);

                if (comProxy != null)
                {
                    comProxy.Invoke(m_comServiceCompletedCallback, eodArgs.MailItem, source, (short)McScanFilter.McFANTISPAM);
                }
                else
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "ComProxy object is NUll ! ");
                }
            }
            catch (COMException ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "exception [EOD] " + ex.ToString());
            }
            catch (Exception e)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "exception [EOD] " + e.ToString());
            }
            finally
            {
                ComAsyncCallback();
            }
        }//OnEndOfDataHandler()

        /// <summary>
        /// Callback when the async method is done
        /// </summary>
        public void ComAsyncCallback()
        {
            if (agentAsyncContext != null)
            {
                agentAsyncContext.Complete();
                agentAsyncContext = null;
                m_comServiceCompletedCallback = null;
            }
            else
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "agentAsyncContext is NUll ! ");
            }
        }//ComAsyncCallback()
    }//ZenleRenTxAgent
}
