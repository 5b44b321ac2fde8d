// Stand-in for the EWS Managed API's items (Microsoft.Exchange.WebServices.Data), members called
// by the project only. An item is a MIME file of the store, read through MimeKit; its item class
// is IPM.Post in the public folders and IPM.Note elsewhere, unless an update has set another,
// which is kept beside it in <file>.class.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum DeleteMode { HardDelete }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public class Item
    {
        private readonly ExchangeService service;
        private readonly string defaultItemClass;

        internal Item(ExchangeService service, string path, string defaultItemClass)
        {
            this.service = service;
            this.defaultItemClass = defaultItemClass;
            Id = path;
        }

        /// <summary>The item's file.</summary>
        public string Id { get; private set; }
        public string Subject { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public MimeContent MimeContent { get; private set; }
        public string ItemClass { get; set; }
        public string DisplayTo { get; private set; }
        public string DisplayCc { get; private set; }

        internal void Load()
        {
            byte[] content = File.ReadAllBytes(Id);
            MimeKit.MimeMessage message = MimeKit.MimeMessage.Load(new MemoryStream(content));
            MimeContent = new MimeContent { Content = content };
            Subject = message.Subject ?? "";
            // The received time here is the message's Date header in local time, whereas in EWS it
            // is the time the mailbox received the item.
            DateTimeReceived = message.Date.LocalDateTime;
            ItemClass = File.Exists(Id + ".class") ? File.ReadAllText(Id + ".class") : defaultItemClass;
            DisplayTo = string.Join("; ", message.To.Mailboxes.Select(mailbox => new EmailAddress(mailbox).Name));
            DisplayCc = string.Join("; ", message.Cc.Mailboxes.Select(mailbox => new EmailAddress(mailbox).Name));
            MimeKit.MailboxAddress sender = message.Sender ?? message.From.Mailboxes.FirstOrDefault();
            Load(message, sender == null ? null : new EmailAddress(sender));
        }

        internal virtual void Load(MimeKit.MimeMessage message, EmailAddress sender) { }

        public void Delete(DeleteMode deleteMode)
        {
            service.Trace(TraceFlags.EwsRequest, "DeleteItem", new XAttribute("DeleteType", deleteMode), new XAttribute("ItemId", Id));
            File.Delete(Id);
            File.Delete(Id + ".class");
            service.Trace(TraceFlags.EwsResponse, "DeleteItemResponse", new XAttribute("ItemId", Id));
        }

        /// <summary>Writes the MIME content back, and the item class where it is not the default.</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            service.Trace(TraceFlags.EwsRequest, "UpdateItem", new XAttribute("ConflictResolution", conflictResolutionMode), new XAttribute("ItemId", Id), new XAttribute("ItemClass", ItemClass));
            File.WriteAllBytes(Id, MimeContent.Content);
            if (ItemClass != defaultItemClass)
                File.WriteAllText(Id + ".class", ItemClass);
            service.Trace(TraceFlags.EwsResponse, "UpdateItemResponse", new XAttribute("ItemId", Id));
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(ExchangeService service, string path) : base(service, path, "IPM.Note") { }

        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddress Sender { get; private set; }

        internal override void Load(MimeKit.MimeMessage message, EmailAddress sender)
        {
            ToRecipients = new EmailAddressCollection(message.To.Mailboxes.Select(mailbox => new EmailAddress(mailbox)).ToList());
            CcRecipients = new EmailAddressCollection(message.Cc.Mailboxes.Select(mailbox => new EmailAddress(mailbox)).ToList());
            Sender = sender;
        }
    }

    // The store serves no meeting items or appointments; these kinds are here for their callers.
    public class MeetingRequest : EmailMessage
    {
        private MeetingRequest() : base(null, null) { }
    }

    public class MeetingResponse : EmailMessage
    {
        private MeetingResponse() : base(null, null) { }
    }

    public class MeetingCancellation : EmailMessage
    {
        private MeetingCancellation() : base(null, null) { }
    }

    public class Appointment : Item
    {
        private Appointment() : base(null, null, "IPM.Appointment") { }

        public EmailAddress Organizer { get; private set; }
    }

    public class PostItem : Item
    {
        internal PostItem(ExchangeService service, string path) : base(service, path, "IPM.Post") { }

        public EmailAddress Sender { get; private set; }

        internal override void Load(MimeKit.MimeMessage message, EmailAddress sender) { Sender = sender; }
    }

    public class MimeContent
    {
        /// <summary>
        /// Fixed in this stub, whereas the EWS Managed API gives the character set the server sent
        /// with the content.
        /// </summary>
        public string CharacterSet { get { return "UTF-8"; } }

        public byte[] Content { get; set; }

        public override string ToString() { return Encoding.UTF8.GetString(Content); }
    }

    public class EmailAddress
    {
        /// <summary>The name is the address where the mailbox has no display name.</summary>
        internal EmailAddress(MimeKit.MailboxAddress mailbox)
        {
            Name = string.IsNullOrEmpty(mailbox.Name) ? mailbox.Address : mailbox.Name;
            Address = mailbox.Address;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
    }

    public class EmailAddressCollection : ReadOnlyCollection<EmailAddress>
    {
        internal EmailAddressCollection(IList<EmailAddress> addresses) : base(addresses) { }
    }
}
