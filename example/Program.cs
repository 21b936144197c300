/*
 * A short host for the report library: it does the host application's part and no more. It
 * creates its main form and a ReportServiceImp on the UI thread, hands the service the form, its
 * client name and connection settings (App.config), runs one command on a worker thread and
 * prints the service's report counts.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EdmReportService;
using ZENVIVEL.ReportService;

namespace ReportHost
{
    /// <summary>
    /// Runs one report-service command from the command line while a minimized form keeps a message
    /// loop going on the STA thread. Main sets up the form and service, then starts a worker thread
    /// when the form is first shown. The worker calls Run, stores the exit code, and marshals Close
    /// back to the UI thread. That ends Application.Run, so Main can dispose the service and return
    /// 0 on success, 1 on an exception or 2 on bad usage.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: ReportHost load|load-async|tables|unload CONFIG | export CONFIG DATA [OUTPUT] | preview CONFIG DATA | print CONFIG DATA [PRINTER] [COPIES]";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            Form mainForm = new Form();
            mainForm.Text = "Report host";
            mainForm.WindowState = FormWindowState.Minimized;
            ReportServiceImp service = new ReportServiceImp();
            service.SetForm(mainForm);
            ReportServiceImp.ClientName = ConfigurationManager.AppSettings["ClientName"];
            EdmConnectionInfo.SetConnectionString(ConfigurationManager.AppSettings["Dsn"], ConfigurationManager.AppSettings["User"], ConfigurationManager.AppSettings["Password"]);
            int exitCode = 0;
            // Work starts only once the form is shown, so the form has a window handle for the
            // BeginInvoke below. exitCode is written by the worker and read only after the loop
            // has ended.
            mainForm.Shown += (sender, e) => new Thread(() =>
            {
                try
                {
                    exitCode = Run(service, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    exitCode = 1;
                }
                // Closing the main form must happen on its own thread. Doing so makes
                // Application.Run return.
                mainForm.BeginInvoke(new MethodInvoker(mainForm.Close));
            }).Start();
            Application.Run(mainForm);
            service.Dispose();
            return exitCode;
        }

        static int Run(ReportServiceImp service, string[] args)
        {
            // Relative paths resolve against the current directory, so the service always gets an
            // absolute path.
            string config = Path.GetFullPath(args[1]);
            switch (args[0])
            {
                case "load":
                    service.LoadReport(config);
                    break;
                case "load-async":
                    service.LoadReportAsync(config);
                    break;
                case "tables":
                    service.GetTableListXml(config);
                    break;
                case "unload":
                    service.LoadReport(config);
                    PrintCounts(service);
                    // Counts are printed between load and unload, and again after the switch, so
                    // the two lines show the change.
                    service.UnloadReport(config);
                    break;
                case "export":
                    service.ExportReport(config, Path.GetFullPath(args[2]), args.Length > 3 ? Path.GetFullPath(args[3]) : null);
                    break;
                case "preview":
                    // The data goes to a uniquely named copy in the temp folder, such as a
                    // 32-hex-digit name with .xml, which is not deleted here.
                    string dataCopy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
                    File.Copy(args[2], dataCopy);
                    ManualResetEvent closed = new ManualResetEvent(false);
                    // The handler is attached before PreviewReport, so a close cannot be missed.
                    // WaitOne then holds the worker, and so the form, open until the viewer
                    // closes.
                    service.ReportViewerClosed += (sender, e) => closed.Set();
                    service.PreviewReport(config, dataCopy);
                    PrintCounts(service);
                    closed.WaitOne();
                    break;
                case "print":
                    // Printer is null when omitted and copies default to 1. A non-numeric copies
                    // argument throws FormatException, which Main turns into exit code 1.
                    service.PrintReport(config, Path.GetFullPath(args[2]), args.Length > 3 ? args[3] : null, args.Length > 4 ? short.Parse(args[4]) : (short)1);
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            PrintCounts(service);
            return 0;
        }

        static void PrintCounts(ReportServiceImp service)
        {
            Console.WriteLine("ReportCount: {0}, open reports: {1}, available reports: {2}", service.ReportCount, service.GetOpenReportCount(), service.GetAvailableReportCount());
        }
    }
}
