// Stand-in for Exchange's e-mail API (Microsoft.Exchange.Data.Transport.Email), members called
// by the project only; the message is read through MimeKit.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat { None, Text, Rtf, Html }

    public enum AttachmentType { Regular, EmbeddedMessage }

    public class EmailMessage
    {
        private EmailMessage(MimeDocument document) { MimeDocument = document; }

        public static EmailMessage Create(MimeDocument mimeDocument) { return new EmailMessage(mimeDocument); }

        public MimeDocument MimeDocument { get; private set; }

        public MimePart RootPart { get { return MimeDocument.RootPart; } }

        private MimeKit.MimeMessage Message { get { return MimeDocument.Message; } }

        public EmailRecipientCollection To { get { return Recipients(Message.To); } }

        public EmailRecipientCollection Cc { get { return Recipients(Message.Cc); } }

        public EmailRecipientCollection Bcc { get { return Recipients(Message.Bcc); } }

        public EmailRecipient From
        {
            get { return Recipients(Message.From).FirstOrDefault(); }
        }

        public string Subject { get { return Message.Subject ?? ""; } }

        /// <summary>The first text part that is not an attachment.</summary>
        public Body Body
        {
            get { return new Body(Message.BodyParts.OfType<MimeKit.TextPart>().FirstOrDefault(part => !part.IsAttachment)); }
        }

        public AttachmentCollection Attachments
        {
            get { return new AttachmentCollection(Message.Attachments.Select(entity => new Attachment(entity)).ToList()); }
        }

        private static EmailRecipientCollection Recipients(MimeKit.InternetAddressList addresses)
        {
            return new EmailRecipientCollection(addresses.Mailboxes.Select(mailbox => new EmailRecipient(mailbox)).ToList());
        }
    }

    public class EmailRecipientCollection : ReadOnlyCollection<EmailRecipient>
    {
        internal EmailRecipientCollection(IList<EmailRecipient> recipients) : base(recipients) { }
    }

    public class EmailRecipient
    {
        private readonly MimeKit.MailboxAddress mailbox;

        internal EmailRecipient(MimeKit.MailboxAddress mailbox) { this.mailbox = mailbox; }

        public string SmtpAddress { get { return mailbox.Address; } }

        /// <summary>The address as the message carries it, display name included.</summary>
        public string NativeAddress { get { return mailbox.ToString(); } }
    }

    public class Body
    {
        private readonly MimeKit.TextPart part;

        internal Body(MimeKit.TextPart part) { this.part = part; }

        public BodyFormat BodyFormat
        {
            get
            {
                if (part == null) return BodyFormat.None;
                if (part.IsHtml) return BodyFormat.Html;
                return part.IsRichText ? BodyFormat.Rtf : BodyFormat.Text;
            }
        }

        public string CharsetName { get { return part == null ? "" : part.ContentType.Charset ?? ""; } }

        /// <summary>The decoded text, as UTF-8.</summary>
        public Stream GetContentReadStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(part == null ? "" : part.Text));
        }
    }

    public class AttachmentCollection : ReadOnlyCollection<Attachment>
    {
        internal AttachmentCollection(IList<Attachment> attachments) : base(attachments) { }
    }

    public class Attachment
    {
        private readonly MimeKit.MimeEntity entity;

        internal Attachment(MimeKit.MimeEntity entity) { this.entity = entity; }

        public string FileName
        {
            get { return entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? ""; }
        }

        public AttachmentType AttachmentType
        {
            get { return entity is MimeKit.MessagePart ? AttachmentType.EmbeddedMessage : AttachmentType.Regular; }
        }

        public string ContentType { get { return entity.ContentType.MimeType; } }

        /// <summary>
        /// Always false in this stub, whereas Exchange's attachment reports whether it is an OLE
        /// object.
        /// </summary>
        public bool IsOleAttachment { get { return false; } }

        /// <summary>The decoded content; an attached message is given whole.</summary>
        public Stream GetContentReadStream()
        {
            MemoryStream content = new MemoryStream();
            MimeKit.MimePart part = entity as MimeKit.MimePart;
            if (part != null)
                part.Content.DecodeTo(content);
            else
                ((MimeKit.MessagePart)entity).Message.WriteTo(content);
            content.Position = 0;
            return content;
        }
    }
}
