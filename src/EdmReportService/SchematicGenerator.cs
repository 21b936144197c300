/*
 * Prepares the process environment for an external schematic tool and runs that tool for one job.
 * ProcessJob first calls SetEDMEnvironment, which finds an installation folder in the
 * local-machine registry, sets EDT_HOME, EDT_APPS, RMI_DIR and EDT_CLASSES_DIR, prepends missing
 * folders to PATH and moves the current directory; these changes are process-wide, not per job.
 * ProcessJob then reads EDT_APPS back and turns the job's fields into one comma-separated
 * KEY=value command line. It starts SchematicCmd.exe with no window and waits up to five minutes
 * before killing it. The public statics strCommonFiles and strClassPath hold results of the last
 * successful SetEDMEnvironment call.
 */
namespace EdmReportService
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32;
    using System.IO;
    using ZENVIVEL.LogService;
    using ZENVIVEL.ReportService;

    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, ControlPrincipal = true)]
    public class SchematicGenerator
    {

        /// <summary>
        /// Changes this process's own environment block, so later
        /// Environment.GetEnvironmentVariable reads and child processes started afterwards see the
        /// value.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern int SetEnvironmentVariable(string name, string value);

        public static string strEDTRegistryKey = @"Software\Landmark Graphics Corporation\EDT\5000.1";
        public static string strConfigLocationKey = @"Software\Landmark Graphics Corporation\EDT\5000.1\Data Services\Config File";

        public static string strTemplateName = "";
        /// <summary>
        /// Semicolon-separated jar paths; stays empty until SetEDMEnvironment finds an existing
        /// installation folder, and is rebuilt on each such call.
        /// </summary>
        public static string strClassPath = "";
        public static string strCommonFiles = "";

        [DllImport("kernel32.dll")]
        static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern void ExitProcess(uint uExitCode);

        internal struct STARTUPINFO
        {
            internal int cb;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpReserved;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpDesktop;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpTitle;
            internal int dwX;
            internal int dwY;
            internal int dwXSize;
            internal int dwYSize;
            internal int dwXCountChars;
            internal int dwYCountChars;
            internal int dwFillAttribute;
            internal int dwFlags;
            internal short wShowWindow;
            internal short cbReserved2;
            internal IntPtr lpReserved2;
            internal IntPtr hStdInput;
            internal IntPtr hStdOutput;
            internal IntPtr hStdError;
        }

        internal struct PROCESS_INFORMATION
        {
            internal IntPtr hProcess;
            internal IntPtr hThread;
            internal int dwProcessId;
            internal int dwThreadId;
        }

        internal struct SECURITY_ATTRIBUTES
        {
            internal int nLength;
            internal int lpSecurityDescriptor;
            internal bool bInheritHandle;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            String lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal extern static int DuplicateTokenEx(
            IntPtr tokenHandle,
            Int32 dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpTokenAttributes,
            Int32 SECURITY_IMPERSONATION_LEVEL,
            Int32 TOKEN_TYPE,
            ref IntPtr dupeTokenHandle);

        const Int32 SecurityImpersonation = 2;
        const Int32 TokenPrimary = 1;

        // Process Creation Flags
        const Int32 TOKEN_ALL_ACCESS = 0x10000000;
        const Int32 DETACHED_PROCESS = 0x00000008;
        const Int32 CREATE_NO_WINDOW = 0x08000000;
        const Int32 CREATE_SUSPENDED = 0x00000004;
        const Int32 CREATE_NEW_CONSOLE = 0x00000010;
        const Int32 CREATE_NEW_PROCESS_GROUP = 0x00000200;
        const Int32 CREATE_SEPARATE_WOW_VDM = 0x00000800;
        const Int32 CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const Int32 CREATE_DEFAULT_ERROR_MODE = 0x04000000;
        const Int32 NORMAL_PRIORITY_CLASS = 0x20;
        const Int32 IDLE_PRIORITY_CLASS = 0x40;
        const Int32 HIGH_PRIORITY_CLASS = 0x80;
        const Int32 REALTIME_PRIORITY_CLASS = 0x100;
        const Int32 BELOW_NORMAL_PRIORITY_CLASS = 0x4000;
        const Int32 ABOVE_NORMAL_PRIORITY_CLASS = 0x8000;

        // Window Values
        const Int32 STARTF_USESHOWWINDOW = 0x0000;
        const Int32 STARTF_USESIZE = 0x0002;
        const Int32 STARTF_USEPOSITION = 0x0004;
        const Int32 STARTF_USECOUNTCHARS = 0x0008;
        const Int32 STARTF_USEFILLATTRIBUTE = 0x0010;
        const Int32 STARTF_FORCEONFEEDBACK = 0x0040;
        const Int32 STARTF_FORCEOFFFEEDBACK = 0x0080;
        const Int32 STARTF_USESTDHANDLES = 0x0100;
        const Int32 STARTF_USEHOTKEY = 0x0200;

        const Int32 MAXIMUM_ALLOWED = 0x02000000;

        public static string[] LogsFoundToday = null;
        public static DateTime dtLogsFoundOn = DateTime.MinValue;
        public static DateTime dtConfigLastWrite = DateTime.MinValue;

        public static string strStaticOutputPath = null;

        /// <summary>
        /// Runs the tool once for the job. It returns when the tool exits, is killed at the time
        /// limit, or fails to start; start failures are logged, not thrown, so the caller gets no
        /// success flag.
        /// </summary>
        public void ProcessJob(MultiSchematicJob job)
        {
            // Runs outside the lock and its result is ignored; if the key or folder is missing,
            // EDT_APPS keeps whatever value the process already had, possibly none.
            SchematicGenerator.SetEDMEnvironment();

            // Serializes calls on this same instance only; separate SchematicGenerator objects can
            // run the tool at the same time.
            lock (this)
            {
                // EDT_APPS carries a trailing backslash, so D:\Apps\ yields D:\Apps\Common
                // Files\WellSchematic. If it is unset, null concatenates as empty and exePath
                // becomes relative.
                string edmApps = System.Environment.GetEnvironmentVariable("EDT_APPS");
                string commonFiles = edmApps + @"Common Files\WellSchematic";
                string exePath = commonFiles + "\\SchematicCmd.exe";

                // build date string for command line
                StringBuilder dateList = new StringBuilder();
                // Each item is cast to DateTime, so another type throws out of ProcessJob. The "g"
                // format is the culture's short date and time, e.g. 1/6/2002 6:00 AM under en-US.
                foreach (DateTime date in job.ActiveDates)
                {
                    dateList.Append(",DATE=");
                    dateList.Append(date.ToString("g"));
                }

                // build arguments from server list
                
                string args = "DSN=" + job.Dsn;
                // An empty password omits both USER and PWD; a null password is not equal to "",
                // so both keys are added with empty values.
                if (job.Password != "")
                {
                    args += ",USER=" + job.User + ",PWD=" + job.Password;
                }

                // Keys go in a fixed order with values inserted as they are. The bool prints as
                // True or False, SchematicFlags follows raw after a comma, and the string ends
                // with a comma.
                args += ",POLICY=" + job.PolicyId +
                    ",PROJECT=" + job.ProjectId +
                    ",SITE=" + job.SiteId +
                    ",WELL=" + job.WellId +
                    ",WELLBORE=" + job.WellboreId +
                    ",SCENARIO=" + job.ScenarioId +
                    ",DATUM=" + job.DatumId +
                    dateList.ToString() +        // ",DATE=2002-1-6 6:00:00,DATE=2002-12-31 6:00:00,DATE=2003-6-12 6:00:00" +
                    ",UNITS=" + job.SystemId +
                    ",PNG=" + job.OutputImageFile +
                        ",LABELS=FALSE" +
                    ",BHA=" + job.isBhaSchematic +
                    "," + job.SchematicFlags +
                    ",";

                Logger.Write("exePath " + exePath, Logger.LogLevel.Critical, this.GetType());
                // Because the environment dictionary is untouched, the child inherits this
                // process's variables, including those set above; it runs in the WellSchematic
                // folder.
                ProcessStartInfo psi = new ProcessStartInfo(exePath, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = commonFiles;
                // START the new process
                try
                {
                    // A missing exe makes Start throw, which the catch below logs.
                    Process process = Process.Start(psi);
                    //wait the process 5 minutes and exit if not.
                    process.WaitForExit(300000);
                    // WaitForExit waits at most 300,000 ms, five minutes; a tool still running
                    // then is killed, and the handle is disposed.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                    process.Dispose();
                }
                catch (Exception ex)
                {
                    // Swallows failures from starting, waiting or killing, so ProcessJob returns
                    // normally.
                    Logger.Write("start process err, err is " + ex.Message, Logger.LogLevel.Critical, this.GetType());
                }
            }
        }


        /// <summary>
        /// Sets the EDM environment.
        /// </summary>
        public static bool SetEDMEnvironment()
        {
            // Becomes true only when the key exists and names an existing folder; otherwise the
            // environment, PATH, current directory and statics stay unchanged.
            bool bRet = false;

            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rkEDT = rk.OpenSubKey(strEDTRegistryKey);
            if (rkEDT != null)
            {
                object oval = rkEDT.GetValue("InstallationType");

                string strInstallationFolder = "";
                // Exact "Client" selects ServerFolder; a missing or other type selects
                // InstallationFolder, and a missing value becomes "", failing the folder check.
                if (oval != null && oval.ToString() == "Client")
                {
                    strInstallationFolder = rkEDT.GetValue("ServerFolder") == null ? "" : rkEDT.GetValue("ServerFolder").ToString();
                }
                else
                {
                    strInstallationFolder = rkEDT.GetValue("InstallationFolder") == null ? "" : rkEDT.GetValue("InstallationFolder").ToString();
                }

                // Ensures a trailing backslash, e.g. D:\Apps becomes D:\Apps\, so appended names
                // like "Common Files" form valid paths.
                if (strInstallationFolder.Length > 0 && !strInstallationFolder.EndsWith(@"\"))
                    strInstallationFolder = strInstallationFolder + @"\";

                if (strInstallationFolder.Length > 0 && Directory.Exists(strInstallationFolder))
                {
                    string strCommonFilesFolder = strInstallationFolder + @"Common Files";
                    strCommonFiles = strCommonFilesFolder;
                    string strCommonFilesDSFolder = strInstallationFolder + @"Common Files\Data Services";
                    string strDexFolder = strCommonFilesFolder + @"\DEX";
                    string strJavaClientBin = strCommonFilesFolder + @"\JDK\jre\bin\client";
                    string strJavaBin = strCommonFilesFolder + @"\JDK\jre\bin";
                    // These two folders come from the CommonProgramFiles variable, not the
                    // registry, and are only added to PATH; their existence is not checked.
                    string strBin = Environment.GetEnvironmentVariable("CommonProgramFiles") + @"\Crystal Decisions\2.0\bin";
                    string strManagedBin = Environment.GetEnvironmentVariable("CommonProgramFiles") + @"\Crystal Decisions\2.0\managed";

                    
                    // Both values keep the trailing backslash that ProcessJob relies on when
                    // appending Common Files.
                    SetEnvironmentVariable("EDT_HOME", strInstallationFolder);
                    SetEnvironmentVariable("EDT_APPS", strInstallationFolder);
                    SetEnvironmentVariable("RMI_DIR", strInstallationFolder + @"\Common Files\Data Services\dataservices.policy");

                    strClassPath = @"" +
                        strCommonFilesDSFolder + @"\JDataServices.jar;" +
                        strCommonFilesDSFolder + @"\Xerces.jar;" +
                        strCommonFilesDSFolder + @"\Activation.jar;" +
                        strCommonFilesDSFolder + @"\Mail.jar;" +
                        strCommonFilesDSFolder + @"\ojdbc14.jar;" +

                        strCommonFilesFolder + @"\ext\commonext.jar;" +
                        strCommonFilesFolder + @"\CDDM.jar;" +
                        strCommonFilesDSFolder + @"\Common.jar;" +
                        strCommonFilesDSFolder + @"\jtds-1.0.jar;" +
                        strCommonFilesFolder + @"\DimsNG.jar;" +
                        strCommonFilesFolder + @"\OWLanguages.jar;" +

                        strCommonFilesFolder + @"\jbcl.jar;" +
                        strCommonFilesFolder + @"\jcfield.jar;" +
                        strCommonFilesFolder + @"\jctable.jar;" +
                        strCommonFilesDSFolder + @"\ssce.jar";

                    SetEnvironmentVariable("EDT_CLASSES_DIR", strCommonFilesDSFolder + ";" + strClassPath);

                    string strNewPath = "";
                    // The appended semicolon lets the last PATH entry match the folder+";"
                    // searches below; an unset PATH becomes just ";".
                    string strPath = Environment.GetEnvironmentVariable("path") + @";";

                    // Each check is a case-insensitive substring search for the folder plus a
                    // semicolon. With PATH C:\Windows all seven folders are missing and get
                    // collected in this order; a second call finds them all, so repeated calls do
                    // not grow PATH.
                    if (strPath.ToLower().IndexOf(strCommonFilesFolder.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strCommonFilesFolder + @";";
                    }

                    if (strPath.ToLower().IndexOf(strCommonFilesDSFolder.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strCommonFilesDSFolder + @";";
                    }

                    if (strPath.ToLower().IndexOf(strDexFolder.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strDexFolder + @";";
                    }

                    if (strPath.ToLower().IndexOf(strJavaClientBin.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strJavaClientBin + @";";
                    }

                    if (strPath.ToLower().IndexOf(strJavaBin.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strJavaBin + @";";
                    }

                    if (strPath.ToLower().IndexOf(strBin.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strBin + @";";
                    }

                    if (strPath.ToLower().IndexOf(strManagedBin.ToLower() + @";", 0, strPath.Length) == -1)
                    {
                        strNewPath += strManagedBin + @";";
                    }

                    // Missing folders go before existing entries, so they are searched first.
                    if (strNewPath.Length > 0)
                    {
                        SetEnvironmentVariable("path", strNewPath + System.Environment.GetEnvironmentVariable("path"));
                    }

                    // Affects every thread and any relative path opened afterwards in this
                    // process.
                    System.Environment.CurrentDirectory = strCommonFilesDSFolder;

                    bRet = true;
                }
                rkEDT.Close();
            }

            return bRet;
        }
    }
}
