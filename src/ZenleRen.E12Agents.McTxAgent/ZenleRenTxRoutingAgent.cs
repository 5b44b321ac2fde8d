/*
 * Handles each categorized message. If the anti-spam marker header is present, the message is
 * deleted. Otherwise it goes to the engine for virus scanning, unless its scan stamp shows it was
 * already clean at the current scanner version, and a successful scan writes a new stamp. Which
 * steps run depends on licence flags read once in the constructor. The scanner version and the
 * stamp option are reread for every message into static fields that all instances share. Every
 * path ends in the finally block, which completes the async context taken at the start.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Internal;
using Microsoft.Exchange.Data.Mime;
using McOxComInvoker;
using RenmeTix;


namespace ZenleRen.E12Agents.McTxAgent
{
    /// <summary>
    /// Routing agent that deletes messages flagged for deletion by anti-spam and
    /// scans messages for viruses, stamping scanned messages with the scanner version.
    /// </summary>
    public class ZenleRenTxRoutingAgent : RoutingAgent
    {
        /// <summary>
        /// When anti-spam is licensed, any occurrence of this header, whatever its value, makes
        /// RoutedMessage delete the message.
        /// </summary>
        private const string szHdrAcceptDelete = "X-MS-Exchange-Organization-McASDelete";
        private static Guid loggerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");
        /// <summary>
        /// The proxy built by the factory and shared with its other agents; null when the factory
        /// failed to create it.
        /// </summary>
        public ComProxy comProxy;

        /// <summary>
        /// hold the AgentAsyncContext reference
        /// </summary> 
        private AgentAsyncContext agentAsyncContext;

        private ComProxy.AsyncCompletionCallback m_comServiceCompletedCallback;

        /// <summary>
        /// Static, so every instance shares it; each constructor assigns it again.
        /// </summary>
        private static string s_strTransportAVStampHeaderName;
        /// <summary>
        /// Result code from Invoke for a message the engine did not scan due to DBS; such messages
        /// are neither stamped nor logged as errors.
        /// </summary>
        private static int McNOTSCANNED = 262662; //0x00040206 

        /// <summary>
        /// 1 means write a stamp after a successful scan. Each constructor resets it to 1, and it
        /// is overwritten from the registry whenever the VirusScan key exists.
        /// </summary>
        private static int s_nUpdateTransportAVStamp;
        /// <summary>
        /// Scanner version from the registry; 0 means there is no version, which turns off both the
        /// stamp check and stamping.
        /// </summary>
        private static int s_nScannerVersion;
        /// <summary>
        /// Per-message copy of the static version, used for the comparison and for the new stamp.
        /// </summary>
        private int m_nScannerVersion;
        /// <summary>
        /// Both flags are set only by CheckForProducts; with neither set, RoutedMessage does
        /// nothing but complete the context.
        /// </summary>
        bool m_IsGSEInstalled = false;
        bool m_IsAntiSpamInstalled = false;

        /// <summary>
        /// Constructor for the class
        /// </summary>
        public ZenleRenTxRoutingAgent(SmtpServer server, ComProxy ComProxy)
        {
            try
            {
                // Every new agent resets these statics, so values an earlier agent read from the
                // registry fall back to defaults until the next message rereads them.
                s_strTransportAVStampHeaderName = "X-MS-Exchange-Organization-AVStamp-Mailbox";
                s_nUpdateTransportAVStamp = 1;
                s_nScannerVersion = 0;
                m_nScannerVersion = 0;

                // register event handlers
                this.OnCategorizedMessage += new CategorizedMessageEventHandler(this.RoutedMessage);

                //Inits
                comProxy = ComProxy;

                CheckForProducts();
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Info, "Exception in ZenleRenTxRoutingAgent" + e.ToString());
            }
        }//constructor

        /// <summary>
        /// default agent destructor
        /// </summary>
        ~ZenleRenTxRoutingAgent()
        {
        }//destructor

        /// <summary>
        /// Event Handler for the OnCategorizedMessage event.
        /// </summary>
        private void RoutedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs qmArgs)
        {
            try
            {
                agentAsyncContext = null;
                // Taking the context makes the server wait; the finally block completes it on
                // every path, including the early return after a deletion.
                agentAsyncContext = GetAgentAsyncContext();

                // Check if Accept Delete flag is set
                Header deleteHeader = null;                
                if (m_IsAntiSpamInstalled)
                {
                    deleteHeader = qmArgs.MailItem.Message.RootPart.Headers.FindFirst(szHdrAcceptDelete);
                    if (deleteHeader != null)
                    {
                        source.Delete();
                        return;
                    }
                }

                if (m_IsGSEInstalled)
                {
                    // Rereads the stamp option and the scanner version for each message, so
                    // registry changes take effect without a new agent.
                    SGetTransportAVStampRelatedFlags();
                    bool shouldScan = true;
                    m_nScannerVersion = s_nScannerVersion;
                    Header avStampHeader = null;

                    // With no scanner version the stamp is not read at all, and the message is
                    // always scanned.
                    if (m_nScannerVersion != 0)
                    {                    
                        avStampHeader = qmArgs.MailItem.Message.MimeDocument.RootPart.Headers.FindFirst(s_strTransportAVStampHeaderName);
                        if (avStampHeader == null)
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "AV Stamp is not already present");
                        }
                        else
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Retrieved AV Stamp value = " + avStampHeader.Value.ToString());
                            string szAVStamp = "";

                            szAVStamp = avStampHeader.Value.ToString();

                            // parse the av stamp (scanner type name;x.y.x.zzzz;Count of hits;results)
                            string[] szStampParts = szAVStamp.Split(';');

                            // Split returns at least one element, so the first part exists even
                            // for an empty header value; the type part is never compared.
                            string szSWType = szStampParts[0]; 
                            // a missing field reads as empty and a version that is no number as -1, so such a stamp is scanned
                            string szVersionNo = szStampParts.Length > 1 ? szStampParts[1] : "";
                            string szHitCount = szStampParts.Length > 2 ? szStampParts[2] : "";
                            string szScanResult = szStampParts.Length > 3 ? szStampParts[3] : "";

                            int nVersionNo = -1;
                            nVersionNo = int.TryParse(szVersionNo, out nVersionNo) ? nVersionNo : -1;
                            // Only a hit count of exactly 0 can skip the scan; any other count,
                            // including an empty one, leads to a rescan. Example: for the stamp
                            // NAI;5000;0;novirus with local version 5000, 5000 >= 5000 holds and
                            // nothing is scanned; with local version 5100 the message is scanned
                            // again.
                            if (szHitCount.Equals("0")) //i.e. Clean or Msg was not scanned due to DBS
                            {
                                // mail is clean so stop scanning if PD is same as in mail header else start scanning
                                RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "DAT's versions on this machine is : " + m_nScannerVersion.ToString());

                                if (nVersionNo >= m_nScannerVersion)
                                {
                                    //stop scanning
                                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "DAT's version are same so no need to scan now.");
                                    shouldScan = false;
                                }
                            }
                        }
                    }

                    // scan the mail since PD is different.
                    if (shouldScan)
                    {
                        m_comServiceCompletedCallback = new ComProxy.AsyncCompletionCallback(this.ComAsyncCallback);
                        short nScanFlags = (short)McScanFilter.McFANTIVIRUS;
                        // Stays -1 when there is no proxy, which leads to the error-code log
                        // below.
                        int nScanResult = -1;

                        if (comProxy != null)
                        {
                            // The returned code decides stamping, and the callback passed in is
                            // ComAsyncCallback, which completes the context.
                            nScanResult = comProxy.Invoke(m_comServiceCompletedCallback, qmArgs.MailItem, source, nScanFlags);
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Scan Result is : " + nScanResult.ToString());
                        }
                        else
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "ComProxy object is NUll ! ");
                        }

                        // Built from the local version only. For version 5000 this gives
                        // NAI;5000;0;novirus, which the check above reads as clean, so the next
                        // pass at the same version skips the scan.
                        string szAVStampFinal = "NAI;"; //first part is ScannerType
                        szAVStampFinal += m_nScannerVersion.ToString(); //second part version
                        szAVStampFinal += ";0;novirus"; //last 2 parts are dummy

                        //scanning was successful
                        if (nScanResult == 0 && m_nScannerVersion != 0)
                        {
                            // A stamp is written only for result 0, a non-zero version, and this
                            // option set to 1.
                            if (s_nUpdateTransportAVStamp == 1)
                            {
                                if (avStampHeader == null)
                                {
                                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Creating header for adding Scan Stamp");
                                    // A new header is created only when none was found; otherwise
                                    // the existing header object receives the new value.
                                    avStampHeader = Header.Create(s_strTransportAVStampHeaderName);
                                }
                                else
                                {
                                    RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Header already exist so updating Scan Stamp");
                                }

                                avStampHeader.Value = szAVStampFinal;
                                qmArgs.MailItem.Message.MimeDocument.RootPart.Headers.AppendChild(avStampHeader);
                            }
                            else
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Message scanned, but skipping Stamping as option to put stamp is not set");
                            }
                        }
                        else if (nScanResult == McNOTSCANNED) //msg was not scanned due to DBS, don;t stamp
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Stamping is skipped, as it is not scanned due to DBS settings");
                        }
                        else
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "Mail not scanned, returned error code : " + nScanResult.ToString());
                        }        
                    }//if (bShouldScan)
                }//if (m_IsGSEInstalled) 
            }
            catch (COMException ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Error, "COMException [OnCategorized Message] " + ex.ToString());
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Error, "exception [OnCategorized Message] " + e.ToString());
            }
            finally
            {
                ComAsyncCallback();
            }
        }//RoutedMessage()
                
       

        /// <summary>
        /// Reads the VirusScan registry key into the shared statics. When the key is absent, the
        /// statics keep their previous values, which are 1 and 0 right after construction.
        /// </summary>
        static void SGetTransportAVStampRelatedFlags()
        {
            Microsoft.Win32.RegistryKey localmachine = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey key = localmachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSExchangeIS\VirusScan", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

            if (key == null)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Info, "RM. ExchISVirusScanKey is not present");
                localmachine.Close();
                return;
            }

            //reading the values, with defaults
            s_nUpdateTransportAVStamp = (int)key.GetValue("UpdateTransportAVStamp", 1);
            // A missing Version value yields the default 0, which turns off the stamp check and
            // stamping for this message.
            s_nScannerVersion = (int)key.GetValue("Version", 0);

            if (s_nScannerVersion == 0)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Info, "RM. Version is not present under VirusScan key");
            }


            key.Close();
            localmachine.Close();
        }

        /// <summary>
        /// Sets the GSE and anti-spam flags from licence entries under a fixed registry root. A
        /// LicenseType from 1 to 4 turns a feature on; a missing key or any other value leaves it
        /// off. Example: LicenseType 3 under gs7mes enables virus scanning, while 0 or 5 does not.
        /// </summary>
        public void CheckForProducts()
        {
            string szRootPath = @"Software\Wow6432Node\ZenleRen\GroupShield for Exchange";
            Microsoft.Win32.RegistryKey localmachine = Microsoft.Win32.Registry.LocalMachine;
            string szKeyPath = szRootPath + @"\SystemState\License\gs7mes";

            Microsoft.Win32.RegistryKey keyGSE = localmachine.OpenSubKey(szKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
            int nLicense = 0;

            if (keyGSE != null)
            {
                nLicense = (int)keyGSE.GetValue("LicenseType", (int)0);
                if ((nLicense >= 1) && (nLicense <= 4)) {
                        m_IsGSEInstalled = true;
                }
            }

            if (m_IsGSEInstalled)
            {
                szRootPath = @"Software\Wow6432Node\ZenleRen\GroupShield for Exchange";
                szKeyPath = szRootPath + @"\SystemState\License\antispam";
            }
            else
            {
                szRootPath = @"Software\Wow6432Node\ZenleRen\GroupShield for Exchange";
                szKeyPath = szRootPath + @"\SystemState\License\antispam";
            }

            Microsoft.Win32.RegistryKey keyAS = localmachine.OpenSubKey(szKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);


            // Reset so that a missing antispam key leaves nLicense at 0 rather than at the GSE
            // value.
            nLicense = 0;
        
            if (keyAS != null)
            {
                nLicense = (int)keyAS.GetValue("LicenseType", (int)0);
            }
            if ((nLicense >= 1) && (nLicense <= 4))
            {
                m_IsAntiSpamInstalled = true;
            }

            if (keyGSE != null)
            {
                keyGSE.Close();
            }

            if (keyAS != null)
            {
                keyAS.Close();
            }

            localmachine.Close();
        }

        /// <summary>
        /// Callback when the async method is done
        /// </summary>
        public void ComAsyncCallback()
        {
            // Completes the context and clears both fields. If it runs twice for one message, once
            // from the engine's callback and once from the finally block, only the first call
            // completes the context and the second only logs.
            if (agentAsyncContext != null)
            {
                agentAsyncContext.Complete();
                agentAsyncContext = null;
                m_comServiceCompletedCallback = null;
            }
            else
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.Info, "agentAsyncContext is NUll ! ");
            }
        }//ComAsyncCallback()        
    }//ZenleRenTxRoutingAgent   
}
