using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;

namespace MelleLio
{
    public class McCEWSWrapper : IMcEWSInterface
    {
        // General
        const int McEFAIL = -1;
        const int McENDOFENUM = -1;

        //Private data elements
        ExchangeService m_es = null;
        String m_strUser = null;
        String m_strAdmPwd = null;
        String m_strMailId = null;
        String m_strPubFolderName = null;
        Boolean m_bRecursive = false;
        List<McItem> m_mcItems = null;
        int m_mcItemsIndex = 0;
        List<Item> m_itemList = null;
        List<Item> m_allItemList = null;

        int m_uMaxOffset = 10;
        bool m_bMoreAvailable = false;
        bool m_bIsInitialized = false;

        //Property sets we need to get from the item list
        PropertySet m_PropertySet = null;
        PropertySet m_PostPropertySet = null;
        PropertySet m_AppPropertySet = null;

        //temporary list which will be transferred to m_itemList at the end, so that we only add objects as and when we are sure that that are acceptable.

        List<Item> m_tmpAptList = null;
        List<Item> m_tmpMItemList = null;
        List<Item> m_tmpPostList = null;

        private bool CertificateValidationCallBack(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            //if there are no errors 
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            //chain errors alone; with a name mismatch or a missing certificate the server is not trusted
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        //we are looking for root in memory, do not skip if not found,
                        //if cacert is self signed.
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }
                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These certificates are valid
                // for default Exchange server installations, so return true.
                return true;
            }
            //log this.
            RenmeTix.ZenleRenDebugClass.LogMessage("Certificate is not valid so returning false");
            return false;
        }

        public McCEWSWrapper()
        {
            RenmeTix.ZenleRenDebugClass.LogMessage("EWSWrapper object created");
        }

        #region interface methods

        /******************************************************************************
         * 
         * Function: init
         * 
         * Description: initializes the EWS wrapper
         * 
         ******************************************************************************/
        public int init(String strImpUsr, String strImpPwd)
        {
            int iRetCode = 0;
            m_strUser = strImpUsr;
            m_strAdmPwd = strImpPwd;
            RenmeTix.ZenleRenDebugClass.LogMessage("init called usr: "+strImpUsr);
            try
            {
                m_es = new ExchangeService(ExchangeVersion.Exchange2010);
                //Set trace listener and flags only if debugging is enabled.
                if (RenmeTix.ZenleRenDebugClass.IsDebugLoggingEnabled() == true)
                {
                    m_es.TraceListener = new EWSTraceListener();
                    m_es.TraceEnabled = true;
                    m_es.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;

                }
                m_es.Credentials = new WebCredentials(m_strUser, m_strAdmPwd);
                m_es.PreAuthenticate = true;

                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertificateValidationCallBack);

                ImpersonatedUserId impUsrId = new ImpersonatedUserId(ConnectingIdType.PrincipalName,
                                                                        m_strUser);

                m_es.ImpersonatedUserId = impUsrId;

                RegistryKey local = Registry.LocalMachine;
                RegistryKey onDemandKey = local.OpenSubKey(
                                    @"SOFTWARE\ZenleRen\GroupShield for Exchange\OnDemand", RegistryKeyPermissionCheck.ReadSubTree);
                if (onDemandKey != null)
                {
                    m_uMaxOffset = (int)onDemandKey.GetValue("MultiplesOf", m_uMaxOffset);
                    RenmeTix.ZenleRenDebugClass.LogMessage("Number of items to load for each ews call: " + m_uMaxOffset.ToString());
                    onDemandKey.Close();
                }
                //Automatically redirect the traffic incase of failovers
                m_es.AutodiscoverUrl(m_strUser);
                m_mcItems = new List<McItem>(m_uMaxOffset);

                m_mcItemsIndex = 0;
                m_itemList = new List<Microsoft.Exchange.WebServices.Data.Item>(m_uMaxOffset);
                m_allItemList = new List<Microsoft.Exchange.WebServices.Data.Item>();
                m_tmpAptList = new List<Microsoft.Exchange.WebServices.Data.Item>(m_uMaxOffset);
                m_tmpMItemList = new List<Microsoft.Exchange.WebServices.Data.Item>(m_uMaxOffset);
                m_tmpPostList = new List<Microsoft.Exchange.WebServices.Data.Item>(m_uMaxOffset);

                m_PropertySet = getPropertySet();
                m_PostPropertySet = getPostPropertySet();
                m_AppPropertySet = getAppPropertySet();

                m_bIsInitialized = true;
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("Exception: " + e.Message);
                iRetCode = McEFAIL;
            }
            return iRetCode;
        }

        /******************************************************************************
         * 
         * Function: initFolder
         * 
         * Description: Sets the given mailbox (strMailID) for further operations
         * 
         ******************************************************************************/
        public int initFolder(String strMailId)
        {
            int retCode = 0;
            try
            {
                if (m_bIsInitialized == false)
                {
                    throw new Exception("initialization failed");
                }
                m_strMailId = strMailId;

                RenmeTix.ZenleRenDebugClass.LogMessage("AutoDiscover is " + m_strMailId);
                m_es.AutodiscoverUrl(strMailId);

            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("Exception: " + e.Message);
                retCode = McEFAIL;
            }
            return retCode;

        }

        /******************************************************************************
         * 
         * Function: getFolderResults
         * 
         * Description: Returns the folder result set for messages
         * 
         ******************************************************************************/
        private void getFolderResults(out FindFoldersResults ffldrsResults)
        {
            Mailbox mbx = new Mailbox(m_strMailId);
            FolderId fldrId = new FolderId(WellKnownFolderName.Root, mbx);
            ffldrsResults = m_es.FindFolders(fldrId, new FolderView(int.MaxValue));
        }


        /*!
         * \brief seter method to set mode to public folder , infact second call to initPubFolder make it 
         * in static mode 
         * \param strPubFolderName
         *  name of public folder
         */
        public void initPubFolder( String strPubFolderName , Boolean bRecursive)
        {
            m_strPubFolderName = strPubFolderName;
            m_bRecursive = bRecursive;
            //highlight that this object is meant to scan public folders only.
            m_strMailId = null;

            RenmeTix.ZenleRenDebugClass.LogMessage("initPubFolder: " + m_strPubFolderName + "Recursive: " + bRecursive.ToString());
        }

        /*******************************************************************
        * <summary>
        * Method to get public folder list w.r.t to a public folder
        * </summary>
        *
        * <param name="strPubFolder"> Folder in Public forlder</param>
        *
        * <param name="strAFldrs"> Names of subfolders</param>
        *
        ********************************************************************/
        public int getPubFolderList(String strPubFolder, out String[] strAFldrs)
        {
            int iRetCode = 0;
            FolderId fldrId;
            iRetCode = getPubFolderList(strPubFolder, out strAFldrs, out fldrId);
            return iRetCode;
        }


        /*******************************************************************
        * <summary>
        * Method to get all items from the given public folder
        * </summary>
        * <param name="strPubFolder"> Folder in Public forlder</param>
        *
        * <param name="bRecursive"> Flag to indicate whether recursive search needs to be done</param>
        ********************************************************************/
        int getAllPubFoldersItems(String strPubFolder, Boolean bRecursive)
        {
            int iRetCode = 0;
            String[] strSubFldrs;
            List<FolderId> fldrIds = new List<FolderId>();
            FolderId pFldrId;
            iRetCode = getPubFolderList(strPubFolder, out strSubFldrs, out pFldrId);
            fldrIds.Add(pFldrId);
            iRetCode = getAllFldrsItems(fldrIds, bRecursive);

            return iRetCode;
        }

        /*******************************************************************
        * <summary>
        * Recursive Method to get all items from the given list of folders
        * </summary>
        * <param name="fldrIds"> Folder Ids in Public forlder</param>
        *
        * <param name="bRecursive"> Flag to indicate whether recursive search needs to be done</param>
        ********************************************************************/
        int getAllFldrsItems(List<FolderId> fldrIds, Boolean bRecursive)
        {
            int iRetCode = 0;
            foreach (FolderId srchFldrId in fldrIds)
            {
                iRetCode = getAllItemsList(srchFldrId);
            }
            if (bRecursive == true)
            {
                foreach (FolderId pFldrId in fldrIds)
                {
                    FindFoldersResults ffldrsResults = m_es.FindFolders(pFldrId, new FolderView(int.MaxValue));
                    List<FolderId> lSubFldrs = new List<FolderId>();
                    // Loop through the folders, adding each to the sub folder list.
                    foreach (Folder folder in ffldrsResults.Folders)
                        lSubFldrs.Add(folder.Id);
                    iRetCode = getAllFldrsItems(lSubFldrs, bRecursive);
                }
            }
            return m_allItemList.Count;
        }


        /*******************************************************************
        * <summary>
        * Method to get public folder list w.r.t to a public folder.
        * </summary>
        *
        * <param name="strPubFolder"> Folder in Public forlder</param>
        *
        * <param name="strAFldrs"> Names of subfolders</param>
        *
        * <param name="pFldrId"> Public folder id of the searched folder</param>
        ********************************************************************/
        int getPubFolderList(String strPubFolder, out String[] strAFldrs, out FolderId pFldrId)
        {
            List<String> lstStr = new List<string>();
            pFldrId = null;
            try
            {
                FolderView fldrView = new FolderView(int.MaxValue);
                FolderId pSrchFldrId = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                pFldrId = pSrchFldrId;
                FindFoldersResults ffldrsResults = m_es.FindFolders(pSrchFldrId, fldrView);
                RenmeTix.ZenleRenDebugClass.LogMessage("Got the public folder list");
                if ("" != strPubFolder)
                {
                    //split the public folder with '/'
                    String[] pubFldrs = strPubFolder.Split('/');
                    foreach (String pubFldr in pubFldrs)
                    {
                        pFldrId = null;
                        //Loop each of the folders and compare with the string
                        foreach (Folder fldr in ffldrsResults)
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage("Public Folder name: " + fldr.DisplayName);
                            if (pubFldr == fldr.DisplayName)
                            {
                                pSrchFldrId = fldr.Id;
                                pFldrId = fldr.Id;
                                break;
                            }
                        }
                        if (pFldrId == null)
                        {
                            throw new Exception("public folder " + pubFldr + " not found");
                        }
                        ffldrsResults = m_es.FindFolders(pSrchFldrId, fldrView);
                    }
                }
                RenmeTix.ZenleRenDebugClass.LogMessage("Add Public Folder names");
                //Return the result to the caller
                foreach (Folder fldr in ffldrsResults)
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage("Public Folder name: " + fldr.DisplayName);
                    lstStr.Add(fldr.DisplayName);
                }                
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("getPubFolderList exception: " + e.Message);
            }
            strAFldrs = lstStr.ToArray();
            return lstStr.Count;
        }
        
        /*******************************************************************
         * <summary>
         * Method to return the first item in the queue
         * </summary>
         * 
         * <param name="McItem"> McItem structure to return the item</param>
         *******************************************************************/
        public int getFirstItem(out McItem mcItem, ref int numItems)
        {
            int retCode = 0;
            try
            {
                if (m_bIsInitialized == false)
                {
                    throw new Exception("initialization failed");
                }
                //This list will always be cleared here
                m_allItemList.Clear();

                retCode = getAllItems(ref numItems);
                if (m_mcItems.Count > 0)
                {
                    mcItem = m_mcItems[m_mcItemsIndex++];
                }
                else
                {
                    mcItem = new McItem();
                    retCode = McEFAIL;
                };
            }
            catch (Exception e)
            {
                mcItem = new McItem();
                RenmeTix.ZenleRenDebugClass.LogMessage("getFirstItem ex:" + e.Message);
                retCode = McEFAIL;
            }
            return retCode;
        }

        /*******************************************************************
        * <summary>
        * Method to return the next items from queue
        * </summary>
        * 
        * <param name="McItem"> McItem structure to return the item</param>
        *******************************************************************/
        public int getNextItem(out McItem mcItem)
        {
            int retCode = 0;
            if (m_mcItems.Count > m_mcItemsIndex)
            {
                mcItem = m_mcItems[m_mcItemsIndex++];
            }
            else
            {
                if (m_bMoreAvailable == true)
                {
                    retCode = loadNextItemList();
                    return getNextItem(out mcItem);
                }
                //This list will be cleared at the begining of getFirstItem method to avoid race condition
                mcItem = new McItem();
                retCode = McEFAIL;

            }
            return retCode;

        }

        /******************************************************************************
         * 
         * Function: deleteItem
         * 
         * Description: Delete an item from the server
         * 
         ******************************************************************************/
        public int deleteItem(int itemIndex)
        {
            int retCode = 0;
            RenmeTix.ZenleRenDebugClass.LogMessage("deleteItem called: ");
            try
            {

                //Just to make sure what we are deleting is correct.
                Item iItem = m_itemList[itemIndex];

                iItem.Delete(DeleteMode.HardDelete);
                RenmeTix.ZenleRenDebugClass.LogMessage("Item: " + itemIndex.ToString() + " deleted");
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(e.Message);
                retCode = McEFAIL;
            }
            return retCode;
        }

        /******************************************************************************
         * 
         * Function: updateItem
         * 
         * Description: Update an item with new MIME data
         * 
         ******************************************************************************/
        public int updateItem(int itemIndex, String strData)
        {
            int retCode = 0;
            RenmeTix.ZenleRenDebugClass.LogMessage("updateItem called: ");
            try
            {
                //Just to make sure what we are updating is correct
                Item iItem = m_itemList[itemIndex];

                //Convert the string to bytes
                byte[] data = Encoding.UTF8.GetBytes(strData);
                iItem.MimeContent.Content = data;

                if (iItem.ItemClass == "IPM.Post")
                {
                    //if item is a posted message, we override the class type to be IPM.Post.EmailList
                    iItem.ItemClass = "IPM.Post.EmailList";
                    RenmeTix.ZenleRenDebugClass.LogMessage("Modifying item class to IPM.Post.EmailList");
                }

                iItem.Update(ConflictResolutionMode.AlwaysOverwrite);
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("updateItem exception: " + e.Message);
                RenmeTix.ZenleRenDebugClass.LogMessage("Failed to update the msg:" + strData);
                retCode = McEFAIL;
            }
            return retCode;
        }

        #endregion

        /******************************************************************************
         * 
         * Function: getAllItems
         * 
         * Description: Collects all items of the mailbox or public folder and loads
         * the first batch
         * 
         ******************************************************************************/
        int getAllItems(ref int numItems)
        {
            int retCode = McEFAIL;
            RenmeTix.ZenleRenDebugClass.LogMessage("getAllItems called");
            //If user has been initialized get all mails excluding public folders
            if (m_strMailId != null)
            {
                FindFoldersResults ffldrsResults;
                getFolderResults(out ffldrsResults);

                Boolean bAllItemsFound = false;
                foreach (Folder folder in ffldrsResults.Folders)
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage("getAllItems Folder: " + folder.DisplayName);
                    if (folder.DisplayName == "AllItems")
                    {
                        bAllItemsFound = true;
                        Folder fldr = Folder.Bind(m_es, folder.Id);
                        numItems = getAllItemsList(fldr.Id);
                        RenmeTix.ZenleRenDebugClass.LogMessage("getAllItemsList returned: " + numItems.ToString());
                        break;
                    }

                }
                if (bAllItemsFound == false)
                {
                    Mailbox mbx = new Mailbox(m_strMailId);
                    FolderId msgRootId = new FolderId(WellKnownFolderName.MsgFolderRoot, mbx);
                    FindFoldersResults fr = m_es.FindFolders(msgRootId, new FolderView(int.MaxValue));
                    foreach (Folder fldr in fr.Folders)
                    {
                        RenmeTix.ZenleRenDebugClass.LogMessage("getAllItems each Folder: " + fldr.DisplayName);
                        Folder temp;
                        //We need to exit gracefully if the folder is not accesible
                        try
                        {
                            temp = Folder.Bind(m_es, fldr.Id);
                        }
                        catch (Exception e)
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage("getAllItems Folder.Bind ex:" + e.Message);
                            continue;
                        }

                        numItems = getAllItemsList(temp.Id);
                        RenmeTix.ZenleRenDebugClass.LogMessage("getAllItemsList returned2: " + numItems.ToString());
                    }
                }
            }
            else
            {
                //if no user has been articulated that means we need to browse only the public folder
                numItems = getAllPubFoldersItems(m_strPubFolderName, m_bRecursive);
            }
            retCode = loadNextItemList();
            RenmeTix.ZenleRenDebugClass.LogMessage("loadNextItemList returned: " + retCode.ToString() + "\n");
            RenmeTix.ZenleRenDebugClass.LogMessage("Returning getAllItems: " + retCode.ToString() + "\n");
            return retCode;
        }

        /******************************************************************************
         * 
         * Function: getAllItemsList
         * 
         * Description: Adds all items of the folder to the list of all items
         * 
         ******************************************************************************/
        private int getAllItemsList(FolderId fldrId)
        {
            if (fldrId == null)
            {
                return 0;
            }
            try
            {
                FindItemsResults<Item> iResults;
                ItemView itemView;
                itemView = new ItemView(1024);

                //This is important to avoid the default properties load
                //e.g ReceivedByExternal
                itemView.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                do
                {
                    iResults = m_es.FindItems(fldrId, itemView);
                    m_allItemList.AddRange(iResults.Items);
                    itemView.Offset += 1024;
                }
                while (iResults.MoreAvailable);
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("getAllItemsList exception: " + e.Message);
            }

            return m_allItemList.Count;
        }

        /******************************************************************************
         * 
         * Function: loadNextItemList
         * 
         * Description: Get the next item in the queue
         * 
         ******************************************************************************/
        private int loadNextItemList()
        {
            int iRetCode = 0;
            RenmeTix.ZenleRenDebugClass.LogMessage("loadNextItemList");
            try
            {
                resetItemList();
                int imax = (m_allItemList.Count > m_uMaxOffset) ? m_uMaxOffset : m_allItemList.Count;
                if (imax <= 0)
                {
                    m_bMoreAvailable = false;
                    return iRetCode;
                }
                Item[] mItemArray = new Item[imax];
                m_allItemList.CopyTo(0, mItemArray, 0, imax);
                m_allItemList.RemoveRange(0, imax);
                m_bMoreAvailable = m_allItemList.Count > 0;

                //It is important to load attachments properties only if they are present
                /*** moving logic here to group the same kind of objects together for multi call ***/
                foreach (Item ii in mItemArray)
                {
                    if (ii.GetType().Name == "Appointment")
                    {
                        m_tmpAptList.Add(ii);
                    }
                    else if (ii.GetType().Name == "PostItem")
                    {
                        m_tmpPostList.Add(ii);
                    }
                    else
                    {
                        m_tmpMItemList.Add(ii);
                    }
                }

                //Typecasting of EWS items to specific item do not give me the desired results
                //we need to typecast the object to correct types before loading a property of a given set

                if (m_tmpMItemList.Count > 0)
                {
                    m_es.LoadPropertiesForItems(m_tmpMItemList, m_PropertySet);
                }
                if (m_tmpPostList.Count > 0)
                {
                    m_es.LoadPropertiesForItems(m_tmpPostList, m_PostPropertySet);
                }
                if (m_tmpAptList.Count > 0)
                {
                    m_es.LoadPropertiesForItems(m_tmpAptList, m_AppPropertySet);
                }

                int retCode = 0;

                foreach (Item item in m_tmpMItemList)
                {
                    //Second call with proper attachment set
                    //Refer exchange documentation for more information about proper typecasting
                    getItem(item, ref retCode);

                }
                foreach (Item item in m_tmpPostList)
                {
                    //Second call with proper attachment set
                    //Refer exchange documentation for more information about proper typecasting
                    getItem(item, ref retCode);

                }
                foreach (Item item in m_tmpAptList)
                {
                    //Second call with proper attachment set
                    //Refer exchange documentation for more information about proper typecasting
                    getItem(item, ref retCode);

                }
                m_tmpAptList.Clear();
                m_tmpMItemList.Clear();
                m_tmpPostList.Clear();

            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("loadNextItemList exception: " + e.Message);
                m_tmpAptList.Clear();
                m_tmpMItemList.Clear();
                m_tmpPostList.Clear();
                iRetCode = McEFAIL;
            }
            return iRetCode;
        }

        private PropertySet getPropertySet()
        {
            //This property set works for EmailMessage, MeetingRequest, MeetingResponse
            PropertySet ps1 = new PropertySet();

            ps1.Add(ItemSchema.Subject);
            ps1.Add(ItemSchema.DateTimeReceived);
            ps1.Add(ItemSchema.MimeContent);
            ps1.Add(ItemSchema.ItemClass);
            ps1.Add(EmailMessageSchema.ToRecipients);
            ps1.Add(EmailMessageSchema.CcRecipients);
            ps1.Add(EmailMessageSchema.Sender);

            return ps1;
        }

        private PropertySet getPostPropertySet()
        {
            //This property set works for PostItem, need to validate
            PropertySet ps1 = new PropertySet();

            ps1.Add(ItemSchema.Subject);
            ps1.Add(ItemSchema.DateTimeReceived);
            ps1.Add(ItemSchema.MimeContent);
            ps1.Add(ItemSchema.ItemClass);
            ps1.Add(ItemSchema.DisplayTo);
            ps1.Add(ItemSchema.DisplayCc);
            ps1.Add(PostItemSchema.Sender);

            return ps1;
        }

        private PropertySet getAppPropertySet()
        {
            //This property set works for Appointment
            PropertySet ps1 = new PropertySet();

            ps1.Add(ItemSchema.Subject);
            ps1.Add(ItemSchema.DateTimeReceived);
            ps1.Add(ItemSchema.MimeContent);
            ps1.Add(ItemSchema.ItemClass);
            ps1.Add(ItemSchema.DisplayTo);
            ps1.Add(ItemSchema.DisplayCc);
            ps1.Add(AppointmentSchema.Organizer);

            return ps1;
        }

        /******************************************************************************
         * 
         * Function: getItem
         * 
         * Description: Get the MIME contents and properties of an item and add it to
         * the item list cache, numbering it with itIndex.
         * 
         ******************************************************************************/
        int getItem(Microsoft.Exchange.WebServices.Data.Item item, ref int itIndex)
        {
            int iRetCode = 0;
            try
            {
                //http://msdn.microsoft.com/en-us/library/dd633650(v=exchg.80).aspx
               //http://msdn.microsoft.com/en-us/library/exchange/aa494317(v=exchg.140).aspx
               //http://msdn.microsoft.com/en-us/library/microsoft.exchange.webservices.data.servicelocalexception_members(v=exchg.80).aspx
               
               DateTime dtRec = item.DateTimeReceived;
                MimeContent mimeContent = item.MimeContent;

                String strSender = "";
                String strSubj = item.Subject;

                String strTo = "";
                String strCc = "";

                if (item.GetType().Name == "EmailMessage")
                {
                    EmailMessage email = (EmailMessage)item;
                    fillAddressCollection(email.ToRecipients, ref strTo);
                    fillAddressCollection(email.CcRecipients, ref strCc);
                    // Internal messages have no sender
                    if (email.Sender != null)
                    {
                        strSender = email.Sender.Address;
                    }
                }
                else if (item.GetType().Name == "MeetingRequest")
                {
                    MeetingRequest mr = (MeetingRequest)item;
                    fillAddressCollection(mr.ToRecipients, ref strTo);
                    fillAddressCollection(mr.CcRecipients, ref strCc);
                    // Internal messages have no sender
                    if (mr.Sender != null)
                    {
                        strSender = mr.Sender.Address;
                    }
                }
                else if (item.GetType().Name == "MeetingResponse")
                {
                    MeetingResponse mr = (MeetingResponse)item;
                    fillAddressCollection(mr.ToRecipients, ref strTo);
                    fillAddressCollection(mr.CcRecipients, ref strCc);
                    // Internal messages have no sender
                    if (mr.Sender != null)
                    {
                        strSender = mr.Sender.Address;
                    }
                }
                else if (item.GetType().Name == "MeetingCancellation")
                {
                    MeetingCancellation mc = (MeetingCancellation)item;
                    fillAddressCollection(mc.ToRecipients, ref strTo);
                    fillAddressCollection(mc.CcRecipients, ref strCc);
                    // Internal messages have no sender
                    if (mc.Sender != null)
                    {
                        strSender = mc.Sender.Address;
                    }
                }
                else if (item.GetType().Name == "Appointment")
                {
                    Appointment appt = (Appointment)item;
                    //Given a choice we do not want to use the above in our day to day life
                    strTo = item.DisplayTo;
                    strCc = item.DisplayCc;
                    strSender = appt.Organizer.Address;
                }
                else if (item.GetType().Name == "PostItem")
                {
                    PostItem post = (PostItem)item;
                    strTo = item.DisplayTo;
                    strCc = item.DisplayCc;
                    strSender = post.Sender.Address;
                }
                else
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage("unknown Item type: " + item.GetType().Name + "; subj" + item.Subject);
                    throw new Exception("Unknow item type");
                }
                McItem mcItem = new McItem();
                fillProperties(mimeContent, strTo, strCc, dtRec, strSender, strSubj, ref mcItem);
                mcItem.itIndex = itIndex++;
                mcItem.strItemId = item.Id.ToString();

                m_itemList.Add(item);
                m_mcItems.Add(mcItem);
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("loadItem exception: " + e.Message);
                iRetCode = McEFAIL;
            }
            RenmeTix.ZenleRenDebugClass.LogMessage("getItem returned");
            return iRetCode;
        }

        String getEmailAddress(EmailAddress ea)
        {
            String address = ea.Name;
            if (ea.Address != null)
            {
                address += " <" + ea.Address + ">";
            }
            return address;
        }

        /******************************************************************************
         * 
         * Function: fillAddressCollection
         * 
         * Description: Populate email address
         * 
         ******************************************************************************/
        void fillAddressCollection(EmailAddressCollection eac, ref String strEmailAddress)
        {
            try
            {
                //Comma seperated Email addresses
                //The last richText will have all recpeints of the mail item 
                //since it is merge of senders (normal BCC and CC carbon copy)
                EmailAddress ea;
                if (eac.Count > 0)
                {
                    ea = eac[0];
                    strEmailAddress = getEmailAddress(ea);
                }
                for (int i = 1; i < eac.Count; i++)
                {
                    ea = eac[i];
                    strEmailAddress += ",";
                    strEmailAddress += getEmailAddress(ea);
                }
            }
            catch (Exception e)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("fillAddressCollection exception: " + e.Message);
            }
            RenmeTix.ZenleRenDebugClass.LogMessage("Recipients: " + strEmailAddress);
        }

        /******************************************************************************
         * 
         * Function: fillProperties
         * 
         * Description: Returns the open item with with needed Html and properties
         * 
         ******************************************************************************/
        void fillProperties(MimeContent mimeContent, String strTo, String strCc, DateTime dtRec,
            String strSender, String strSubj, ref McItem mcItem)
        {
            int i = 0;
            mcItem.strMail = mimeContent.ToString();
            RenmeTix.ZenleRenDebugClass.LogMessage("mimecontent charset:" + mimeContent.CharacterSet);
            mcItem.strAProps = new String[5];
            mcItem.strAProps[i++] = strSubj;
            mcItem.strAProps[i++] = strSender;
            mcItem.strAProps[i++] = strTo;
            mcItem.strAProps[i++] = strCc;
            mcItem.dtRec = dtRec;

            RenmeTix.ZenleRenDebugClass.LogMessage("date received time: " + mcItem.dtRec.ToString() + " subject: " + strSubj);

        }

        /******************************************************************************
         * 
         * Function: resetItemList
         * 
         * Description: Reset the list of messages.
         * 
         ******************************************************************************/
        void resetItemList()
        {
            //item list is also resetted
            this.m_mcItemsIndex = 0;
            m_mcItems.Clear();
            m_itemList.Clear();
        }

    }
}
