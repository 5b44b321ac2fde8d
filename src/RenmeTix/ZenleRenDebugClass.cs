/*
 * Writes timestamped trace lines to a text file while a registry value turns tracing on, rotating
 * the file once it passes a size limit and sending its own failures to the Windows event log. The
 * static constructor picks the log folder once, from the registry "merpath" value or a DebugLogs
 * folder beside the assembly. Before each write, GetDebugLogPath reads "merpath" again and may
 * move the folder. LogMessage checks the level, the path, the folder and write permission, then
 * calls WriteToFile, which appends and rotates under a shared lock.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Reflection;


namespace RenmeTix
{
    /// <summary>
    /// Only the name of the level is written into each line; no level filters messages out.
    /// </summary>
    public enum ZenleRenLogType { Info = 0, Warning, Critical, Error };

    public static class ZenleRenDebugClass
    {
        //paths for Log file
        private static string m_strLogFileFolderAlone;
        /// <summary>
        /// The file name starts with a backslash so it can be appended directly to a folder path
        /// that has no trailing slash.
        /// </summary>
        private static string m_strLogFileNameAloneWithNoExtn;
        private static string m_strLogFileNameAloneWithExtn;
        private static string m_strLogFileExtn;
        private static string m_strLogFileFullPath;

        /// <summary>
        /// Limit in bytes, checked after each append; going past it renames the current file.
        /// </summary>
        private static int m_nLogFileMaxSize;
        /// <summary>
        /// Field initializers run before the static constructor body, so this lock already exists
        /// there; GetDebugLogPath and WriteToFile share it.
        /// </summary>
        private static object m_CriticalSection = new object();
        private static int m_nRefCount = 0;
        /// <summary>
        /// Fixed text sent to the event log whenever a SecurityException is caught.
        /// </summary>
        private static string m_strReport = "Inadequate permissions for debuglog folder, The debuglog folder should have permissions for Network Service";

        /// <summary>
        /// class constructor
        /// </summary>
        static ZenleRenDebugClass()
        {
            lock (m_CriticalSection)
            {
                // The folder and file names are set only while the count is zero, then the count
                // rises.
                if (m_nRefCount == 0)
                {
                    try
                    {
                        m_strLogFileNameAloneWithNoExtn = "\\McGSEMailParser";
                        m_strLogFileExtn = ".txt";
                        m_strLogFileNameAloneWithExtn = m_strLogFileNameAloneWithNoExtn + m_strLogFileExtn;

                        m_nLogFileMaxSize = 1000000;

                        m_strLogFileFolderAlone = GetMERPath();
                        // Only an empty result switches to the fallback: an assembly in C:\App
                        // gives C:\App\DebugLogs.
                        if (m_strLogFileFolderAlone == "")
                        {
                            Assembly assembly = Assembly.GetExecutingAssembly();
                            Console.WriteLine("ExecutingAssembly is " + assembly.FullName);

                            string assemblyPath = Path.GetDirectoryName(assembly.Location);
                            m_strLogFileFolderAlone = assemblyPath + "\\DebugLogs";
                        }

                        FileIOPermission oFileIOPermission = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        
                        bool bDirectoryExists = Directory.Exists(m_strLogFileFolderAlone);
                        if (false == bDirectoryExists)
                        {
                            Directory.CreateDirectory(m_strLogFileFolderAlone);
                        }
                        else
                        {
                            // Write permission is demanded only for a folder that already existed;
                            // a failed demand ends up in the SecurityException branch.
                            oFileIOPermission.Demand();
                        }

                        // A folder of D:\logs gives D:\logs\McGSEMailParser.txt.
                        m_strLogFileFullPath = m_strLogFileFolderAlone + m_strLogFileNameAloneWithExtn;
                    }
                    catch (SecurityException)
                    {
                        // Errors are reported rather than thrown, because an exception leaving a
                        // static constructor would make the type unusable for every later call.
                        ReportEvent(m_strReport);
                    }
                    catch (Exception exception)
                    {
                        ReportEvent(exception.Message.ToString());
                    }
                }
                ++m_nRefCount;
            }
        }
        /// <summary>
        /// LogMessage
        /// The function responsible to log messages into debug log file.
        /// </summary>
        /// <param name="strMsg"></param>
        public static void LogMessage(string strMsg)
        {
            // Messages without a level are logged as Info.
            LogMessage(ZenleRenLogType.Info, strMsg);
        }

        /// <summary>
        /// LogMessage
        /// The function responsible to log messages into debug log file.
        /// </summary>
        /// <param name="debuglevel"></param>
        /// <param name="strMsg"></param>
        public static void LogMessage(ZenleRenLogType debuglevel, string strMsg)
        {
            try
            {
                // Both checks read the registry on every call, so tracing can be switched on or
                // off without a restart. Nothing is written unless "level" is non-zero; an empty
                // "merpath" keeps the folder set up by the class constructor.
                if (IsDebugLoggingEnabled() == true &&
                    GetDebugLogPath() == true)
                {
                    // A missing folder silently drops the message; only the constructor creates
                    // folders, so a "merpath" folder that does not exist gets no log.
                    bool bDirectoryExists = Directory.Exists(m_strLogFileFolderAlone);
                    if (true == bDirectoryExists)
                    {
                        FileIOPermission oFileIOPermission = new FileIOPermission(FileIOPermissionAccess.Write, m_strLogFileFolderAlone);
                        oFileIOPermission.Demand();

                        WriteToFile(debuglevel, strMsg, m_strLogFileFullPath);
                    }
                }
            }
            catch (SecurityException)
            {
                ReportEvent(m_strReport);
            }
            catch (Exception exception)
            {
                // Every failure ends here or in the branch above, so logging problems go to the
                // event log and are never thrown to callers.
                ReportEvent(exception.Message.ToString());
            }
        }

        /// <summary>
        /// WriteToFile
        /// The function responsible to write to files. 
        /// Actual writing to file is done in this function
        /// </summary>
        /// <param name="debuglevel"></param>
        /// <param name="strPayload"></param>
        private static void WriteToFile(ZenleRenLogType debuglevel, string strPayload, string strLogFilePath)
        {
            // Holding the lock keeps lines from different threads whole and stops two threads
            // rotating the file at once.
            lock (m_CriticalSection)
            {
                string strDateAndTime = GetCurrentDateAndTime();
                string strLogLine = "";
                
                strLogLine += strDateAndTime;
                strLogLine += ", ";

                strLogLine += "Thread ID: ";
                // The thread is identified by the hash code of its Thread object.
                strLogLine += Thread.CurrentThread.GetHashCode();
                strLogLine += ", ";

                strLogLine += "Level: ";
                strLogLine += debuglevel.ToString();
                strLogLine += ", ";

                // A line looks like "3:7, 14:05:09.1234567, Thread ID: 12, Level: Info, loading
                // mime".
                strLogLine = strLogLine + strPayload;
                try
                {
                    // AppendText creates the file when it does not exist, so the first write after
                    // rotation starts a fresh log.
                    StreamWriter swLogFile = File.AppendText(strLogFilePath);
                    try
                    {
                        swLogFile.WriteLine(strLogLine);
                    }
                    finally
                    {
                        swLogFile.Close();
                    }

                    FileInfo logFileInfo = new FileInfo(m_strLogFileFullPath);
                    if (logFileInfo.Length > m_nLogFileMaxSize)
                    {
                        strDateAndTime = strDateAndTime.Replace(":", ";");
                        // Colons are not allowed in Windows file names, hence the swap: the backup
                        // becomes folder\McGSEMailParser_3;7, 14;05;09.1234567.txt.
                        string strBackupFileName = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn + "_" + strDateAndTime + m_strLogFileExtn;
                        int nCount = 0;
                        while (File.Exists(strBackupFileName))
                        {
                            // A taken name gets _1, then _2 and so on appended before the
                            // extension until a free one is found.
                            nCount = nCount + 1;
                            strBackupFileName = m_strLogFileFolderAlone + m_strLogFileNameAloneWithNoExtn +
                                "_" + strDateAndTime + "_" + nCount.ToString() + m_strLogFileExtn;
                        }

                        logFileInfo.MoveTo(strBackupFileName);
                    }
                }
                catch (System.NullReferenceException exception)
                {
                    ReportEvent(exception.Message.ToString());
                }
                catch (Exception exception)
                {
                    ReportEvent(exception.Message.ToString());
                }
            }
        }
        /// <summary>
        /// GetCurrentDateAndTime
        /// The function responsible to calculate current date and time
        /// Current date and time are very useful fields for logging.
        /// So it has been created as a function.
        /// </summary>
        private static string GetCurrentDateAndTime()
        {
            // The year is read but never used. DateTime.Now is read once, so date and time
            // agree around midnight.
            DateTime dtNow = DateTime.Now;
            int nYear = dtNow.Year;
            int nMonth = dtNow.Month;
            int nDay = dtNow.Day;

            TimeSpan timeOfDay = dtNow.TimeOfDay;

            string strDateAndTime = "";
		        
            // Month:day, then the time of day, with no year: March 7 at 14:05:09.1234567 gives
            // "3:7, 14:05:09.1234567".
            strDateAndTime = nMonth.ToString();
            strDateAndTime = strDateAndTime + ":" + nDay.ToString();
            strDateAndTime += ", ";
            strDateAndTime += timeOfDay.ToString();

            return strDateAndTime;
        }

        /// <summary>
        /// IsDebugLoggingEnabled
        /// This function is responsible to verify if whether the debug logging enabled. 
        /// If so return true else return false
        /// </summary>
        private static bool IsDebugLoggingEnabled()
        {
            RegistryKey LocMach = Registry.LocalMachine;
            // A missing trace key means tracing is off; an error while opening it reaches
            // LogMessage's catch blocks.
            RegistryKey traceKey = LocMach.OpenSubKey(@"SOFTWARE\Wow6432Node\ZenleRen\GroupShield for Exchange\trace", RegistryKeyPermissionCheck.ReadSubTree);

            if (traceKey == null)
            {
                LocMach.Close();
                return false;
            }

            int nLevel;
            try
            {
                // A missing "level" value reads as 0. A non-integer value makes the cast throw,
                // the keys are still closed, and LogMessage reports the error.
                nLevel = (int)traceKey.GetValue("level", 0);
            }
            finally
            {
                traceKey.Close();
                LocMach.Close();
            }

            // A level of 0 turns tracing off; any other value, such as 3, turns it on.
            if (nLevel == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// GetMERPath
        /// </summary>
        private static string GetMERPath()
        {
            // Returns "" when the key or value is missing and the "merpath" string otherwise; an
            // exception while opening or reading leaves the result null.
            string path = null;
            try
            {
                RegistryKey LocMach = Registry.LocalMachine;
                RegistryKey traceKey = LocMach.OpenSubKey(@"SOFTWARE\Wow6432Node\ZenleRen\GroupShield for Exchange\trace", RegistryKeyPermissionCheck.ReadSubTree);

                if (traceKey == null)
                {
                    LocMach.Close();
                    return "";
                }

                path = (string)traceKey.GetValue("merpath", "");

                traceKey.Close();
                LocMach.Close();
            }
            catch (Exception exception)
            {
                ReportEvent(exception.Message.ToString());
            }

            return path;
        }

        /// <summary>
        /// This method is responsible to report any errors in event viewer
        /// </summary>
        /// <param name="strDescription"></param>
        private static void ReportEvent(string strDescription)
        {
            try
            {
                // Failures are written as Error entries under a fixed source name.
                System.Diagnostics.EventLog.WriteEntry("Microsoft Exchange Transport", strDescription,
                    System.Diagnostics.EventLogEntryType.Error, 234);
            }
            catch (System.Exception)
            {                
            }
        }

        private static bool GetDebugLogPath()
        {
            try
            {
                lock(ZenleRenDebugClass.m_CriticalSection)
                {
                    // Read under the lock, so the folder and full path change together while no
                    // write is in progress.
                    string strMERPath = GetMERPath();

                    if (strMERPath == null)
                    {
                        // Null means reading the registry failed, and LogMessage then skips the
                        // write.
                        return false;
                    }
                    // An empty "merpath" keeps the folder that the class constructor set up.
                    if (strMERPath.Length != 0)
                    {
                        ZenleRenDebugClass.m_strLogFileFolderAlone = strMERPath;
                    }

                    // The file name is set again on every call, and the full path is rebuilt from
                    // the current folder.
                    ZenleRenDebugClass.m_strLogFileNameAloneWithExtn = @"\McGSEMailParser.txt";

                    ZenleRenDebugClass.m_strLogFileFullPath = ZenleRenDebugClass.m_strLogFileFolderAlone + ZenleRenDebugClass.m_strLogFileNameAloneWithExtn;
                }
            }
            catch (System.Exception exception)
            {
                ReportEvent(exception.Message.ToString());
                return false;
            }

            return true;
        }
    }
}
