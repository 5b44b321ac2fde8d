/*
 * Appends timestamped log lines to a text file whose folder comes from the registry "merpath"
 * value. The folder falls back to a DebugLogs folder beside the assembly, or to the temp folder
 * when the trace key is missing. The static constructor sets up the folder and path once. After
 * that, each LogMessage call checks the registry "level" value, resolves the folder again through
 * GetDebugLogPath, demands write access and passes the line to WriteToFile, which renames the file
 * once it grows past the size limit. Errors are caught and sent to the Windows event log through
 * ReportEvent. The shared static fields are guarded by m_CriticalSection.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.IO;
using System.Threading;
using Microsoft.Win32;
namespace RenmeTix

{
    class Program
    {
        static void Main(string[] args)
        {
            
        }
    }
    #region ZenleRenDebugClass

    public static class ZenleRenDebugClass
    {

        #region Private Data

        /// <summary>
        /// Folder path with no trailing separator; the file-name fields begin with a backslash, so
        /// joining the two strings gives the full path.
        /// </summary>
        static string m_strLogFileFolderAlone;
        static string m_strLogFileNameAloneWithNoExtn;
        static string m_strLogFileNameAloneWithExtn;
        static string m_strLogFileExtn;

        static string m_strLogFileFullPath;
        /// <summary>
        /// Size limit in bytes; WriteToFile renames the log once the file is longer than this.
        /// </summary>
        static int m_nLogFileMaxSize;
        static object m_CriticalSection = new object();
        /// <summary>
        /// Counts static-constructor runs; the setup block runs only while it is zero.
        /// </summary>
        static int m_nRefCount;
        /// <summary>
        /// Prefix added in front of SecurityException messages before they are reported.
        /// </summary>
        static string m_strReport = "Inadequate permissions for debuglog folder, The debuglog folder should have permissions for Network Service";
        #endregion

        #region Construction/Destruction

        static ZenleRenDebugClass()
        {
            // Naming Conventions
            lock (m_CriticalSection)
            {
                if (m_nRefCount == 0)
                {
                    try
                    {
                        m_strLogFileNameAloneWithNoExtn = "\\MelleLio";
                        m_strLogFileExtn = ".txt";
                        m_strLogFileNameAloneWithExtn = m_strLogFileNameAloneWithNoExtn + m_strLogFileExtn;
                        m_nLogFileMaxSize = 1000000; // 1 MB
                        // GetMERPath gives the temp path when the trace key is missing, "" when
                        // the key has no "merpath" value, and null if reading the registry throws;
                        // only "" triggers the fallback below.
                        m_strLogFileFolderAlone = GetMERPath();
                        if (m_strLogFileFolderAlone == "")
                        {
                            Assembly execAssm = Assembly.GetExecutingAssembly();
                            Console.WriteLine("ExecutingAssembly is " + execAssm.FullName);
                            // Example: an assembly at C:\App\x.dll gives the folder
                            // C:\App\DebugLogs.
                            string strAssemblyFolderNameAlone = Path.GetDirectoryName(execAssm.Location);
                            m_strLogFileFolderAlone = strAssemblyFolderNameAlone + "\\DebugLogs";
                        }

                        FileIOPermission fIOPerm = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        bool bExists = Directory.Exists(m_strLogFileFolderAlone);
                        // A newly created folder skips the permission demand; an existing folder
                        // must grant write access, or the SecurityException is reported.
                        if (!bExists)
                        {
                            Directory.CreateDirectory(m_strLogFileFolderAlone);
                        }
                        else
                        {
                            fIOPerm.Demand();
                        }

                        // Example: folder "C:\Logs" gives "C:\Logs\MelleLio.txt".
                        m_strLogFileFullPath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithExtn;
                    }

                    catch (System.Security.SecurityException e)
                    {
                        ReportEvent(m_strReport+e.Message);
                    }
                    catch (Exception ex)
                    {
                        ReportEvent(ex.Message.ToString());
                    }


                }
                // Incremented even when setup failed, so a failed setup is not retried.
                ++m_nRefCount;
            }
        }
        #endregion

        #region Log Messages

        public static void LogMessage(string strMsg)
        {
            // Uses the Info level.
            LogMessage(ZenleRenLogType.Info, strMsg);
        }

        public static void LogMessage(ZenleRenLogType debuglevel, string strMsg)
        {
            try
            {
                // GetDebugLogPath re-reads the registry on every call, so a changed "merpath"
                // takes effect without a restart; an empty one keeps the folder set up at start.
                if (IsDebugLoggingEnabled() && GetDebugLogPath())
                {
                    // The folder is created only in the static constructor, so if it has been
                    // deleted since, or a new "merpath" folder does not exist, the message is
                    // dropped without any report.
                    bool bExists = System.IO.Directory.Exists(m_strLogFileFolderAlone);
                    if (bExists)
                    {
                        FileIOPermission fIOPerm = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        fIOPerm.Demand();
                        WriteToFile(debuglevel, strMsg, m_strLogFileFullPath);
                    }
                }
            }
            catch (System.Security.SecurityException e)
            {
                ReportEvent(m_strReport+e.Message);
            }
            catch (Exception ex)
            {
                ReportEvent(ex.Message.ToString());
            }
        }
        /* 
         * WriteToFile
         * Parameters:
         *  1. strPayload - Message to Log
         * 
          */

        private static void WriteToFile(ZenleRenLogType debuglevel, string strPayload, string strLogFilePath)
        {

            // Serializes formatting, appending and renaming across threads, so two writers cannot
            // both rename the same full file.
            lock (m_CriticalSection)
            {

                string strDateAndTimeForFiling = GetCurrentDateAndTime();
                string strHeaderTag = "";
                strHeaderTag += strDateAndTimeForFiling;
                strHeaderTag += ", ";
                strHeaderTag += "Thread ID: ";
                // The current thread's hash code serves as the thread identifier in the header.
                strHeaderTag += Thread.CurrentThread.GetHashCode();
                strHeaderTag += ", ";
                strHeaderTag += "Level: ";
                strHeaderTag += debuglevel.ToString();
                strHeaderTag += ", ";
                // Example line: "3:7, 14:05:09.1234567, Thread ID: 12, Level: Info, hello".
                string strCompleteMessage = strHeaderTag + strPayload;
                try
                {
                    // AppendText creates the file when it does not exist; the finally block closes
                    // it even if the write fails.
                    StreamWriter sw = File.AppendText(strLogFilePath);
                    try
                    {
                        sw.WriteLine(strCompleteMessage);
                    }
                    finally
                    {
                        sw.Close();
                    }
                    // Size is checked after the write, so the line that crosses the limit stays in
                    // the file that is being renamed.
                    FileInfo fileLogFile = new FileInfo(m_strLogFileFullPath);
                    if (fileLogFile.Length > m_nLogFileMaxSize)
                    {
                        // Colons are not allowed in Windows file names, so "3:7, 14:05:09.1234567"
                        // becomes "3;7, 14;05;09.1234567", giving a name like MelleLio_3;7,
                        // 14;05;09.1234567.txt.
                        strDateAndTimeForFiling = strDateAndTimeForFiling.Replace(":", ";");
                        string strRenameFilePath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn + "_" + strDateAndTimeForFiling + m_strLogFileExtn;
                        int nNumSuffix = 0;
                        // Adds _1, _2 and so on until the name is unused, so an earlier rotated
                        // file is never overwritten.
                        while (File.Exists(strRenameFilePath))
                        {
                            ++nNumSuffix;
                            strRenameFilePath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn + "_" + strDateAndTimeForFiling + "_" + nNumSuffix.ToString() + m_strLogFileExtn;
                        }
                        // After the move, the next append starts a fresh file at the original
                        // path.
                        fileLogFile.MoveTo(strRenameFilePath);
                    }
                }
                catch (NullReferenceException nullEx)
                {
                    ReportEvent(nullEx.Message.ToString());
                }
                catch (Exception ex)
                {
                    ReportEvent(ex.Message.ToString());
                }
            }

        }

        /// <summary>
        /// Builds month:day, then a comma and the TimeSpan time of day, with no year and no zero
        /// padding; for example, March 7 at 14:05:09 gives "3:7, 14:05:09.1234567".
        /// </summary>
        private static string GetCurrentDateAndTime()
        {
            DateTime dtNow = DateTime.Now;
            int nYear = dtNow.Year;
            int nMonth = dtNow.Month;
            int nDay = dtNow.Day;
            TimeSpan timeOfDay = dtNow.TimeOfDay;
            string strDateAndTimeForLogging = "";
            strDateAndTimeForLogging = nMonth.ToString();
            strDateAndTimeForLogging = strDateAndTimeForLogging + ":" + nDay.ToString();
            strDateAndTimeForLogging += ", ";
            strDateAndTimeForLogging += timeOfDay.ToString();
            return strDateAndTimeForLogging;

        }

        #endregion

        #region Is Logging Enabled

        /// <summary>
        /// A missing trace key counts as enabled. An absent "level" value or a value of 0 disables
        /// logging, and any other number enables it. The key is read again on every call, so a
        /// change takes effect on the next message.
        /// </summary>
        public static bool IsDebugLoggingEnabled()
        {
            RegistryKey masterKey = Registry.LocalMachine;
            RegistryKey traceKey = masterKey.OpenSubKey("SOFTWARE\\Wow6432Node\\ZenleRen\\GroupShield for Exchange\\trace", RegistryKeyPermissionCheck.ReadSubTree);
            if(null == traceKey)
            {
                masterKey.Close();
                return true;
            }
            int nLevel;
            try
            {
                // The finally block closes both keys even if the cast or the read throws; that
                // exception then reaches LogMessage's catch.
                nLevel = (int)traceKey.GetValue("level", 0);
            }
            finally
            {
                traceKey.Close();
                masterKey.Close();
            }
            if (nLevel == 0)
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Get Trace path
        /// <summary>
        /// Reads the "merpath" string from the same trace key that IsDebugLoggingEnabled uses.
        /// Returns null only when an exception was caught and reported.
        /// </summary>
        private static string GetMERPath()
        {
            string traceFolder = null;
            try
            {
                RegistryKey masterKey = Registry.LocalMachine;
                RegistryKey traceKey = masterKey.OpenSubKey("SOFTWARE\\Wow6432Node\\ZenleRen\\GroupShield for Exchange\\trace", RegistryKeyPermissionCheck.ReadSubTree);
                if (null == traceKey)
                {
                    masterKey.Close();
                    return Path.GetTempPath();
                }
                traceFolder = (string)traceKey.GetValue("merpath", "");
                traceKey.Close();
                masterKey.Close();
            }
            catch(Exception ex)
            {
                ReportEvent(ex.Message.ToString());
            }
            
            return traceFolder;

        }

        #endregion
        #region Event Logging
        /// <summary>
        /// Writes an Error entry with event ID 234 under the source "Microsoft Exchange Transport".
        /// If the event log write itself fails, the message goes to the console, so reporting never
        /// throws.
        /// </summary>
        private static void ReportEvent(string strDescription)
        {
            try
            {
                const short EVENTID_TRACE_DBGLOG_FLD_WRITE_FAILED = 234;
                System.Diagnostics.EventLog.WriteEntry("Microsoft Exchange Transport", strDescription, System.Diagnostics.EventLogEntryType.Error, EVENTID_TRACE_DBGLOG_FLD_WRITE_FAILED);
            }

            catch (Exception exp)
            {
                Console.WriteLine(exp.Message.ToString());
            }

        }
        #endregion

        #region Internal functions
        /// <summary>
        /// Returns false when GetMERPath failed (null) or an exception occurred; otherwise it
        /// rebuilds m_strLogFileFullPath from the current folder and returns true.
        /// </summary>
        private static bool GetDebugLogPath()
        {

            try
            {
                lock (m_CriticalSection)
                {
                    string strMERPath = GetMERPath();
                    if(strMERPath==null)
                    {
                        return false;
                    }
                    // An empty "merpath" keeps the folder that the static constructor set up.
                    if(strMERPath.Length!=0)
                    {
                        m_strLogFileFolderAlone = strMERPath;
                    }
                    // Resets the file name, extension included, so the full path always ends in
                    // \MelleLio.txt.
                    m_strLogFileNameAloneWithExtn = "\\MelleLio.txt";
                    m_strLogFileFullPath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithExtn;

                }

            }
            catch (Exception exp)
            {
                ReportEvent(exp.Message.ToString());
                return false;
            }

            return true;

        }

        #endregion
    }

    #endregion
}
