// Stand-in for the EWS Managed API's ExchangeService (Microsoft.Exchange.WebServices.Data),
// members called by the project only. No Exchange server can be had: it serves a mailbox store
// on disk, the folder that the EWS_STORE environment variable names. There each mailbox is a
// folder named by its SMTP address holding its mail folders, PublicFolders holds the public
// folder tree, and each item is a MIME file (*.eml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2010 }

    [Flags]
    public enum TraceFlags { None = 0, EwsRequest = 1, EwsResponse = 2 }

    public enum ConnectingIdType { PrincipalName }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class WebCredentials
    {
        public WebCredentials(string username, string password) { }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public ITraceListener TraceListener { get; set; }
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public WebCredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        internal static string StorePath { get { return Environment.GetEnvironmentVariable("EWS_STORE") ?? ""; } }

        /// <summary>Fails, as a failed autodiscover does, for an address that has no mailbox.</summary>
        public void AutodiscoverUrl(string emailAddress)
        {
            Trace(TraceFlags.EwsRequest, "GetUserSettings", new XAttribute("Mailbox", emailAddress));
            bool found = Directory.Exists(new FolderId(WellKnownFolderName.Root, new Mailbox(emailAddress)).Path);
            Trace(TraceFlags.EwsResponse, "GetUserSettingsResponse", new XAttribute("Found", found));
            if (!found)
                throw new InvalidOperationException("The Autodiscover service couldn't be located.");
        }

        /// <summary>The folder's direct subfolders.</summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            Trace(TraceFlags.EwsRequest, "FindFolder", new XAttribute("FolderId", parentFolderId));
            List<Folder> folders = Directory.GetDirectories(parentFolderId.Path).OrderBy(path => path)
                .Take(view.PageSize).Select(path => new Folder(new FolderId(path))).ToList();
            Trace(TraceFlags.EwsResponse, "FindFolderResponse", folders.Select(folder => new XElement("Folder", new XAttribute("FolderId", folder.Id))));
            return new FindFoldersResults(folders);
        }

        /// <summary>One page of the folder's items, from the view's offset; items in public folders are posts.</summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            Trace(TraceFlags.EwsRequest, "FindItem", new XAttribute("FolderId", parentFolderId), new XAttribute("Offset", view.Offset), new XAttribute("MaxEntries", view.PageSize));
            string[] files = Directory.GetFiles(parentFolderId.Path, "*.eml").OrderBy(path => path).ToArray();
            bool isPublic = parentFolderId.Path.StartsWith(new FolderId(WellKnownFolderName.PublicFoldersRoot).Path, StringComparison.Ordinal);
            List<Item> items = files.Skip(view.Offset).Take(view.PageSize)
                .Select(path => isPublic ? (Item)new PostItem(this, path) : new EmailMessage(this, path)).ToList();
            bool moreAvailable = view.Offset + items.Count < files.Length;
            Trace(TraceFlags.EwsResponse, "FindItemResponse", new XAttribute("MoreAvailable", moreAvailable), items.Select(item => new XElement("Item", new XAttribute("ItemId", item.Id))));
            return new FindItemsResults<Item>(items, moreAvailable);
        }

        /// <summary>Reads each item's properties from its MIME.</summary>
        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            Trace(TraceFlags.EwsRequest, "GetItem", items.Select(item => new XElement("Item", new XAttribute("ItemId", item.Id))),
                propertySet.Select(property => new XElement("Property", property.Name)));
            foreach (Item item in items)
                item.Load();
            Trace(TraceFlags.EwsResponse, "GetItemResponse", items.Select(item => new XElement("Item", new XAttribute("ItemId", item.Id), new XAttribute("ItemClass", item.ItemClass), item.Subject)));
        }

        internal void Trace(TraceFlags flag, string name, params object[] content)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) == flag)
                TraceListener.Trace(flag.ToString(), new XElement(name, content).ToString());
        }
    }
}
