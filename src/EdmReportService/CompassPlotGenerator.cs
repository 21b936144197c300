/*
 * Runs the Compass command-line batch file for one MultiCompassJob. ProcessJob builds the install
 * paths from the EDT_APPS environment variable, moves the job's template path into the install's
 * Compass template folder when it lies elsewhere, and assembles quoted /dsn, /uid, /pwd, /units,
 * /data and /plot arguments from the job's fields. It then starts the batch file with no window,
 * waits at most five minutes, kills it if it is still running and releases the process handle.
 * Calls on one instance run one at a time under a lock on the instance. The Win32 structures,
 * constants and kernel32/advapi32 imports declare a native process-creation interface alongside
 * this managed path.
 */
using System;
using System.Diagnostics;

using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace EdmReportService
{
    /// <summary>
    /// Under code access security, every caller up the stack must hold the ControlPrincipal
    /// permission to use this class's members, or a SecurityException is thrown.
    /// </summary>
    [SecurityPermissionAttribute(SecurityAction.Demand, ControlPrincipal = true)]
    public class CompassPlotGenerator
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            internal int nLength;
            internal int lpSecurityDescriptor;
            internal bool bInheritHandle;
        }

        /// <summary>
        /// Sequential layout keeps the Win32 field order when marshalled, and CharSet.Auto matches
        /// the CreateProcessAsUser import so the LPTStr strings get the same character width; Win32
        /// expects cb to hold the structure's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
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

        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_INFORMATION
        {
            internal IntPtr hProcess;
            internal IntPtr hThread;
            internal int dwProcessId;
            internal int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        static extern Int32 WaitForSingleObject(IntPtr handle, Int32 milliseconds);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImportAttribute("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern void ExitProcess(UInt32 uExitCode);

        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TOKEN_ALL_ACCESS = 0x10000000;

        private const int DETACHED_PROCESS = 0x00000008;
        private const int CREATE_NO_WINDOW = 0x08000000;
        private const int CREATE_SUSPENDED = 0x00000004;
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        private const int CREATE_NEW_PROCESS_GROUP = 0x00000200;
        private const int CREATE_SEPARATE_WOW_VDM = 0x00000800;
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int CREATE_DEFAULT_ERROR_MODE = 0x04000000;

        private const int NORMAL_PRIORITY_CLASS = 0x0020;
        private const int IDLE_PRIORITY_CLASS = 0x0040;
        private const int HIGH_PRIORITY_CLASS = 0x0080;
        private const int REALTIME_PRIORITY_CLASS = 0x0100;
        private const int BELOW_NORMAL_PRIORITY_CLASS = 0x4000;
        private const int ABOVE_NORMAL_PRIORITY_CLASS = 0x8000;

        private const int STARTF_USESHOWWINDOW = 0x00000000;
        private const int STARTF_USESIZE = 0x00000002;
        private const int STARTF_USEPOSITION = 0x00000004;
        private const int STARTF_USECOUNTCHARS = 0x00000008;
        private const int STARTF_USEFILLATTRIBUTE = 0x00000010;
        private const int STARTF_FORCEONFEEDBACK = 0x00000040;
        private const int STARTF_FORCEOFFFEEDBACK = 0x00000080;
        private const int STARTF_USESTDHANDLES = 0x00000100;
        private const int STARTF_USEHOTKEY = 0x00000200;


        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal extern static bool DuplicateTokenEx(
            IntPtr tokenHandle,
            Int32 dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpTokenAttributes,
            Int32 SECURITY_IMPERSONATION_LEVEL,
            Int32 TOKEN_TYPE,
            ref IntPtr dupeTokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CreateProcessAsUser(
                IntPtr hToken,
                string lpApplicationName,
                string lpCommandLine,
                IntPtr lpProcessAttributes,
                IntPtr lpThreadAttributes,
                bool bInheritHandles,
                uint dwCreationFlags,
                IntPtr lpEnvironment,
                string lpCurrentDirectory,
                ref STARTUPINFO lpStartupInfo,
                out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// The job is changed in place, so the caller sees any rewritten template path afterward;
        /// the calling thread blocks until the batch file exits or five minutes pass.
        /// </summary>
        public void ProcessJob(MultiCompassJob job)
        {
            // Two threads sharing one generator never run the batch file at the same time; the
            // lock is released even if starting the process throws.
            lock (this)
            {

          
                // Paths are joined by plain concatenation, so EDT_APPS must end with a backslash:
                // C:\Edm\ gives C:\Edm\Compass\Bin\cfw32cmd.bat. If the variable is unset,
                // EdmInstDir is null and the IndexOf call below throws ArgumentNullException.
                string EdmInstDir = Environment.GetEnvironmentVariable("EDT_APPS");
                string commandpath = EdmInstDir + "Compass\\Bin";
                string commandline = commandpath + "\\cfw32cmd.bat";

                //check the wpc file
                if (job.template.IndexOf(EdmInstDir, 0) == -1)
                {
                    // The test is a culture-sensitive substring search, not a prefix check. Only
                    // the text from the last backslash onward is kept, and a bare name such as
                    // plot.wpc becomes <EDT_APPS>Common Files\Templates\Compass\plot.wpc.
                    string wpcFilename = job.template;
                    if (wpcFilename.IndexOf("\\") > -1)
                    {
                        wpcFilename = wpcFilename.Substring(wpcFilename.LastIndexOf("\\"));
                    }
                    job.template = EdmInstDir + "Common Files\\Templates\\Compass\\" + wpcFilename;
                }

                string commandarguments = "";

                // Each value passes through WallPlotGenerator.StripQuotes and is then wrapped in
                // double quotes; every switch starts with a space, so the whole argument string
                // begins with one.
                commandarguments += " /dsn \"" + WallPlotGenerator.StripQuotes(job.Dsn) + "\"";
                commandarguments += " /uid \"" + WallPlotGenerator.StripQuotes(job.User) + "\"";
                commandarguments += " /pwd \"" + WallPlotGenerator.StripQuotes(job.Password) + "\"";
                commandarguments += " /units \"" + WallPlotGenerator.StripQuotes(job.SystemId) + "\"";

                //append data
                commandarguments += " /data ";
                // The /data value is one token of key="value" pairs joined by semicolons with none
                // after the last; PolicyId is sent under the company key.
                commandarguments += "company=\"" + WallPlotGenerator.StripQuotes(job.PolicyId) + "\";";
                commandarguments += "project=\"" + WallPlotGenerator.StripQuotes(job.ProjectId) + "\";";
                commandarguments += "site=\"" + WallPlotGenerator.StripQuotes(job.SiteId) + "\";";
                commandarguments += "well=\"" + WallPlotGenerator.StripQuotes(job.WellId) + "\";";
                commandarguments += "wellbore=\"" + WallPlotGenerator.StripQuotes(job.WellboreId) + "\";";
                commandarguments += "design=\"" + WallPlotGenerator.StripQuotes(job.ScenarioId) + "\"";

                //append plot
                commandarguments += " /plot ";
                commandarguments += "wpc=\"" + WallPlotGenerator.StripQuotes(job.template) + "\";";
                commandarguments += "output=\"" + WallPlotGenerator.StripQuotes(job.OutputImageFile) + "\";";
                commandarguments += "quality=\"" + WallPlotGenerator.StripQuotes(job.quality) + "\"";

                // UseShellExecute must be false for CreateNoWindow to take effect; the batch file
                // starts in the Bin folder.
                ProcessStartInfo startinfo = new ProcessStartInfo(commandline, commandarguments);
                startinfo.UseShellExecute = false;
                startinfo.CreateNoWindow = true;
                startinfo.WorkingDirectory = commandpath;

                Process compfwprocess = Process.Start(startinfo);
                // 300000 ms is five minutes; the return value is not used and HasExited is checked
                // instead.
                compfwprocess.WaitForExit(300000); //5 min

                // Kill ends only the started process itself, not processes it launched.
                if (!compfwprocess.HasExited)
                {
                    compfwprocess.Kill();
                }
                compfwprocess.Dispose();
            }
        }
    }

    /// <summary>
    /// Plain data holder for one plot run; ProcessJob reads every field and replaces template when
    /// it is not under the install directory.
    /// </summary>
    public class MultiCompassJob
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
        public string SystemId;
        public string OutputImageFile;
        public string template;
        public string quality;
    }
}
