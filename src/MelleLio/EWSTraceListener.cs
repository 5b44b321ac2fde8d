/*
 * Writes each EWS trace message to a file: content that parses as XML is saved as
 * "<traceType>.xml", replacing the previous trace of that type; anything else is saved as text
 * under a numbered name.
 */
using Microsoft.Exchange.WebServices.Data;
using System.Xml;
using System.IO;

namespace MelleLio
{
    class EWSTraceListener : ITraceListener
    {
        /// <summary>
        /// Static counter shared by all listener instances, so the numbered text files get distinct
        /// names.
        /// </summary>
        static int fileNumber;
        public void Trace(string traceType, string traceMessage)
        {
            CreateXMLTextFile(traceType, traceMessage.ToString());
        }

        private void CreateXMLTextFile(string fileName, string traceContent)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(traceContent);
                doc.Save(fileName + ".xml");
            }
            catch
            {
                File.WriteAllText(fileName + (fileNumber++) + ".txt",traceContent);
            }
        }
    }
}
