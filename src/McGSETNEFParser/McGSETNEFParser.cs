/*
 * Parses the MIME of the mail stored at the given path
 * and fills the parameters with content-body of the mail, content-type of the mail, To and CC fields of the mail.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport;
using RenmeTix;

namespace McGSETNEFParser
{
    // COM visibility version
    [Guid("4FE36B95-2D9D-4fc1-948C-7994DD09103B")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SuppressUnmanagedCodeSecurity]
    public interface IMcGSEMailParser
    {
        /// <summary>
        /// Returns true when the mail at strPath was parsed, with the body length in characters,
        /// the body format name and the semicolon-joined To and CC SMTP addresses in the out
        /// parameters.
        /// </summary>
        bool ParseMail(string strPath, out int nBodyLength, out string strBodyType, out string strTo, out string strCC);
    }

    /// <summary>
    /// Implements the COM interface. It opens the file, hands the stream to parseMime and turns any
    /// SystemException into a false result. Along the way, the decoded body and the attachments are
    /// written as files in the folder that holds the mail.
    /// </summary>
    public class McCGSETNEFParser : IMcGSEMailParser
    {
        public bool ParseMail(string strPath, out int nBodyLength, out string strBodyType, out string strTo, out string strCC)
        {
            // All out values start empty or zero, so a COM caller always gets defined values even
            // when parsing fails early.
            bool bRet = true;
            string strBody = "";
            strBodyType = "";
            strTo = "";
            strCC = "";
            nBodyLength = 0;
            FileStream fsIn = null;
            try
            {
                ZenleRenDebugClass.LogMessage("File path to process is : " + strPath);
                // Opened with FileMode.Open only, so a missing file throws and the method returns
                // false. The stream is closed in the finally block on every path.
                fsIn = new FileStream(strPath, FileMode.Open);
                
                
                //find length
                fsIn.Seek( 0, SeekOrigin.Begin );
                // The stream was just moved to 0, so this start position is 0 and lLen below is
                // the whole file size.
                long lStartPosition = fsIn.Position;

                fsIn.Seek( 0, SeekOrigin.End );
                long lEndPosition = fsIn.Position;

                // For a 2048-byte file this gives 2048 - 0 = 2048; the value is only logged.
                long lLen = lEndPosition - lStartPosition;
                ZenleRenDebugClass.LogMessage("File length is : " + lLen.ToString());


                //parse mime
                fsIn.Seek( 0, SeekOrigin.Begin );
                // The folder is everything before the last backslash: C:\mail\in\msg.eml gives
                // C:\mail\in. A path with no backslash gives index -1, so Substring throws
                // ArgumentOutOfRangeException and ParseMail returns false.
                int index = strPath.LastIndexOf('\\');
                string strTempPath = strPath.Substring( 0, index );
                // The stream is parsed from the start because the length check left it at the end.
                // parseMime writes strTo, strCC and strBodyType through ref, so on a later failure
                // they keep what it had already set, while nBodyLength stays 0.
                parseMime(fsIn, strTempPath, ref strBody, ref strBodyType, ref strTo, ref strCC);

                // Closing again in the finally block is harmless for a FileStream.
                fsIn.Close();

                // Counts UTF-16 characters of the decoded body, not bytes in the file.
                nBodyLength = strBody.Length;
            }
            catch (System.SystemException swx)
            {
                // Only SystemException-derived errors become a false result. Any other exception
                // leaves ParseMail and reaches the caller.
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Critical, "Error in ParseMail : " + swx.ToString ());
                bRet = false;
            }
            finally
            {
                if (fsIn != null)
                {
                    fsIn.Close();
                }
            }
            return bRet;
        }

        /// <summary>
        /// Errors here are logged and thrown on, so ParseMail returns false.
        /// </summary>
        internal void parseMime(Stream inputStream, string strTempPath, ref string strBodyData, ref string strBodyType, ref string strTo, ref string strCC)
        {
            // Loads MIME from the stream's current position, collects the recipients, writes the
            // decoded body to body.txt and each attachment into strTempPath, and fills the ref
            // parameters along the way. Everything caught here is logged and rethrown.
            try
            {
                ZenleRenDebugClass.LogMessage("loading mime");
                MimeDocument mimeDocument = new MimeDocument();
                mimeDocument.Load(inputStream, CachingMode.Copy);

                ZenleRenDebugClass.LogMessage("loaded mime, now create emailmessage");
                EmailMessage message = EmailMessage.Create(mimeDocument);

                EmailRecipientCollection toRecipients = message.To;
                StringBuilder sbTo = new StringBuilder();
                StringBuilder sbCc = new StringBuilder();
                StringBuilder sbBcc = new StringBuilder();

                int nLoop;

                //-------------------------------------- To ----------------------------
                nLoop = 0;
                // Addresses are joined with ';' and no trailing separator: a@x and b@y give
                // "a@x;b@y". nLoop marks the first address, and no recipients leave an empty
                // string.
                foreach (EmailRecipient recipient in message.To)
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "To   SMTP Address   :   " + recipient.SmtpAddress.ToString());
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "To   Native Address :   " + recipient.NativeAddress.ToString());

                    if (nLoop == 0)
                    {
                        sbTo.Append(recipient.SmtpAddress.ToString());
                    }
                    else
                    {
                        sbTo.Append(";").Append(recipient.SmtpAddress.ToString());
                    }
                    ++nLoop;
                }
                
                //--------------------------------------  CC  ----------------------------
                nLoop = 0;
                // Same joining as for To; nLoop is reset so the first CC address gets no leading
                // ';'.
                foreach (EmailRecipient recipient in message.Cc)
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "CC   SMTP Address   :   " + recipient.SmtpAddress.ToString());
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "CC   Native Address :   " + recipient.NativeAddress.ToString());
                    if (nLoop == 0)
                    {
                        sbCc.Append(recipient.SmtpAddress.ToString());
                    }
                    else
                    {
                        sbCc.Append(";").Append(recipient.SmtpAddress.ToString());
                    }
                    ++nLoop;
                }

                //--------------------------------------  Bcc  ----------------------------
                foreach (EmailRecipient recipient in message.Bcc)
                {
                    // BCC addresses are appended without any separator and are only logged; sbBcc
                    // is never passed back to the caller.
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "BCC   SMTP Address   :   " + recipient.SmtpAddress.ToString());
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "BCC   Native Address :   " + recipient.NativeAddress.ToString());

                    sbBcc.Append(recipient.SmtpAddress.ToString());
                }

                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "To  : " + sbTo.ToString());
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "CC  : " + sbCc.ToString());
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "BCC : " + sbBcc.ToString());

                // These write straight through to ParseMail's out parameters, so they hold even if
                // a later step throws.
                strTo = sbTo.ToString();
                strCC = sbCc.ToString();

                StringBuilder outputString = new StringBuilder();
                // Builds the To list a second time, by index from the collection kept earlier,
                // only for the "To:" log line further down.
                for (int i = 0; i < toRecipients.Count; i++)
                {
                    if (i > 0)
                        outputString.Append(";");
                    outputString.Append(toRecipients[i].SmtpAddress);
                }

                Body messageBody = message.Body;
                // The body type handed back is the name of the BodyFormat value as text.
                strBodyType = message.Body.BodyFormat.ToString();
                
                ZenleRenDebugClass.LogMessage("Body format is : " + message.Body.BodyFormat.ToString());

                EmailRecipient emailRecipient = message.From;
                ZenleRenDebugClass.LogMessage("From: " + emailRecipient.SmtpAddress.ToString());
               
                ZenleRenDebugClass.LogMessage("To: " + outputString.ToString());
                ZenleRenDebugClass.LogMessage("subject : " + message.Subject.ToString());

                Stream stream = messageBody.GetContentReadStream();
                // StreamReader decodes the body bytes as UTF-8 unless a byte order mark says
                // otherwise; the charset logged below is not passed to it.
                StreamReader reader = new StreamReader(stream);

                strBodyData = reader.ReadToEnd();
                reader.Close();
                ZenleRenDebugClass.LogMessage("Body Length is   : " + strBodyData.Length.ToString());
                ZenleRenDebugClass.LogMessage("Body Charset is  : " + message.Body.CharsetName);
                ZenleRenDebugClass.LogMessage("Original Body is : " + strBodyData);

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] encodedBytes = encoding.GetBytes(strBodyData);

                // Encoding to UTF-8 and back returns the same text for well-formed strings;
                // unpaired surrogates come back as U+FFFD, since UTF8Encoding replaces invalid
                // characters by default.
                string strAfterConversion = encoding.GetString(encodedBytes);
                
                ZenleRenDebugClass.LogMessage("String length after conversion to UTF-8 : " + strAfterConversion.Length.ToString());
                ZenleRenDebugClass.LogMessage("String after conversion to UTF-8 : " + strAfterConversion);

                strBodyData = strAfterConversion;
                ZenleRenDebugClass.LogMessage("String returned after conversion to UTF-8 : " + strBodyData);

                // Replaces any existing body.txt on every call; WriteAllText writes UTF-8 without
                // a byte order mark.
                File.WriteAllText(strTempPath + "\\body.txt", strBodyData);

                AttachmentCollection attachmentCollection = message.Attachments;
                int nAttachments = attachmentCollection.Count;

                ZenleRenDebugClass.LogMessage("No. of attachments : " + nAttachments.ToString());

                Attachment attachment = null;
                // Attachments are handled in collection order, each one fully read before its
                // target path is checked.
                for (int nLoopIndex = 0; nLoopIndex < nAttachments; nLoopIndex++)
                {
                    ZenleRenDebugClass.LogMessage("Processing attachment no           : " + nLoopIndex.ToString());
                    attachment = attachmentCollection[nLoopIndex];
                    ZenleRenDebugClass.LogMessage("Attachment File Name               : " + attachment.FileName.ToString());
                    ZenleRenDebugClass.LogMessage("Attachment Type                    : " + attachment.AttachmentType.ToString());
                    ZenleRenDebugClass.LogMessage("Attachment Content Type            : " + attachment.ContentType.ToString());
                    ZenleRenDebugClass.LogMessage("This is OLE Attachment YES/NO      : " + attachment.IsOleAttachment.ToString());
                    Stream attachmentStream = attachment.GetContentReadStream();
                    // The reader is never read from; closing it at the end of the loop body also
                    // closes attachmentStream.
                    StreamReader attachmentReader = new StreamReader(attachmentStream);

                    ZenleRenDebugClass.LogMessage("Writing Contents of the file       : " + attachment.FileName.ToString());
                    
                    // The buffer size comes from the stream's Length, so the content stream must
                    // support seeking. A single Read may return fewer bytes than requested, so it
                    // reads until the buffer is full or the stream ends.
                    byte[] fileContents = new byte[attachmentStream.Length];

                    int nRead = 0, nCount;
                    while (nRead < fileContents.Length && (nCount = attachmentStream.Read(fileContents, nRead, fileContents.Length - nRead)) > 0)
                    {
                        nRead += nCount;
                    }
                    attachmentReader.Close();

                    // Path.GetFileName keeps only the last path part, so ..\x.exe or dir\x.exe
                    // become x.exe; IsInsideFolder then rejects any name that still fails to land
                    // directly in the folder.
                    string strAttachmentPath = strTempPath + "\\" + Path.GetFileName(attachment.FileName.ToString());
                    if (!IsInsideFolder(strTempPath, strAttachmentPath))
                    {
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.Warning, "Attachment file name not usable, skipped : " + attachment.FileName.ToString());
                        continue;
                    }

                    // Overwrites an existing file of the same name, so two attachments named alike
                    // leave only the last one, and one named body.txt replaces the body file.
                    File.WriteAllBytes(strAttachmentPath, fileContents);

                    ZenleRenDebugClass.LogMessage("contents written\r\n");
                }//for

            }
            catch (System.SystemException swx)
            {
                ZenleRenDebugClass.LogMessage("error in parsemime : " + swx.ToString());
                throw;
            }
        }

        /// <summary>
        /// Resolves both paths and accepts only a file directly inside the folder. With folder
        /// C:\in, C:\in\a.txt passes, C:\in\ fails on length, C:\in\sub\a.txt fails on the extra
        /// '\', and C:\inbox\a.txt fails because the prefix includes the trailing slash. Case is
        /// ignored.
        /// </summary>
        private static bool IsInsideFolder(string strFolder, string strFilePath)
        {
            string strFullFolder = Path.GetFullPath(strFolder + "\\");
            string strFullFile = Path.GetFullPath(strFilePath);
            return strFullFile.Length > strFullFolder.Length &&
                   strFullFile.StartsWith(strFullFolder, StringComparison.OrdinalIgnoreCase) &&
                   strFullFile.IndexOf('\\', strFullFolder.Length) < 0;
        }

    }//class mcCGSETNEFParser
}//namespace McGSETNEFParser
