/*
 * Runs a wall-plot job by starting ProfWellfileSync.bat in the Profile folder under EDT_APPS,
 * passing one argument that packs the job's connection settings, IDs, date, units, template and
 * output PNG path. ProcessJob first moves a template that lies outside EDT_APPS into the WallPlots
 * templates folder there, changing the job itself. It then builds the argument, starts the batch
 * file with no window, waits up to five minutes and kills the process if it is still running. Jobs
 * on the same instance run one at a time because ProcessJob locks the instance.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace EdmReportService
{
    /// <summary>
    /// Under code access security, every caller must hold the permission to control the principal
    /// object before this class can be used.
    /// </summary>
    [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, ControlPrincipal = true)]
    public class WallPlotGenerator
    {
        /// <summary>
        /// Mirrors the Win32 STARTUPINFO structure, so the fields must stay in this order and at
        /// these sizes for sequential marshaling to match the native layout.
        /// </summary>
        internal struct STARTUPINFO
        {
            internal int cb;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpReserved;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpDesktop;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpTitle;
            internal Int32 dwX;
            internal Int32 dwY;
            internal Int32 dwXSize;
            internal Int32 dwYSize;
            internal Int32 dwXCountChars;
            internal Int32 dwYCountChars;
            internal Int32 dwFillAttribute;
            internal Int32 dwFlags;
            internal Int16 wShowWindow;
            internal Int16 cbReserved2;
            internal IntPtr lpReserved2;
            internal IntPtr hStdInput;
            internal IntPtr hStdOutput;
            internal IntPtr hStdError;
        } 

        /// <summary>
        /// Mirrors the Win32 PROCESS_INFORMATION structure: the new process and thread handles and
        /// their IDs.
        /// </summary>
        internal struct PROCESS_INFORMATION
        {
            internal IntPtr hProcess;
            internal IntPtr hThread;
            internal Int32 dwProcessId;
            internal Int32 dwThreadId;
        }

        internal struct SECURITY_ATTRIBUTES
        {
            internal int nLength;
            internal int lpSecurityDescriptor;
            internal bool bInheritHandle;
        }
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TOKEN_ALL_ACCESS = 0x10000000;

        //Process CreationFlags
        const int DETACHED_PROCESS           = 0x00000008;
        const int CREATE_NO_WINDOW           = 0x08000000;
        const int CREATE_SUSPENDED           = 0x00000004;
        const int CREATE_NEW_CONSOLE         = 0x00000010;
        const int CREATE_NEW_PROCESS_GROUP   = 0x00000200;
        const int CREATE_SEPARATE_WOW_VDM    = 0x00000800;
        const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const int CREATE_DEFAULT_ERROR_MODE  = 0x04000000;
        const int NORMAL_PRIORITY_CLASS      = 0x00000020;
        const int IDLE_PRIORITY_CLASS        = 0x00000040;
        const int HIGH_PRIORITY_CLASS        = 0x00000080;
        const int REALTIME_PRIORITY_CLASS    = 0x00000100;
        const int BELOW_NORMAL_PRIORITY_CLASS= 0x00004000;
        const int ABOVE_NORMAL_PRIORITY_CLASS= 0x00008000;

        //default window states
        const int STARTF_USESHOWWINDOW       = 0x00000000;
        const int STARTF_USESIZE             = 0x00000002;
        const int STARTF_USEPOSITION         = 0x00000004;
        const int STARTF_USECOUNTCHARS       = 0x00000008;
        const int STARTF_USEFILLATTRIBUTE    = 0x00000010;
        const int STARTF_FORCEONFEEDBACK     = 0x00000040;
        const int STARTF_FORCEOFFFEEDBACK    = 0x00000080;
        const int STARTF_USESTDHANDLES       = 0x00000100;
        const int STARTF_USEHOTKEY           = 0x00000200;


        [DllImport("kernel32.dll")]
        private static extern Boolean GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        static extern Int32 WaitForSingleObject(IntPtr handle, Int32 milliseconds);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern void ExitProcess(uint uExitCode);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean CreateProcessAsUser(
            IntPtr hToken,
            String lpApplicationName,
            String lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            Boolean bInheritHandles,
            UInt32 dwCreationFlags,
            IntPtr lpEnvironment,
            String lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal extern static bool DuplicateTokenEx(IntPtr tokenHandle, Int32 dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, Int32 SECURITY_IMPERSONATION_LEVEL, Int32 TOKEN_TYPE, ref IntPtr dupeTokenHandle);

        /// <summary>
        /// Removes every double quote, so no value can end the quoted argument built in ProcessJob
        /// early; for example a"b becomes ab. Null stays null, and concatenation then adds it as
        /// empty text.
        /// </summary>
        internal static string StripQuotes(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\"", "");
        }

        public void ProcessJob(MultiWallPlotJob job)
        {           
            // Locking the instance means any other code that locks the same generator also holds
            // up its jobs, while separate generators can run jobs at the same time.
            lock (this)
            {
                // The folder names are appended with no separator, so EDT_APPS must end with a
                // backslash; C:\EDT\ gives C:\EDT\Profile. If the variable is unset, edtDir is
                // null and the IndexOf call below throws ArgumentNullException.
                string edtDir = System.Environment.GetEnvironmentVariable("EDT_APPS");
                string profileDir = edtDir + @"Profile";
                string exe = profileDir + @"\ProfWellfileSync.bat";

                // A template path that does not contain the EDT_APPS value keeps only its file
                // name and is moved into the WallPlots folder; for example D:\x\Plot.tpl becomes
                // C:\EDT\Common Files\Templates\WallPlots\Plot.tpl. The job's own template field
                // is overwritten, so the caller sees the new path afterwards.
                if (job.template.IndexOf(edtDir, 0) == -1)  {
                     string t = job.template;
                     if(t.IndexOf(@"\") > -1){
                        t = t.Substring(t.LastIndexOf(@"\") + 1);
                     }
                     job.template = edtDir + @"Common Files\Templates\WallPlots\" + t;
               }

                // Builds one argument of the form /"DSN=...,USER=...,...,PNG=file," with the
                // opening quote after the slash and the closing quote after the last comma, so the
                // batch file receives the whole key list as a single quoted token.
                String param1 = "/\"DSN="+StripQuotes(job.Dsn);
                param1 +=",USER="+StripQuotes(job.User);
                param1 +=",PWD="+StripQuotes(job.Password);
                param1 +=",POLICY="+StripQuotes(job.PolicyId);
                param1 +=",PROJECT="+StripQuotes(job.ProjectId);
                param1 +=",SITE="+StripQuotes(job.SiteId);
                param1 +=",WELL="+StripQuotes(job.WellId);
                param1 +=",WELLBORE="+StripQuotes(job.WellboreId);
                param1 +=",SCENARIO="+StripQuotes(job.ScenarioId);
                param1 +=",DATUM="+StripQuotes(job.DatumId);
                // ToShortDateString follows the current culture, so the date's format depends on
                // the machine's regional settings.
                param1 +=",DATE="+job.ActiveDate.ToShortDateString();
                param1 +=",UNITS="+StripQuotes(job.SystemId);
				param1 +=",TEMPLATE="+StripQuotes(job.template);
				param1 +=",PNG=" + StripQuotes(job.OutputImageFile) +",\"";

                ProcessStartInfo procInfo = new ProcessStartInfo(exe, param1);
                // CreateNoWindow takes effect only when UseShellExecute is false.
                procInfo.UseShellExecute = false;
                procInfo.CreateNoWindow = true;
                procInfo.WorkingDirectory = profileDir;

                Process plotProcess = Process.Start(procInfo);

                // 300 * 1000 milliseconds is five minutes. The process is killed only if it has
                // not exited by then; Dispose releases the process handle and does not stop the
                // process.
                plotProcess.WaitForExit(300 * 1000);	// times out at 5 minutes.
                if (!plotProcess.HasExited) {
				   	plotProcess.Kill();
                }
                plotProcess.Dispose();
            }
        }
    }
     
    /// <summary>
    /// A plain holder of the values that ProcessJob reads; ProcessJob may rewrite template.
    /// </summary>
    public class MultiWallPlotJob
    {
        public string Dsn;
        public string User;
        public string Password;
        public string PolicyId;
        public string ProjectId;
        public string SiteId;
        public string WellId;
        public string WellboreId;
        public string ScenarioId;
        public string DatumId;
        public DateTime ActiveDate;
        public string SystemId;
        public string OutputImageFile;
        public string template;
        public string quality;

        public MultiWallPlotJob() { }

    }
}
