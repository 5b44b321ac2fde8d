// Stand-in for the EWS Managed API's folders, views, results and property sets
// (Microsoft.Exchange.WebServices.Data), members called by the project only. A folder of the
// store is a folder on disk.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Root, MsgFolderRoot, PublicFoldersRoot }

    public enum BasePropertySet { IdOnly }

    public class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }

        internal string Address { get; private set; }
    }

    /// <summary>A mailbox's root and its message folder root are both the mailbox's folder.</summary>
    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            Path = System.IO.Path.Combine(ExchangeService.StorePath,
                folderName == WellKnownFolderName.PublicFoldersRoot ? "PublicFolders" : mailbox.Address);
        }

        public FolderId(WellKnownFolderName folderName) : this(folderName, null) { }

        internal FolderId(string path) { Path = path; }

        internal string Path { get; private set; }

        public override string ToString() { return Path; }
    }

    public class Folder
    {
        internal Folder(FolderId id) { Id = id; }

        public FolderId Id { get; private set; }

        public string DisplayName { get { return Path.GetFileName(Id.Path); } }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            service.Trace(TraceFlags.EwsRequest, "GetFolder", new XAttribute("FolderId", id));
            // A missing folder throws DirectoryNotFoundException in this stub, whereas the EWS
            // Managed API reports a failed GetFolder with a ServiceResponseException.
            if (!Directory.Exists(id.Path))
                throw new DirectoryNotFoundException("The specified folder could not be found in the store.");
            service.Trace(TraceFlags.EwsResponse, "GetFolderResponse", new XElement("Folder", new XAttribute("FolderId", id), Path.GetFileName(id.Path)));
            return new Folder(id);
        }
    }

    public class FolderView
    {
        public FolderView(int pageSize) { PageSize = pageSize; }

        internal int PageSize { get; private set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize) { PageSize = pageSize; }

        internal int PageSize { get; private set; }

        public int Offset { get; set; }

        public PropertySet PropertySet { get; set; }
    }

    public class FindFoldersResults : ReadOnlyCollection<Folder>
    {
        internal FindFoldersResults(IList<Folder> folders) : base(folders) { }

        public Collection<Folder> Folders { get { return new Collection<Folder>(Items); } }
    }

    public class FindItemsResults<TItem>
    {
        internal FindItemsResults(IList<TItem> items, bool moreAvailable)
        {
            Items = new Collection<TItem>(items);
            MoreAvailable = moreAvailable;
        }

        public Collection<TItem> Items { get; private set; }

        public bool MoreAvailable { get; private set; }
    }

    public class PropertyDefinition
    {
        internal PropertyDefinition(string name) { Name = name; }

        internal string Name { get; private set; }
    }

    public class PropertySet : List<PropertyDefinition>
    {
        public PropertySet() { }

        /// <summary>
        /// This stub stores the base set as an entry named after it, so IdOnly adds a property
        /// called "IdOnly". In the EWS Managed API the base set is not one of the set's properties.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet) { Add(new PropertyDefinition(basePropertySet.ToString())); }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition DisplayTo = new PropertyDefinition("DisplayTo");
        public static readonly PropertyDefinition DisplayCc = new PropertyDefinition("DisplayCc");
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients");
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients");
        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender");
    }

    public static class PostItemSchema
    {
        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender");
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition Organizer = new PropertyDefinition("Organizer");
    }
}
