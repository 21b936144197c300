/*
 * Covers report previews and two helpers they depend on. The viewer type comes from a
 * ReportManager.config under local application data. UseViewerType rewrites that file and resets
 * the static field that caches the type through reflection, so the next read takes the new value.
 * Container reaches the private MDI container the same way. Preview tests run on the host form's
 * UI thread through UiThread.Run, with OnUi touching controls through Invoke. The remaining tests
 * cover ReportDocumentCloner and the meta data init line added by CrystalReportFormulaCorrector.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AxAcroPDFLib;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class PreviewTests
    {
        private const string Title = "AFE vs Actual Cumulative Report";

        internal static ReportViewerContainer Container(ReportServiceImp service)
        {
            // Reads the private reportViewerContainer field, so renaming that field breaks these
            // tests at run time, not at compile time.
            return (ReportViewerContainer)typeof(ReportServiceImp).GetField("reportViewerContainer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        internal static void OnUi(Form host, Action action)
        {
            // Invoke blocks until the action has run on the form's thread, so assertions and Close
            // inside it finish before the next statement.
            host.Invoke(new MethodInvoker(action));
        }

        /// <summary>Sets the viewer type ReportManager.config names, and forgets the one read before.</summary>
        internal static void UseViewerType(string type)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Landmark/ReportManager 5000.1");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ReportManager.config"), "<ReportManager><ViewerType>" + type + "</ViewerType></ReportManager>");
            typeof(ReportUtility).GetField("viewerType", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ViewerType.None);
        }

        [Fact]
        public void PreviewReport_ShowsEachPreviewInAPdfViewerOfTheOneWindow()
        {
            UseViewerType("PDF");
            using (SampleSet sample = new SampleSet())
            using (Form host = new Form())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.SetForm(host);
                // Each preview gets its own copy of the data file, and the final assertion shows
                // that both copies are deleted by the end.
                string[] data = { sample.DataCopy(), sample.DataCopy() };
                bool closed = false;
                service.ReportViewerClosed += (sender, e) => closed = true;
                UiThread.Run(host, () =>
                {
                    service.PreviewReport(sample.Config, data[0]);
                    service.PreviewReport(sample.Config, data[1]);
                    Assert.Equal(2, service.GetOpenReportCount());
                    // The open and available counts move together: two open previews leave 48
                    // available, and closing the container brings it back to 50.
                    Assert.Equal(48, service.GetAvailableReportCount());
                    OnUi(host, () =>
                    {
                        PdfViewer[] viewers = Container(service).MdiChildren.OfType<PdfViewer>().ToArray();
                        // The second preview with the same title gets a <2> suffix. Ordering by
                        // text makes the check independent of child order.
                        Assert.Equal(new[] { Title, Title + " <2>" }, viewers.Select(viewer => viewer.Text).OrderBy(text => text));
                        AxAcroPDF pdf = UiThread.Descendants(viewers[0]).OfType<AxAcroPDF>().Single();
                        Assert.Equal(3, pdf.PageCount);
                        Assert.StartsWith(Title + " Cover Page", ExportTests.PdfPages(pdf.src)[0]);
                        // Closing the whole container closes every child, drops the open count to
                        // 0 and raises ReportViewerClosed, which is checked after the run.
                        Container(service).Close();
                    });
                    Assert.Equal(0, service.GetOpenReportCount());
                    Assert.Equal(50, service.GetAvailableReportCount());
                    // A new preview after the close shows the container again.
                    service.PreviewReport(sample.Config, sample.DataCopy());
                    Assert.Equal(1, service.GetOpenReportCount());
                    OnUi(host, () => Assert.True(Container(service).Visible));
                });
                Assert.True(closed);
                Assert.False(File.Exists(data[0]) || File.Exists(data[1]));
            }
        }

        [Fact]
        public void PreviewReport_ShowsTheReportInAReportViewerWhenTheSettingsSayCR()
        {
            UseViewerType("CR");
            try
            {
                using (SampleSet sample = new SampleSet())
                using (Form host = new Form())
                using (ReportServiceImp service = new ReportServiceImp())
                {
                    service.SetForm(host);
                    string data = sample.DataCopy();
                    UiThread.Run(host, () =>
                    {
                        service.PreviewReport(sample.Config, data);
                        // With the report viewer the available count reads 255 rather than the
                        // count seen with PDF previews.
                        Assert.Equal(255, service.GetAvailableReportCount());
                        OnUi(host, () =>
                        {
                            ReportViewer viewer = Container(service).MdiChildren.OfType<ReportViewer>().Single();
                            PageView pages = UiThread.Descendants(viewer).OfType<PageView>().Single();
                            Assert.Equal(3, pages.PageCount);
                            // The previewed document's first formula already holds the meta data
                            // init line that reads from_app.meta_data_file.
                            Assert.Contains("MetaDataInstance := EDMInitMetaData({from_app.meta_data_file});", viewer.ReportDocument.DataDefinition.FormulaFields[0].Text);
                            viewer.Close();
                        });
                        Assert.Equal(0, service.GetOpenReportCount());
                        // The same service must still export after its viewer has closed.
                        service.ExportReport(sample.Config, sample.Data, Path.Combine(sample.Folder, "after.txt"));
                    });
                    Assert.Contains("Falcon 1", File.ReadAllText(Path.Combine(sample.Folder, "after.txt")));
                    Assert.False(File.Exists(data));
                }
            }
            finally
            {
                // Putting PDF back in finally leaves the settings file with the viewer type the
                // other preview test sets.
                UseViewerType("PDF");
            }
        }

        [Fact]
        public void ReportDocumentCloner_HandsOverOneFreshDocument()
        {
            using (SampleSet sample = new SampleSet())
            {
                ReportDocumentCloner cloner = new ReportDocumentCloner(sample.ReportFile);
                ReportDocument document;
                cloner.CloneAsync();
                // The first call hands over the loaded copy. A second call without another
                // CloneAsync answers null, so each clone goes to one caller only.
                cloner.UpdateReportDocument(out document);
                Assert.True(document.IsLoaded);
                cloner.UpdateReportDocument(out document);
                Assert.Null(document);

                ReportDocumentCloner missing = new ReportDocumentCloner(Path.Combine(sample.Folder, "none.rpt"));
                missing.CloneAsync();
                // A report path that doesn't exist yields null, not an exception.
                missing.UpdateReportDocument(out document);
                Assert.Null(document);
                cloner.Dispose();
            }
        }

        [Fact]
        public void CorrectEdmReInit_InitsTheMetaDataInFormulasThatUseEdmFunctions()
        {
            using (SampleSet sample = new SampleSet())
            {
                // Adds a subreport with from_app, one formula that declares the shared variable in
                // lower case and calls an EDM function, and one plain formula.
                string rpt = File.ReadAllText(sample.ReportFile).Replace("<subreport name=\"Costs\">",
                    "<subreport name=\"Costs\"><table name=\"from_app\" /><formula name=\"Sub\">shared numbervar metadatainstance;\nEDMFormatNumber(1)</formula><formula name=\"Plain\">1 + 1</formula>");
                File.WriteAllText(sample.ReportFile, rpt);
                ReportDocument document = new ReportDocument();
                document.Load(sample.ReportFile);

                CrystalReportFormulaCorrector.CorrectEdmReInit(document);

                const string Init = "MetaDataInstance := EDMInitMetaData({from_app.meta_data_file});";
                string[] main = document.DataDefinition.FormulaFields[0].Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // The main formula gets the declaration with its casing normalized, then the init
                // line, then its own EDM call, one per line.
                Assert.Equal(new[] { "Shared Numbervar MetaDataInstance;", Init, "EDMGetUnitLabel(\"well\", \"total_depth\")" }, main);
                ReportDocument costs = document.OpenSubreport("Costs");
                Assert.Contains(Init, costs.DataDefinition.FormulaFields[0].Text);
                // A formula that calls no EDM function is left untouched.
                Assert.Equal("1 + 1", costs.DataDefinition.FormulaFields[1].Text);
            }
        }

        [Fact]
        public void CorrectEdmReInit_LeavesAReportWithoutFromAppAlone()
        {
            using (SampleSet sample = new SampleSet())
            {
                // Once from_app is renamed, no table holds the meta data file, so the corrector
                // changes nothing.
                File.WriteAllText(sample.ReportFile, File.ReadAllText(sample.ReportFile).Replace("<table name=\"from_app\">", "<table name=\"app\">"));
                ReportDocument document = new ReportDocument();
                document.Load(sample.ReportFile);
                string before = document.DataDefinition.FormulaFields[0].Text;

                CrystalReportFormulaCorrector.CorrectEdmReInit(document);

                Assert.Equal(before, document.DataDefinition.FormulaFields[0].Text);
            }
        }
    }
}
