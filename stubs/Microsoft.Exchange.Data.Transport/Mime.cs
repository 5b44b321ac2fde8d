// Stand-in for Exchange's MIME API (Microsoft.Exchange.Data.Mime), members called by the
// project only; the parsing and the headers are MimeKit's.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.Data.Mime
{
    public enum CachingMode { Copy }

    public class MimeDocument
    {
        internal MimeKit.MimeMessage Message = new MimeKit.MimeMessage();

        public void Load(Stream stream, CachingMode cachingMode)
        {
            // The caching mode is ignored here, whereas Exchange's MimeDocument uses it to choose
            // how it holds the stream's data.
            Message = MimeKit.MimeMessage.Load(stream);
        }

        public MimePart RootPart { get { return new MimePart(Message.Headers); } }
    }

    public class MimePart
    {
        internal MimePart(MimeKit.HeaderList headers) { Headers = new HeaderList(headers); }

        public HeaderList Headers { get; private set; }
    }

    public class HeaderList : IEnumerable<Header>
    {
        private readonly MimeKit.HeaderList headers;

        internal HeaderList(MimeKit.HeaderList headers) { this.headers = headers; }

        public Header FindFirst(string name)
        {
            int index = headers.IndexOf(name);
            return index < 0 ? null : new Header(headers[index]);
        }

        /// <summary>Appends the header as the last one; a header already in the list is moved there.</summary>
        public void AppendChild(Header header)
        {
            headers.Remove(header.header);
            headers.Add(header.header);
        }

        public IEnumerator<Header> GetEnumerator() { return headers.Select(header => new Header(header)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Header
    {
        internal readonly MimeKit.Header header;

        internal Header(MimeKit.Header header) { this.header = header; }

        public string Name { get { return header.Field; } }

        public static Header Create(string name) { return new Header(new MimeKit.Header(name, "")); }

        public string Value
        {
            get { return header.Value; }
            set { header.Value = value; }
        }
    }
}
