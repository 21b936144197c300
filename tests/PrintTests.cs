/*
 * Checks printing through ReportServiceImp by watching for new PDFs in a folder under the user
 * profile and reading their pages back. Printed and PrintedBefore share PrintedFolder: each test
 * first snapshots the folder's PDFs, then prints, then polls for files outside that snapshot. The
 * tests cover a named printer, the print dialog shown when no printer is named, the viewer's Print
 * button under both viewer types, and ReportDocUtil's margin and page arithmetic.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class PrintTests
    {
        /// <summary>
        /// Folder that the printed PDFs are expected to appear in.
        /// </summary>
        private static readonly string PrintedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>Waits for count new PDFs from the cups-pdf printer and answers their pages' text.</summary>
        internal static string[][] Printed(string[] before, int count, int tenths = 300)
        {
            // Polls every 100 ms, so the default of 300 tries allows about 30 seconds.
            for (int i = 0; i < tenths; i++)
            {
                // Only files missing from the snapshot count, oldest write first, so results come
                // back in print order.
                string[] added = Directory.Exists(PrintedFolder) ? Directory.GetFiles(PrintedFolder, "*.pdf").Except(before).OrderBy(File.GetLastWriteTime).ToArray() : new string[0];
                if (added.Length >= count)
                {
                    // A file is listed as soon as it appears, so this pause gives it time to be
                    // completed before its pages are read.
                    Thread.Sleep(500);
                    return added.Select(ExportTests.PdfPages).ToArray();
                }
                Thread.Sleep(100);
            }
            // On timeout the result is empty, so a caller's Single() throws and a Length check
            // reads 0.
            return new string[0][];
        }

        /// <summary>
        /// Snapshot taken before printing, so PDFs left by earlier runs are never counted.
        /// </summary>
        internal static string[] PrintedBefore()
        {
            return Directory.Exists(PrintedFolder) ? Directory.GetFiles(PrintedFolder, "*.pdf") : new string[0];
        }

        [Fact]
        public void PrintReport_PrintsTheReportsPagesToThePrinter()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                string[] before = PrintedBefore();

                // Printer "PDF" with 2 copies: the three-page report printed twice gives 6 pages,
                // each copy having one cover page and one "Falcon 1" page.
                service.PrintReport(sample.Config, sample.Data, "PDF", 2);

                string[] pages = Printed(before, 1).Single();
                Assert.Equal(6, pages.Length);
                Assert.Equal(2, pages.Count(page => page.StartsWith("AFE vs Actual Cumulative Report Cover Page")));
                Assert.Equal(2, pages.Count(page => page.Contains("Falcon 1")));
                // The private reportDic field, keyed by config path, is read through reflection to
                // check the print options that were set on the loaded report.
                ReportDocument document = ((Report)((IDictionary)typeof(ReportServiceImp).GetField("reportDic", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service))[sample.Config]).ReportDocument;
                Assert.Equal(CrystalDecisions.Shared.PaperSize.PaperLetter, document.PrintOptions.PaperSize);
                // Crystal margins are in twips, so 720 is half an inch.
                Assert.Equal(720, document.PrintOptions.PageMargins.leftMargin);
            }
        }

        [Theory]
        [InlineData("OK", 1)]
        [InlineData("Cancel", 0)]
        public void PrintReport_WithoutAPrinterAsksForOne(string button, int printed)
        {
            using (SampleSet sample = new SampleSet())
            using (Form host = new Form())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.SetForm(host);
                string[] before = PrintedBefore();
                // A null printer makes the service show a "Print" dialog, which the answer thread
                // clicks; "&" is stripped because it marks the button's access key.
                UiThread.Run(host, () => service.PrintReport(sample.Config, sample.Data, null, 1),
                    () => UiThread.WaitFor("Print", form => UiThread.Descendants(form).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick()));

                // With Cancel nothing should print, so the wait drops to 50 tries (5 seconds).
                Assert.Equal(printed, Printed(before, 1, printed == 1 ? 300 : 50).Length);
            }
        }

        [Theory]
        [InlineData("PDF")]
        [InlineData("CR")]
        public void ViewerPrintButton_PrintsTheReportShown(string viewerType)
        {
            // The viewer type is a shared setting, so the finally block restores "PDF" for the
            // tests that follow.
            PreviewTests.UseViewerType(viewerType);
            try
            {
                using (SampleSet sample = new SampleSet())
                using (Form host = new Form())
                using (ReportServiceImp service = new ReportServiceImp())
                {
                    service.SetForm(host);
                    string[] before = PrintedBefore();
                    UiThread.Run(host, () =>
                    {
                        service.PreviewReport(sample.Config, sample.DataCopy());
                        // Only the CR viewer shows a print dialog; its answerer is started before
                        // the click so it is already polling when the dialog opens.
                        if (viewerType == "CR")
                            new Thread(() => UiThread.WaitFor("Print", form => UiThread.Descendants(form).OfType<Button>().First(b => b.Text == "OK").PerformClick())).Start();
                        PreviewTests.OnUi(host, () => ToolbarTests.Button(PreviewTests.Container(service), "Print").PerformClick());
                        PreviewTests.OnUi(host, () => PreviewTests.Container(service).Close());
                    });

                    // A single copy from the viewer gives the report's 3 pages.
                    string[] pages = Printed(before, 1).Single();
                    Assert.Equal(3, pages.Length);
                    Assert.Contains("Falcon 1", string.Join(" ", pages));
                }
            }
            finally
            {
                PreviewTests.UseViewerType("PDF");
            }
        }

        [Fact]
        public void ReportDocUtil_MovesTheMarginsAndCountsThePages()
        {
            using (SampleSet sample = new SampleSet())
            {
                ReportDocument document = new ReportDocument();
                document.Load(sample.ReportFile);
                // Page sizes are twips: 12240 is 8.5 inches, a Letter page width.
                ReportDocUtil util = new ReportDocUtil(ref document);

                Assert.Equal(3, util.MaxPages);
                Assert.Equal(12240, util.PageWidth);
                util.LeftMargin = 384;
                util.TopMargin = 100;
                Assert.Equal(384, document.PrintOptions.PageMargins.leftMargin);
                Assert.Equal(100, util.TopMargin);
                // Content width is page width less both margins: 12240 - 384 - 720 = 11136, the
                // right margin staying at 720.
                Assert.Equal(12240 - 384 - 720, document.PrintOptions.PageContentWidth);
                // Without a document the margin reads -1.
                Assert.Equal(-1, new ReportDocUtil().LeftMargin);
            }
        }
    }
}
