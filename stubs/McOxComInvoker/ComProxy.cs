// Stand-in for the proxy that invokes the scanning engine's COM server. This machine has no COM
// and the engine can't be had: the stand-in takes the message and the filter, notes the filter,
// answers 0 (scanned) and calls the callback. It scans nothing.
using System;
using Microsoft.Exchange.Data.Transport;

namespace McOxComInvoker
{
    public class ComProxy : IDisposable
    {
        public delegate void AsyncCompletionCallback();

        /// <summary>Takes the CLSID of the engine's COM server, which this machine can't create.</summary>
        public ComProxy(Guid clsid) { }

        /// <summary>The filter of the last message handed to the engine; 0 until one is.</summary>
        public short LastFilter { get; private set; }

        public int Invoke(AsyncCompletionCallback callback, MailItem mailItem, object eventSource, short filter)
        {
            LastFilter = filter;
            callback();
            return 0;
        }

        public void Dispose() { }
    }
}
