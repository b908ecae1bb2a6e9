/*
 * Writes timestamped lines to size-limited, rotating log files for one process-wide log source,
 * with a second rotating file (ELog) for the SCVMM service source, plus helpers for English-only
 * string conversion and Guid parsing. Init must run first. It picks the folder and registry key by
 * source, reads and clamps size and count, chooses or names the newest file, opens it and points
 * Console output and error at it. Until then Writeline and ELogWriteline drop every line.
 * Writeline builds a prefixed line, writes it through Console under _ps_lock and counts its
 * characters, moving to a new file once the count reaches the limit; ELogWriteline does the same
 * for the ELog stream under _ps_lock_elog and can copy the line to the main file. Lines passed
 * with an EventLogEntryType first also go to the Windows event log, and each line can be echoed to
 * OutputDebugString when the registry enables it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Configuration;
using System.Globalization;
using System.Security.Principal;
using System.Linq;
using System.Reflection;
using System.Text;

using Microsoft.Win32;

namespace Calranex.ACI.Utils.Logger
{
    /// <summary>
    /// All state is static, so every caller in the process shares one log source, one main file and
    /// one ELog file.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// 1024 * 1024 bytes; registry sizes are given in these units, and a file within this
        /// margin of its limit is treated as full.
        /// </summary>
        private const long Size_1MB = (1048576);
        /// <summary>
        /// ValidateLogParams clamps the configured size into 2 MB to 250 MB.
        /// </summary>
        private const long MinAllowedLogFileSize = (2 * Size_1MB);
        private const long MaxAllowedLogFileSize = (250 * Size_1MB);
        /// <summary>
        /// ValidateLogParams clamps the configured file count into 2 to 50.
        /// </summary>
        private const int MinAllowedLogFileCount = (2);
        private const int MaxAllowedLogFileCount = (50);
        /// <summary>
        /// In megabytes, not bytes: it is passed as the registry default string "50" and multiplied
        /// by Size_1MB after reading.
        /// </summary>
        private const long DefaultLogFileSize = (50);
        private const int DefaultLogFileCount = (10);

        /// <summary>
        /// Name of the ELog file in use, chosen by ELogRefreshLogFileInfo and cleared by
        /// CloseELogFile.
        /// </summary>
        private static string ELogFileName = null;

        /// <summary>
        /// Full registry key, root included, as Registry.GetValue expects; Init sets it to the HKCU
        /// or HKLM path.
        /// </summary>
        private static string LogRegistrySection = null;
        /// <summary>
        /// Chosen by RefreshLogFileInfo and joined with LogFilePath in OpenLogFile.
        /// </summary>
        private static string LogFileName = null;
        /// <summary>
        /// Folder for both the main files and the ELog files.
        /// </summary>
        private static string LogFilePath = null;

        /// <summary>
        /// Index into eventLogSourceInfo and LogFileNameInfo; it stays 0 until Init, which rejects
        /// 0.
        /// </summary>
        private static short LogSourceType = (short)eLogSource.LOG_SOURCE_UNKNOWN;

        // Electric Logging variable
        private static object _ps_lock_elog = new object();
        /// <summary>
        /// When true, each ELogWriteline line is also written to the main log through Console.
        /// </summary>
        public static bool bELogsAlsoWritesToLogFile = true;
        private static long ELogCurrentFileSize = 0;
        /// <summary>
        /// Characters written to the ELog file since it was opened, compared with
        /// ELogCurrentFileMaxSize to decide when to move to a new file; it starts at 0 even when an
        /// existing file is reopened.
        /// </summary>
        private static long ELogCurrentPosition = 0;
        /// <summary>
        /// Holds only until ELoginit replaces it with half the main limit, so 50 MB gives 26214400
        /// bytes.
        /// </summary>
        private static long ELogCurrentFileMaxSize = (25 * Size_1MB);
        /// <summary>
        /// Replaced in ELoginit by CurrentFileMaxCount / 5, but never below 2: 10 gives 2, 50 gives
        /// 10.
        /// </summary>
        private static int ELogCurrentFileMaxCount = (2);
        private static FileStream ELogFilestream = null;
        private static StreamWriter ELogStreamwriter = null;
        private static string ELogFilePath = null;
        /// <summary>
        /// Fixed at index 7, so ELog files use the Service_Error name prefix while event log
        /// entries keep using LogSourceType.
        /// </summary>
        private static short ELogSourceType = (short)eLogSource.LOG_SOURCE_SCVMM_SERVICE_ERROR;
        /// <summary>
        /// Guards the main stream, writer, Console writes and CurrentPosition; ELog state has its
        /// own lock, _ps_lock_elog.
        /// </summary>
        private static object _ps_lock = new object();

        /// <summary>
        /// Computed once at type initialization, from the cultures of whichever thread first
        /// touches Logger.
        /// </summary>
        public static bool bEnglishOS = checkIsSystemEnglishLanguage();
        /// <summary>
        /// 0 or 1, changed only through SetApicNonEnglishSupport; 1 makes GetEnglishString convert
        /// even on an English system.
        /// </summary>
        public static int ApicNonEnglishSupport = 0;


        // Note :If you change the order of this array, change RsrcIds array in LogHandler.cpp.
        private static string[] eventLogSourceInfo =
        {
            "Calranex Unknown",                         // 0
            "Calranex APIC Hyper-V Agent",              // 1
            "Calranex APIC SCVMM Service",              // 2
            "Calranex APIC SPF Provider",               // 3
            "Calranex APIC Admin Extn",                 // 4
            "Calranex APIC Tenant Extn",                // 5
            "Calranex ACI Test Service",                // 6
            "Calranex APIC SCVMM Service Error"         // 7
        };

        // Note: If you change the order of this array, change LogFileNameInfo array index in LogHandler.cpp.
        private static string[] LogFileNameInfo =
        {
            "Calranex_Unknown",                         // 0
            "Calranex_APIC_Hyper-V_Agent",              // 1
            "Calranex_APIC_SCVMM_Service",              // 2
            "Calranex_APIC_SPF_Provider",               // 3
            "Calranex_APIC_Admin_Extn",                 // 4
            "Calranex_APIC_Tenant_Extn",                 // 5
            "Calranex_APIC_Test_Service",                // 6
            "Calranex_APIC_Service_Error"                // 7
        };

        /// <summary>
        /// Used both in the file search pattern and in new file names.
        /// </summary>
        private static string LogFileExt = ".log";

        /// <summary>
        /// Read for the SPF provider, admin and tenant extension sources; all other sources use the
        /// HKLM key.
        /// </summary>
        private static string HKCULogRegistrySection = "HKEY_CURRENT_USER\\Software\\Calranex\\APIC\\Log";
        private static string HKLMLogRegistrySection = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Calranex\\APIC\\Log";

        /// <summary>
        /// Set from the DbgviewOut registry value; when true each line is also sent to
        /// OutputDebugString.
        /// </summary>
        private static bool bDbgPrint = false;
        /// <summary>
        /// Limit in bytes for the main file, compared with a count of characters; set by
        /// QueryRegistrySettings and clamped by ValidateLogParams.
        /// </summary>
        private static long CurrentFileMaxSize = (50*Size_1MB);
        private static int CurrentFileMaxCount = (10);
        private static long CurrentFileSize = 0;
        /// <summary>
        /// Characters written through Writeline since the file was opened; output sent to Console
        /// from elsewhere is not counted.
        /// </summary>
        private static long CurrentPosition = 0;
        /// <summary>
        /// Set by Init only when the event source exists after the create attempt; while false no
        /// event log entries are written.
        /// </summary>
        private static bool bEventLogCreated = false;
        private static FileStream Filestream = null;
        private static StreamWriter Streamwriter = null;

        /// <summary>
        /// Filled by Init from the assembly that contains Logger, and printed in the start and stop
        /// banners.
        /// </summary>
        public static System.Version AssemblyVersion = null;
        /// <summary>
        /// Last write time of that same assembly file.
        /// </summary>
        public static System.DateTime AssemblyDate = DateTime.MinValue;

        /// <summary>
        /// Values are indexes into both name arrays. Aliases share a value, so Device and
        /// ACI_APIC_PLUGIN behave exactly like LOG_SOURCE_SCVMM_SERVICE, including starting ELog.
        /// </summary>
        public enum eLogSource
        {
            /// <summary>
            /// Rejected by Init.
            /// </summary>
            LOG_SOURCE_UNKNOWN = 0,
            LOG_SOURCE_HYPERV_AGENT = 1,
            LOG_SOURCE_SCVMM_SERVICE = 2,
            LOG_SOURCE_SPF_PROVIDER = 3,
            LOG_SOURCE_WAP_ADMIN_EXTN = 4,
            LOG_SOURCE_WAP_TENANT_EXTN = 5,
            LOG_SOURCE_TEST_SERVICE = 6,
            /// <summary>
            /// Used as ELogSourceType for the ELog file prefix; passing it to Init makes it the
            /// main source with that prefix and no ELog file.
            /// </summary>
            LOG_SOURCE_SCVMM_SERVICE_ERROR = 7,

            // Names that callers of other versions use for the same sources.
            HyperV = LOG_SOURCE_HYPERV_AGENT,
            ACI_APIC_PLUGIN = LOG_SOURCE_SCVMM_SERVICE,
            Device = LOG_SOURCE_SCVMM_SERVICE,
            ACIAdmin = LOG_SOURCE_WAP_ADMIN_EXTN,
            TEp = LOG_SOURCE_WAP_TENANT_EXTN
        };

        #region native_extern_calls
        /// <summary>
        /// Passes a line to the Win32 debug output, where an attached debugger or a debug viewer
        /// can show it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);
        #endregion

        #region electric_logging_apis

        /// <summary>
        /// Sets up the ELog file beside the main log, for the SCVMM service source only. Init calls
        /// it after the main file is open, so its messages and any failure land in the main log.
        /// Size and count are derived from the already clamped main settings, then the file is
        /// chosen, opened and stamped with a start banner.
        /// </summary>
        private static void ELoginit()
        {
            try
            {
                if (LogSourceType != (short)eLogSource.LOG_SOURCE_SCVMM_SERVICE)
                {
                    return;
                }

                ELogFilePath = LogFilePath;
                ELogSourceType = (short)eLogSource.LOG_SOURCE_SCVMM_SERVICE_ERROR;
                ELogCurrentFileMaxSize = (CurrentFileMaxSize / 2);
                // Integer division: a count of 12 gives 2, and 50 gives 10.
                ELogCurrentFileMaxCount = Math.Max(MinAllowedLogFileCount, (CurrentFileMaxCount / 5));

                
                // The main log is already open here, so this line is kept there.
                Logger.Writeline("ELogCurrentFileMaxSize:{0}, ELogCurrentFileMaxCount:{1}}", ELogCurrentFileMaxSize, ELogCurrentFileMaxCount);

                // Must run before OpenELogFile, which joins ELogFilePath and ELogFileName.
                ELogRefreshLogFileInfo();

                OpenELogFile();
                // ELogWriteline drops this if the open failed; D8 pads both sizes to at least
                // eight digits, for example 26214400.
                ELogWriteline(String.Format("{0} : +++++ Starting ELogging. Vers = {1}, BuildDateTime = {2} MAX ELogFileSize: {3}, current ELogFileSize: {4} +++++ ",
                                         DateTime.Now, AssemblyVersion.ToString(), AssemblyDate.ToString(),
                                         ELogCurrentFileMaxSize.ToString("D8"),
                                         (ELogFilestream == null ? "" : (ELogFilestream.Length.ToString("D8")))));
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Chooses the ELog file to append to, or names a new one, and deletes the oldest files so
        /// the count stays within ELogCurrentFileMaxCount. The newest match by last write time is
        /// reused unless it is within 1 MB of the limit. Any failure, a missing folder path
        /// included, is caught and logged, leaving ELogFileName unchanged.
        /// </summary>
        private static void ELogRefreshLogFileInfo()
        {
            try
            {
                // True when the newest file is too full to reuse, which also forces a new name.
                bool bFound = false;
                bool bCreateNew = true;

                if (String.IsNullOrEmpty(ELogFilePath))
                {
                    // Thrown only to reach the catch below, where it is logged.
                    throw new MissingMemberException();
                }

                // Matches only names built below: the prefix, a dash and a timestamp shaped like
                // yyyy-MM-dd-HH-mm. Newest first, so index 0 is the file to reuse and the tail
                // holds the oldest.
                var files = (from f in new DirectoryInfo(ELogFilePath).GetFiles(LogFileNameInfo[ELogSourceType] + "-????-??-??-??-??" + LogFileExt, SearchOption.TopDirectoryOnly)
                              orderby f.LastWriteTime descending
                              select f).ToArray();

                if (files.Length > 0)
                {
                    // Example: with a 25 MB limit, a newest file over 24 MB is treated as full.
                    if (files[0].Length > (ELogCurrentFileMaxSize - Size_1MB))
                    {
                        bFound = true;
                    }

                    // Deleting from index max-1 keeps the max-1 newest files. With max 2, two
                    // files and a full newest, files[1] is deleted and a new file follows, giving
                    // 2. With three files and room in the newest, files[1] and files[2] go and the
                    // newest is reused, leaving 1.
                    if (files.Length > ELogCurrentFileMaxCount || (files.Length >= ELogCurrentFileMaxCount && bFound == true))
                    {
                        for (int s = ELogCurrentFileMaxCount - 1; s < files.Length; s++)
                        {
                            File.Delete(files[s].DirectoryName + Path.DirectorySeparatorChar + files[s].Name);
                        }
                    }

                    if (!bFound)
                    {
                        ELogFileName = files[0].Name;
                        bCreateNew = false;
                        ELogCurrentFileSize = files[0].Length;
                    }
                }

                if (bCreateNew)
                {
                    // Minute resolution: if the new name equals an existing file's name, for
                    // example after a move to a new file within the same minute, the Append open
                    // adds to that same file.
                    string strtime = DateTime.Now.ToString("yyyy-MM-dd-HH-mm");
                    ELogFileName = LogFileNameInfo[ELogSourceType] + "-" + strtime + LogFileExt;
                    ELogCurrentFileSize = 0;
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Opens the chosen ELog file for appending, only when none is open. It wraps the file in
        /// an auto-flushing writer so each line reaches disk at once, and FileShare.Read lets other
        /// processes read it meanwhile. If the open fails, the error is caught and logged and
        /// ELogFilestream stays null, so ELogWriteline drops lines.
        /// </summary>
        private static void OpenELogFile()
        {
            try
            {
                lock (_ps_lock_elog)
                {
                    if (ELogFilestream == null)
                    {
                        ELogFilestream = new FileStream(ELogFilePath + Path.DirectorySeparatorChar + ELogFileName, FileMode.Append,
                                                   FileAccess.Write, FileShare.Read);

                        // The Seek adds nothing, because Append mode already starts at the end.
                        ELogCurrentPosition = 0;
                        ELogFilestream.Seek(ELogCurrentPosition, SeekOrigin.End);

                        // Null here in practice, because CloseELogFile clears the writer together
                        // with the stream.
                        if (ELogStreamwriter == null)
                        {
                            ELogStreamwriter = new StreamWriter(ELogFilestream);
                        }
                        ELogStreamwriter.AutoFlush = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Closes the ELog writer and stream under the ELog lock and resets the name and counters,
        /// so the next ELogRefreshLogFileInfo chooses afresh. Closing the writer also closes the
        /// stream it wraps, and the later Close on the stream has no further effect.
        /// </summary>
        private static void CloseELogFile()
        {
            try
            {
                lock (_ps_lock_elog)
                {
                    if (ELogFilestream != null)
                    {
                        if (ELogStreamwriter != null)
                        {
                            ELogStreamwriter.Close();
                            ELogStreamwriter = null;
                            ELogFileName = null;
                            ELogCurrentFileSize = 0;
                            ELogCurrentPosition = 0;
                        }

                        ELogFilestream.Close();
                        ELogFilestream = null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Adds the character count of a written line, without its newline, and once the total
        /// reaches the limit runs close, choose and open. UTF-8 writes at least one byte per
        /// character, so the closed file is then past the 1 MB margin and the refresh picks a new
        /// name. Callers hold _ps_lock_elog, and C# locks are reentrant, so the locks taken inside
        /// close and open do not block.
        /// </summary>
        private static void ELogUpdateFilPosition(int LogStringLength)
        {
            try
            {
                ELogCurrentPosition += LogStringLength;

                if (ELogCurrentPosition >= ELogCurrentFileMaxSize)
                {
                    CloseELogFile();
                    ELogRefreshLogFileInfo();
                    OpenELogFile();
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }
        #endregion electric_logging_apis


        /// <summary>
        /// Builds a line the same way as Writeline and writes it to the ELog file, then also to the
        /// main log when bELogsAlsoWritesToLogFile is set. An EventLogEntryType first argument also
        /// sends the message to the Windows event log. Unlike Writeline it catches every exception
        /// and records it through Writeline.
        /// </summary>
        public static void ELogWriteline(params object[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    return;
                }

                // Drops lines before ELoginit, for sources other than the SCVMM service, and after
                // CloseLogger.
                if (ELogFilestream == null || ELogStreamwriter == null)
                {
                    return;
                }

                // Frame 1 is the direct caller; its file name and line number are present only
                // when debug symbols are available.
                StackFrame callerFrame = new StackFrame(1, true);
                string strLog = string.Empty;
                EventLogEntryType eventType = EventLogEntryType.Information;
                // Typed form (type, text, values...): values from args[2] on fill {0}, {1} and so
                // on in args[1]. A missing or non-string args[1] throws, and the catch logs it.
                if (args[0] is EventLogEntryType)
                {
                    eventType = (EventLogEntryType)args[0];
                    strLog = (string)args[1];
                    // Example: (Error, "x={0} y={1}", 5, null) runs i = 1 and 2 and gives "x=5
                    // y="; a null value becomes empty, and a token with a format, such as {0:D8},
                    // is left as it stands.
                    for (int i = 1; i < args.Length - 1; i++)
                    {
                        int index = i - 1;
                        string find = "{" + index.ToString() + "}";
                        string replaceWith = string.Empty;
                        if (args[i + 1] != null)
                        {
                            replaceWith = args[i + 1].ToString();
                        }
                        strLog = strLog.Replace(find, replaceWith);
                    }

                    // Prefix: local time, process id and managed thread id joined by dashes, then
                    // the caller's method name between || marks.
                    string strLine = String.Format("{0}-{1}-{2}||{3}|| ",
                                                   DateTime.Now, Process.GetCurrentProcess().Id.ToString(),
                                                   Thread.CurrentThread.ManagedThreadId.ToString(),
                                                   callerFrame.GetMethod().Name.ToString());
                    strLine += strLog;

                    if (!String.IsNullOrEmpty(callerFrame.GetFileName()))
                    {
                        strLine += String.Format(" ||{0}||{1}", callerFrame.GetFileName(), callerFrame.GetFileLineNumber());
                    }

                    lock (_ps_lock_elog)
                    {
                        ELogStreamwriter.WriteLine(strLine);
                        ELogUpdateFilPosition(strLine.Length);
                    }

                    // OpenLogFile pointed Console.Out at the main writer, so this copy lands in
                    // the main log and is counted there.
                    if (bELogsAlsoWritesToLogFile)
                    {
                        lock (_ps_lock)
                        {
                            Console.WriteLine(strLine);
                            UpdateFilPosition(strLine.Length);
                        }
                        if (bDbgPrint)
                        {
                            OutputDebugString(strLine);
                        }
                    }
                }
                else
                {
                    // Plain form (text, values...): the prefix is built first and values are
                    // substituted over the whole line, so {0} in the caller's text is filled from
                    // args[1].
                    strLog = String.Format("{0}-{1}-{2}||{3}|| ",
                                                   DateTime.Now, Process.GetCurrentProcess().Id.ToString(),
                                                   Thread.CurrentThread.ManagedThreadId.ToString(),
                                                   callerFrame.GetMethod().Name.ToString());

                    // Concatenated, so a non-string is written through its ToString and null adds
                    // nothing.
                    strLog += args[0];

                    // Tokens are replaced in order, so a value that itself contains a later token
                    // is replaced again: ("{0} {1}", "{1}", "X") gives "X X".
                    for (int i = 1; i < args.Length; i++)
                    {
                        int index = i - 1;
                        string find = "{" + index.ToString() + "}";
                        string replaceWith = string.Empty;
                        if (args[i] != null)
                        {
                            replaceWith = args[i].ToString();
                        }
                        strLog = strLog.Replace(find, replaceWith);
                    }

                    if (!String.IsNullOrEmpty(callerFrame.GetFileName()))
                    {
                        strLog += String.Format(" ||{0}||{1}", callerFrame.GetFileName(), callerFrame.GetFileLineNumber());
                    }

                    // Writing and counting under one lock keeps the count in step with the file
                    // and lets a move to a new file swap the writer only between lines.
                    lock (_ps_lock_elog)
                    {
                        ELogStreamwriter.WriteLine(strLog);
                        ELogUpdateFilPosition(strLog.Length);
                    }

                    if (bELogsAlsoWritesToLogFile)
                    {
                        lock (_ps_lock)
                        {
                            Console.WriteLine(strLog);
                            UpdateFilPosition(strLog.Length);
                        }
                        if (bDbgPrint)
                        {
                            OutputDebugString(strLog);
                        }
                    }
                }

                //
                // Windows EventlogEntryType - Error, Warning, Information, SuccessAudit, FailureAudit, 1-5
                // Calranex success, failure, memory leaks has nothing to do with WindowsEventlogs.
                // Write EventLogEntry only when its explicitly requested, rather than doing it always, WriteLine & DerivedFunc-Level0 
                //
                if (args[0] is EventLogEntryType)
                {
                    // The event log gets only the message: in the typed form strLog holds neither
                    // the prefix nor the caller's file and line.
                    if (bEventLogCreated && !string.IsNullOrEmpty(eventLogSourceInfo[(int)LogSourceType]))
                    {
                        EventLog.WriteEntry(eventLogSourceInfo[LogSourceType], strLog, eventType);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Returns the string "1" when the system is not English or support was switched on,
        /// otherwise "0".
        /// </summary>
        public static string GetApicNonEnglishSupport()
        {
            return (!bEnglishOS || (ApicNonEnglishSupport == 1)) ? ("1") : ("0");
        }

        /// <summary>
        /// Accepts only text that parses to 0 or 1, and Int32.TryParse also allows surrounding
        /// spaces and leading zeros; any other value is logged and the current setting stays.
        /// </summary>
        public static void SetApicNonEnglishSupport(string NonEnglish)
        {
            try
            {
                int n = 0;
                if (Int32.TryParse(NonEnglish,out n))
                {
                    if ((n == 0) || (n == 1))
                    {
                        Logger.Writeline("Setting ApicNonEnglishSupport from {0} to {1} ", ApicNonEnglishSupport, n);
                        ApicNonEnglishSupport = n;
                    }
                    else
                    {
                        Logger.Writeline("OpaqueData NonEnglish invalid value found, value {0}, using default current settings : {1}", n, ApicNonEnglishSupport);
                    }
                }
                else
                {
                    Logger.Writeline("OpaqueData NonEnglish string {0} is non int invalid value, Ignoring NonEnglish updates, current NonEnglish is {1}", NonEnglish, ApicNonEnglishSupport);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline(e.Message.ToString());
            }

        }

        /// <summary>
        /// Both the formatting culture and the UI culture must have "english" in their English
        /// name, as "English (United States)" does; the invariant culture, named "Invariant
        /// Language (Invariant Country)", fails. It reads the calling thread's cultures, so results
        /// can differ between threads, and an exception counts as English.
        /// </summary>
        public static bool checkIsSystemEnglishLanguage()
        {
            try
            {
                if (CultureInfo.CurrentCulture.EnglishName.ToLower().Contains("english") &&
                    CultureInfo.CurrentUICulture.EnglishName.ToLower().Contains("english"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Writeline("LanguageTest: Exception occurred: {0}\n{1}", e.Message, e.ToString());
            }

            return true;
        }

        /// <summary>
        /// On an English system with support off and no forcing, returns the input untouched.
        /// Otherwise the ASCII encoder turns each character outside ASCII into '?', and decoding
        /// those bytes as UTF-8 gives the same text back. When a guid is given, any '?' in the
        /// result, including one already in the input, makes the guid the answer. Example: "Réseau"
        /// gives "R?seau", or the guid if one is passed; on an exception the input comes back.
        /// </summary>
        public static String GetEnglishString(String unicodeString, bool forceConvert = false, String guid = "")
        {
            try
            {
                if (bEnglishOS && !forceConvert && ApicNonEnglishSupport == 0)
                {
                    return (unicodeString);
                }

                // Null and empty strings come back as they are.
                if (string.IsNullOrEmpty(unicodeString) || unicodeString.Length == 0)
                {
                    return (unicodeString);
                }

                byte[] unicodeBytes = Encoding.Unicode.GetBytes(unicodeString);

                byte[] asciiBytes = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, unicodeBytes);
                
                string LocalEnglish = Encoding.UTF8.GetString(asciiBytes);

                if (!string.IsNullOrEmpty(guid) && LocalEnglish.Contains('?'))
                {
                    return (guid);
                }
                else
                {
                    return (LocalEnglish);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("GetEnglishString: Exception occurred: {0}\n{1}", e.Message, e.ToString());
            }


            return unicodeString;
        }

        // Parameter names that callers of other versions use: uniqueObjectId is the guid returned for a string
        // that can't be made English; a string that has to be safe in the logs is always converted.
        public static String GetEnglishString(String unicodeString, bool loggerPrintMode = false, String uniqueObjectId = "", bool isLogSafeString = false)
        {
            // Forwards isLogSafeString as forceConvert and uniqueObjectId as guid.
            return GetEnglishString(unicodeString, isLogSafeString, uniqueObjectId);
        }

        /// <summary>
        /// Guid.TryParse accepts the usual formats, such as 32 hex digits with or without hyphens,
        /// braces or parentheses; null or malformed text gives false.
        /// </summary>
        public static bool IsValidGuid(String str)
        {
            try
            {
                Guid newGuid;
                return (Guid.TryParse(str, out newGuid));
            }
            catch (Exception e)
            {
                Logger.Writeline("IsValidGuid: {0} Exception occurred: {1}\n{2}", str, e.Message, e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns the parsed Guid, or new Guid() when the text does not parse.
        /// </summary>
        public static Guid StringToValidGuid(String str)
        {
            try
            {
                Guid newGuid;
                if (Guid.TryParse(str, out newGuid))
                {
                    return (newGuid);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("stringToValidGuid: {0} Exception occurred: {1}\n{2}", str, e.Message, e.ToString());
            }
            return (new System.Guid());
        }

        /// <summary>
        /// Every field is static, so finalizing any Logger instance closes the process-wide files
        /// through CloseLogger.
        /// </summary>
        ~Logger()
        {
            CloseLogger();
        }

        /// <summary>
        /// Must run before any logging. It chooses the folder and registry key by source, loads and
        /// clamps settings, selects and opens the main file and writes a start banner, then starts
        /// ELog for the SCVMM service source and registers the event source. AssemblyInfo is only
        /// checked for null; version and date come from the assembly that contains Logger.
        /// </summary>
        public static void Init(eLogSource LogSource, Assembly AssemblyInfo)
        {
            if ((LogSource == eLogSource.LOG_SOURCE_UNKNOWN) || (AssemblyInfo == null))
            {
                throw new InvalidDataException();
            }

            LogSourceType = (short)LogSource;

            AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            AssemblyDate = (new FileInfo(Assembly.GetExecutingAssembly().Location)).LastWriteTime;

            switch (LogSource)
            {
                 case eLogSource.LOG_SOURCE_SPF_PROVIDER:
                 case eLogSource.LOG_SOURCE_WAP_ADMIN_EXTN:
                 case eLogSource.LOG_SOURCE_WAP_TENANT_EXTN:
                    // These three sources write to the current user's local application data
                    // folder and read HKCU; every other source uses a Logs folder under the
                    // application base directory and HKLM.
                    LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    LogRegistrySection = HKCULogRegistrySection;
                    break;

                default:
                    LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                    if (!Directory.Exists(LogFilePath))
                    {
                        Directory.CreateDirectory(LogFilePath);
                    }
                    LogRegistrySection = HKLMLogRegistrySection;
                    break;
            }

            // Order matters: settings are clamped before RefreshLogFileInfo uses them, and the
            // file must be open before Writeline output is kept. On a first Init the Writeline
            // calls inside these first two steps run before the file opens, so they write nothing.
            QueryRegistrySettings();
            ValidateLogParams();
            RefreshLogFileInfo();
            OpenLogFile();
            Logger.Writeline(String.Format("{0} : +++++ Starting Logging. Vers = {1}, BuildDateTime = {2} MAX FileSize: {3}, current FileSize: {4} +++++ ",
                                          DateTime.Now, AssemblyVersion.ToString(), AssemblyDate.ToString(),
                                          CurrentFileMaxSize.ToString("D8"),
                                          (Filestream == null ? "" : (Filestream.Length.ToString("D8")))));
            if (LogSourceType == (short)eLogSource.LOG_SOURCE_SCVMM_SERVICE)
            {
                ELoginit();
            }

            // Logs the value fixed at type initialization next to a fresh check made on the
            // current thread.
            Logger.Writeline(String.Format("{0} : OS System English Language: {1}, checkIsSystemEnglishLanguage returned: {2} ",
                                          DateTime.Now, bEnglishOS.ToString(),checkIsSystemEnglishLanguage().ToString()
                                          )
                            );

            //InitializeSystemEventlog
            try
            {
                // CreateEventSource registers the source under a log of the same name; both calls
                // usually need administrative rights, and a failure is only logged, leaving event
                // log output off.
                if (!EventLog.SourceExists(eventLogSourceInfo[LogSourceType]))
                {
                    EventLog.CreateEventSource(eventLogSourceInfo[LogSourceType], eventLogSourceInfo[LogSourceType]);
                }
                if (EventLog.SourceExists(eventLogSourceInfo[LogSourceType]))
                {
                    bEventLogCreated = true;
                }
                Logger.Writeline(String.Format("{0} : OS Language: CurrentCulture: {1}, CurrentUICulture: {2}",
                                                   DateTime.Now, CultureInfo.CurrentCulture.EnglishName, CultureInfo.CurrentUICulture.EnglishName));
            }
            catch (Exception e)
            {
                Logger.Writeline(e.Message.ToString());
            }

        }

        /// <summary>
        /// Reads LogFileSize in megabytes, LogFileCount and DbgviewOut from the chosen key, each
        /// with its own fallback. Registry.GetValue returns null when the key is missing and the
        /// given default when only the value is missing. A value that is not a string, such as a
        /// DWORD, fails the cast and falls back in the same way as unparsable text.
        /// </summary>
        private static void QueryRegistrySettings()
        {
            string Value;
            
            // Log filesize
            try
            {
                Value = (string)Registry.GetValue(LogRegistrySection, "LogFileSize", Convert.ToString(DefaultLogFileSize));
                if (string.IsNullOrEmpty(Value))
                {
                    CurrentFileMaxSize = 50 * Size_1MB;
                }
                else
                {
                    // Example: "100" gives 100 * 1048576 = 104857600 bytes; values outside 2 to
                    // 250 are clamped later by ValidateLogParams.
                    CurrentFileMaxSize = Convert.ToInt64(Value) * Size_1MB;
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Error Getting {0} LogFileSize: {1}", LogRegistrySection, e.Message.ToString());
                CurrentFileMaxSize = 50 * Size_1MB;
            }

            // Number of log files
            try
            {
                Value = (string)Registry.GetValue(LogRegistrySection, "LogFileCount", Convert.ToString(DefaultLogFileCount));
                if (string.IsNullOrEmpty(Value))
                {
                    CurrentFileMaxCount = DefaultLogFileCount;
                }
                else
                {
                    CurrentFileMaxCount = Convert.ToInt32(Value);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Error Getting {0} LogFileCount: {1}", LogRegistrySection, e.Message.ToString());
                CurrentFileMaxCount = DefaultLogFileCount;
            }

            // DebugOutput true or false
            try
            {
                Value = (string)Registry.GetValue(LogRegistrySection, "DbgviewOut", "False");
                if (string.IsNullOrEmpty(Value))
                {
                    bDbgPrint = false;
                }
                else
                {
                    // Convert.ToBoolean takes "True" or "False" in any case; anything else throws
                    // and turns the output off.
                    bDbgPrint = Convert.ToBoolean(Value);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Error Getting {0} DbgviewOut: {1}", LogRegistrySection, e.Message.ToString());
                bDbgPrint = false;
            }
            
            Logger.Writeline("CurrentFileMaxSize:{0}, CurrentFileMaxCount:{1}, bDbgPrint:{2}", CurrentFileMaxSize, CurrentFileMaxCount, bDbgPrint);
        }

        /// <summary>
        /// Example: 1 MB becomes 2 MB and 300 MB becomes 250 MB; a count of 0 becomes 2 and 80
        /// becomes 50.
        /// </summary>
        private static void ValidateLogParams()
        {
            // Check if filesize is within the limits, else clamp it to the nearest limit
            CurrentFileMaxSize = (CurrentFileMaxSize < MinAllowedLogFileSize) ? MinAllowedLogFileSize : CurrentFileMaxSize;
            CurrentFileMaxSize = (CurrentFileMaxSize > MaxAllowedLogFileSize) ? MaxAllowedLogFileSize : CurrentFileMaxSize;
            
            // Check if max files is within the limits, else clamp it to the nearest limit
            CurrentFileMaxCount = (CurrentFileMaxCount < MinAllowedLogFileCount) ? MinAllowedLogFileCount : CurrentFileMaxCount;
            CurrentFileMaxCount = (CurrentFileMaxCount > MaxAllowedLogFileCount) ? MaxAllowedLogFileCount : CurrentFileMaxCount;

            Logger.Writeline("CurrentFileMaxSize:{0}, CurrentFileMaxCount:{1}, bDbgPrint:{2}", CurrentFileMaxSize, CurrentFileMaxCount, bDbgPrint);
        }

        /// <summary>
        /// Opens the chosen main file for appending when none is open, wraps it in an auto-flushing
        /// writer and points Console.Out and Console.Error at it. That is how Writeline writes, and
        /// why any console output in the process ends up in this file. Unlike OpenELogFile, it
        /// catches nothing, so failures reach the caller.
        /// </summary>
        private static void OpenLogFile()
        {
            lock (_ps_lock)
            {
                if (Filestream == null)
                {
                    Filestream = new FileStream(LogFilePath + Path.DirectorySeparatorChar + LogFileName, FileMode.Append,
                                               FileAccess.Write, FileShare.Read);
                    // The counter restarts at 0 even when an existing file is reopened; the Seek
                    // adds nothing in Append mode.
                    CurrentPosition = 0;
                    Filestream.Seek(CurrentPosition, SeekOrigin.End);

                    if (Streamwriter == null)
                    {
                        Streamwriter = new StreamWriter(Filestream);
                    }
                    Streamwriter.AutoFlush = true;
                    Console.SetOut(Streamwriter);
                    Console.SetError(Streamwriter);
                }
            }
        }

        /// <summary>
        /// Closes the writer, which also closes the stream, and resets the name and counters under
        /// _ps_lock so the next RefreshLogFileInfo chooses afresh.
        /// </summary>
        private static void CloseLogFile()
        {
            lock (_ps_lock)
            {
                if (Filestream != null)
                {
                    if (Streamwriter != null)
                    {
                        Streamwriter.Close();
                        Streamwriter = null;
                        LogFileName = null;
                        CurrentFileSize = 0;
                        CurrentPosition = 0;
                    }

                    Filestream.Close();
                    Filestream = null;
                }
            }
        }

        /// <summary>
        /// Uses the same selection and pruning as ELogRefreshLogFileInfo, with the main prefix,
        /// CurrentFileMaxSize and CurrentFileMaxCount. It has no catch, so a missing path or an IO
        /// error reaches Init or the writing caller.
        /// </summary>
        private static void RefreshLogFileInfo()
        {
            bool bFound = false;
            bool bCreateNew = true;

            if (String.IsNullOrEmpty(LogFilePath))
            {
                throw new MissingMemberException();
            }

            var files = (from f in new DirectoryInfo(LogFilePath).GetFiles(LogFileNameInfo[LogSourceType] + "-????-??-??-??-??" + LogFileExt, SearchOption.TopDirectoryOnly) 
                         orderby f.LastWriteTime descending select f).ToArray();

            if (files.Length > 0)
            {
                // Example: with a 50 MB limit, a newest file over 49 MB forces a new file.
                if (files[0].Length > (CurrentFileMaxSize - Size_1MB))
                {
                    bFound = true;
                }

                // Example with max 10: ten files and a full newest delete files[9], keep 9 and add
                // a tenth; twelve files with room in the newest delete files[9] to files[11] and
                // reuse the newest.
                if (files.Length > CurrentFileMaxCount || (files.Length >= CurrentFileMaxCount && bFound == true))
                {
                    for (int s = CurrentFileMaxCount-1; s < files.Length; s++)
                    {
                        File.Delete(files[s].DirectoryName + Path.DirectorySeparatorChar + files[s].Name);
                    }
                }

                if (!bFound)
                {
                    LogFileName = files[0].Name;
                    bCreateNew = false;
                    CurrentFileSize = files[0].Length;
                }
            }

            if (bCreateNew)
            {
                // Minute resolution: a name equal to an existing file's name makes OpenLogFile
                // append to that file.
                string strtime = DateTime.Now.ToString("yyyy-MM-dd-HH-mm");
                LogFileName = LogFileNameInfo[LogSourceType] + "-" + strtime + LogFileExt;
                CurrentFileSize = 0;
            }
        }

        /// <summary>
        /// Writes a stop banner and closes the main file, then, if ELog is open, writes its stop
        /// banner and closes it. It formats AssemblyVersion, so Init must have run first.
        /// </summary>
        public static void CloseLogger()
        {
            Logger.Writeline(String.Format("{0} : +++++ Stopping Logging. Vers = {1}, BuildDateTime = {2} MAX FileSize: {3}, current FileSize: {4} +++++ ",
                                          DateTime.Now, AssemblyVersion.ToString(), AssemblyDate.ToString(),
                                          CurrentFileMaxSize.ToString("D8"),
                                          (Filestream == null ? "" : (Filestream.Length.ToString("D8")))));
            CloseLogFile();

            if (ELogFilestream != null)
            {
                ELogWriteline(String.Format("{0} : +++++ Stopping ELogging. Vers = {1}, BuildDateTime = {2} MAX ELogFileSize: {3}, current ELogFileSize: {4} +++++ ",
                                        DateTime.Now, AssemblyVersion.ToString(), AssemblyDate.ToString(),
                                        ELogCurrentFileMaxSize.ToString("D8"),
                                        (ELogFilestream == null ? "" : (ELogFilestream.Length.ToString("D8")))));
                CloseELogFile();
            }
        }

        /// <summary>
        /// Same rule for moving to a new file as ELogUpdateFilPosition, but for the main file,
        /// called under _ps_lock. It has no catch, so a failure during the move reaches Writeline's
        /// caller, and the new writer replaces Console.Out through OpenLogFile.
        /// </summary>
        private static void UpdateFilPosition(int LogStringLength)
        {
            CurrentPosition += LogStringLength;

            if (CurrentPosition >= CurrentFileMaxSize)
            {
                CloseLogFile();
                RefreshLogFileInfo();
                OpenLogFile();
            }
        }

        /// <summary>
        /// Accepts the same two argument forms as ELogWriteline and builds the same prefixed line,
        /// but writes it through Console, which OpenLogFile pointed at the main file. It catches
        /// nothing: a missing or non-string second argument in the typed form throws to the caller.
        /// </summary>
        public static void Writeline(params object[] args)
        {
            if (args.Length == 0)
            {
                return;
            }

            // Lines are dropped until Init opens the file and after CloseLogger.
            if (Filestream == null || Streamwriter == null)
            {
                return;
            }

            // When Writeline is called from inside Logger, the method recorded is that Logger
            // method, not the outside caller.
            StackFrame callerFrame = new StackFrame(1, true);
            string strLog = string.Empty;
            EventLogEntryType eventType = EventLogEntryType.Information;
            if (args[0] is EventLogEntryType)
            {
                eventType = (EventLogEntryType) args[0];
                strLog = (string) args[1];
                // Example: (Warning, "{0} of {1}", 3, 7) runs i = 1 and 2 and gives "3 of 7".
                for (int i = 1; i < args.Length-1; i++)
                {
                    int index = i - 1;
                    string find = "{" + index.ToString() + "}";
                    string replaceWith = string.Empty;
                    if (args[i + 1] != null)
                    {
                        replaceWith = args[i + 1].ToString();
                    }
                    strLog = strLog.Replace(find, replaceWith);
                }

                string strLine = String.Format("{0}-{1}-{2}||{3}|| ",
                                               DateTime.Now, Process.GetCurrentProcess().Id.ToString(),
                                               Thread.CurrentThread.ManagedThreadId.ToString(),
                                               callerFrame.GetMethod().Name.ToString());
                strLine += strLog;

                if (!String.IsNullOrEmpty(callerFrame.GetFileName()))
                {
                    strLine += String.Format(" ||{0}||{1}", callerFrame.GetFileName(), callerFrame.GetFileLineNumber());
                }

                // Writing and counting under one lock keeps the count in step with the file across
                // threads and lets a move to a new file swap the writer only between lines.
                lock (_ps_lock)
                {
                    System.Console.WriteLine(strLine);
                    UpdateFilPosition(strLine.Length);
                }
                // Sent outside the lock, so debug output from different threads may interleave in
                // a different order than the file.
                if (bDbgPrint)
                {
                    OutputDebugString(strLine);
                }
            }
            else
            {
                strLog = String.Format("{0}-{1}-{2}||{3}|| ",
                                               DateTime.Now, Process.GetCurrentProcess().Id.ToString(),
                                               Thread.CurrentThread.ManagedThreadId.ToString(),
                                               callerFrame.GetMethod().Name.ToString());

                strLog += args[0];

                // Tokens are replaced in order over the whole line, prefix included; a null value
                // becomes empty.
                for (int i = 1; i < args.Length; i++)
                {
                    int index = i - 1;
                    string find = "{" + index.ToString() + "}";
                    string replaceWith = string.Empty;
                    if (args[i] != null)
                    {
                        replaceWith = args[i].ToString();
                    }
                    strLog = strLog.Replace(find, replaceWith);
                }

                if (!String.IsNullOrEmpty(callerFrame.GetFileName()))
                {
                    strLog += String.Format(" ||{0}||{1}", callerFrame.GetFileName(), callerFrame.GetFileLineNumber());
                }

                lock (_ps_lock)
                {
                    System.Console.WriteLine(strLog);
                    UpdateFilPosition(strLog.Length);
                }

                if (bDbgPrint)
                {
                    OutputDebugString(strLog);
                }
            }

            // 
            // Windows EventlogEntryType - Error, Warning, Information, SuccessAudit, FailureAudit, 1-5
            // Calranex success, failure, memory leaks has nothing to do with WindowsEventlogs.
            // Write EventLogEntry only when its explicitly requested, rather than doing it always, WriteLine & DerivedFunc-Level0 
            //
            if (args[0] is EventLogEntryType)
            {
                // Only the typed form reaches here; strLog then holds the message without the
                // prefix or the caller's file and line.
                if (bEventLogCreated && !string.IsNullOrEmpty(eventLogSourceInfo[LogSourceType]))
                {
                    EventLog.WriteEntry(eventLogSourceInfo[LogSourceType], strLog, eventType);
                }
            }
        }
    }
}
