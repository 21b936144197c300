/*
 * Checks EmailManager's launch of the registered mail program and the event log writer. Each test
 * registers a stub mail client under HKLM SOFTWARE\Clients\Mail and reads the calls it records
 * from a log file. xUnit builds a new instance per test, so the constructor and Dispose clear both
 * the log and the Mail key around every test. The E-mail button test drives a preview and checks
 * that the attached PDF remains readable after the viewer closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EdmReportService;
using Microsoft.Win32;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class SystemServiceTests : IDisposable
    {
        /// <summary>
        /// Stub program whose calls are read from CallLog.
        /// </summary>
        private static readonly string MailClient = Path.Combine(SampleSet.RepositoryRoot, "stubs", "mail", "MailClient.exe");
        private static readonly string CallLog = Path.Combine(SampleSet.RepositoryRoot, "stubs", "mail", "mail-calls.log");

        public SystemServiceTests()
        {
            // Removing the log means Calls only sees lines from the current test.
            File.Delete(CallLog);
            // The false argument keeps a missing key from throwing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail", false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail", false);
        }

        /// <summary>Each command under a client name of its own: Mono keeps the key EmailManager opens.</summary>
        private static void RegisterMailClient(string command)
        {
            // The hash makes the client name differ whenever the command differs.
            string client = "StubMail" + command.GetHashCode();
            using (RegistryKey mail = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\Mail"))
                mail.SetValue("", client);
            using (RegistryKey open = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\Mail\" + client + @"\Protocols\mailto\shell\open\command"))
                open.SetValue("", command);
        }

        /// <summary>
        /// Polls every 100 ms until the log has count lines or tenths tries run out (10 seconds by
        /// default), then returns whatever lines exist.
        /// </summary>
        private static string[] Calls(int count, int tenths = 100)
        {
            for (int i = 0; i < tenths && (!File.Exists(CallLog) || File.ReadAllLines(CallLog).Length < count); i++)
                Thread.Sleep(100);
            return File.Exists(CallLog) ? File.ReadAllLines(CallLog) : new string[0];
        }

        /// <summary>
        /// Brackets mark arguments in a logged call: with %1 a single mailto URL carries recipient,
        /// attachment, subject and body; without %1 the call has no mailto argument; the command
        /// with /m logs /a and the file, and the space stays inside the one path argument.
        /// </summary>
        [Theory]
        [InlineData("\"{0}\" %1", "[mailto:ops@example.com?attachment=/tmp/report.pdf&subject=Well report&body=See attached]")]
        [InlineData("{0} %1", "[mailto:ops@example.com?attachment=/tmp/report.pdf&subject=Well report&body=See attached]")]
        [InlineData("\"{0}\"", "[]")]
        [InlineData("\"{0}\" -n -c IPM.Note /m %1", "[/a][/tmp/my report.pdf]")]
        public void SendWithAttachment_StartsTheDefaultMailProgram(string command, string expected)
        {
            RegisterMailClient(string.Format(command, MailClient));
            string file = expected.Contains("my report") ? "/tmp/my report.pdf" : "/tmp/report.pdf";

            Assert.True(new EmailManager().SendWithAttachment("ops@example.com", "Well report", "See attached", file));

            Assert.Equal(new[] { expected }, Calls(1));
        }

        [Fact]
        public void SendWithAttachment_StartsNothingWithoutAProgramPath()
        {
            // With no Mail key nothing can be started, so the call reports false.
            Assert.False(new EmailManager().SendWithAttachment("a@b", "s", "b", "/tmp/f.pdf"));
            RegisterMailClient("mailer %1");
            // A bare program name such as mailer also gives false.
            Assert.False(new EmailManager().SendWithAttachment("a@b", "s", "b", "/tmp/f.pdf"));
            // Only 10 tries (1 second) are spent, since no call is expected.
            Assert.Empty(Calls(1, 10));
        }

        [Theory]
        [InlineData("PDF")]
        [InlineData("CR")]
        public void EmailButton_SendsTheReportAsAPdfThatOutlivesTheViewer(string viewerType)
        {
            // Quoting the path keeps the stub's path as one token.
            RegisterMailClient("\"" + MailClient + "\" %1");
            PreviewTests.UseViewerType(viewerType);
            try
            {
                using (SampleSet sample = new SampleSet())
                using (Form host = new Form())
                using (ReportServiceImp service = new ReportServiceImp())
                {
                    service.SetForm(host);
                    UiThread.Run(host, () =>
                    {
                        service.PreviewReport(sample.Config, sample.DataCopy());
                        PreviewTests.OnUi(host, () => ToolbarTests.Button(PreviewTests.Container(service), "E-mail").PerformClick());
                        PreviewTests.OnUi(host, () => PreviewTests.Container(service).Close());
                    });
                }
            }
            finally
            {
                PreviewTests.UseViewerType("PDF");
            }
            string call = Calls(1).Single();
            // The report sends no recipient or body and takes the report title as its subject.
            const string start = "[mailto:?attachment=", end = "&subject=AFE vs Actual Cumulative Report&body=]";
            Assert.StartsWith(start, call);
            Assert.EndsWith(end, call);
            // A space in the attachment path splits it across arguments, so "][" is turned back
            // into a space to rebuild the path.
            string pdf = call.Substring(start.Length, call.Length - start.Length - end.Length).Replace("][", " ");
            Assert.Equal("AFE vs Actual Cumulative Report.pdf", Path.GetFileName(pdf));
            // The PDF sits in a folder directly inside the temp path; TrimEnd drops the trailing
            // separator of GetTempPath so the two paths compare.
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Path.GetDirectoryName(Path.GetDirectoryName(pdf)));
            // The PDF is read after the viewer and service are disposed, proving the file was
            // kept.
            Assert.StartsWith("AFE vs Actual Cumulative Report Cover Page", ExportTests.PdfPages(pdf)[0]);
        }

        [Fact]
        public void MyEventLog_WritesToTheSystemLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            // Under Mono, local:folder keeps event logs as files in that folder, so each run gets
            // a fresh log directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);

            MyEventLog.WriteEntry("report service test entry", EventLogEntryType.Warning);

            // The newest entry of the System log should be the one just written.
            EventLogEntry entry = new EventLog("System").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal("report service test entry", entry.Message);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            Assert.Equal("Report Service", entry.Source);
            Assert.True(Directory.Exists(Path.Combine(folder, "System")));
        }
    }
}
