/*
 * Runs ReportServiceImp.ExportReport on the sample set and checks the written file for each output
 * extension, reading PDF pages back as words with PdfPig. Every export must contain all of Values
 * and never the text HIDDEN. Some tests first rewrite the config, report or data file to move or
 * drop the contents page or point a logo at a missing file. One routes the output path through the
 * Save as dialog. The last two call ReportUtility helpers directly, one with a current-user
 * registry key that its finally block deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using UglyToad.PdfPig;
using Xunit;
using ZENVIVEL.ReportService;
using CrystalDecisions.Shared;

namespace ReportService.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Text drawn from the sample data and report labels; each export format must carry all of
        /// it.
        /// </summary>
        private static readonly string[] Values = { "Falcon 1", "10250.5", "Heron 2", "Rig day rate", "131500", "Casing", "41250", "Total Depth" };

        internal static string[] PdfPages(string file)
        {
            // Each page becomes one string of its words joined by single spaces, so assertions can
            // match phrases whatever the layout.
            using (PdfDocument pdf = PdfDocument.Open(file))
                return pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToArray();
        }

        private static string Export(SampleSet sample, string extension)
        {
            // Only the extension of this name selects the export format, following the mapping
            // that GetExportFormatType_FollowsTheExtension checks.
            string output = Path.Combine(sample.Folder, "out" + extension);
            using (ReportServiceImp service = new ReportServiceImp())
                service.ExportReport(sample.Config, sample.Data, output);
            return output;
        }

        [Fact]
        public void ExportReport_ToPdfPutsTheContentsBehindTheCoverPage()
        {
            using (SampleSet sample = new SampleSet())
            {
                string[] pages = PdfPages(Export(sample, ".pdf"));

                // With both options on in the sample config, the contents page comes right after
                // the cover page, giving cover, contents and one more page.
                Assert.Equal(3, pages.Length);
                Assert.StartsWith("AFE vs Actual Cumulative Report Cover Page", pages[0]);
                Assert.StartsWith("TABLE OF CONTENTS", pages[1]);
                string all = string.Join(" ", pages);
                foreach (string value in Values)
                    Assert.Contains(value, all);
                Assert.DoesNotContain("HIDDEN", all);
            }
        }

        [Theory]
        [InlineData(".xls", "Falcon 1\t10250.5")]
        [InlineData(".txt", "Falcon 1\t10250.5")]
        [InlineData(".rtf", @"Falcon 1\tab 10250.5")]
        [InlineData(".rpt", "<saved_data>")]
        public void ExportReport_WritesTheFormatItsExtensionNames(string extension, string expected)
        {
            using (SampleSet sample = new SampleSet())
            {
                string text = File.ReadAllText(Export(sample, extension));

                Assert.Contains(expected, text);
                foreach (string value in Values)
                    Assert.Contains(value, text);
                Assert.DoesNotContain("HIDDEN", text);
            }
        }

        [Fact]
        public void ExportReport_ToXmlCopiesTheDataFile()
        {
            using (SampleSet sample = new SampleSet())
            {
                // .xml maps to NoFormat, and the export is the data file copied unchanged.
                Assert.Equal(File.ReadAllText(sample.Data), File.ReadAllText(Export(sample, ".xml")));
            }
        }

        [Fact]
        public void ExportReport_WithoutAnOutputAsksForItInTheSaveAsDialog()
        {
            using (SampleSet sample = new SampleSet())
            using (Form host = new Form())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                string output = Path.Combine(sample.Folder, "chosen.txt");
                service.SetForm(host);
                // The export runs on the host's UI thread while the second action fills the Save
                // as dialog with the chosen path, so the file exists only if the dialog answered.
                UiThread.Run(host, () => service.ExportReport(sample.Config, sample.Data, null),
                    () => UiThread.FillFileDialog("Save as", output));

                Assert.Contains("Falcon 1", File.ReadAllText(output));
            }
        }

        [Fact]
        public void ExportReport_ShrinksThePictureOfAMissingLogo()
        {
            using (SampleSet sample = new SampleSet())
            {
                // Pointing the right logo at a file that doesn't exist shrinks only that picture
                // to 1 x 1 at 8640, while the left logo keeps 2880 x 1152 at 0.
                File.WriteAllText(sample.Data, File.ReadAllText(sample.Data).Replace("right_logo.png", "none.png"));

                string text = File.ReadAllText(Export(sample, ".txt"));

                Assert.Contains("[picture CDDM_LOGOS.left_logo 2880 x 1152 at 0]", text);
                Assert.Contains("[picture CDDM_LOGOS.right_logo 1 x 1 at 8640]", text);
                Assert.Contains("Falcon 1", text);
            }
        }

        [Theory]
        [InlineData("1", "1", "TABLE OF CONTENTS", 1)]
        [InlineData("1", "0", "TABLE OF CONTENTS", 0)]
        [InlineData("0", "1", "AFE vs Actual", 0)]
        public void ExportReport_MovesTheContentsPageAsTheConfigSays(string tableOfContents, string coverPage, string expected, int page)
        {
            using (SampleSet sample = new SampleSet())
            {
                // Replacing the whole attribute run also drops the checkbox type and prompt,
                // leaving only the id and the default value.
                string config = File.ReadAllText(sample.Config)
                    .Replace("id=\"TableofContents\" type=\"checkbox\" prompt=\"Table of Contents\" default_value=\"1\"", "id=\"TableofContents\" default_value=\"" + tableOfContents + "\"")
                    .Replace("id=\"CoverPage\" type=\"checkbox\" prompt=\"Cover Page\" default_value=\"1\"", "id=\"CoverPage\" default_value=\"" + coverPage + "\"");
                File.WriteAllText(sample.Config, config);

                string[] pages = PdfPages(Export(sample, ".pdf"));

                Assert.StartsWith(expected, pages[page]);
                // Page index 2 starts with the contents title exactly when the contents option is
                // off, that is when the page stays where the report put it.
                Assert.Equal(tableOfContents == "0", pages[2].StartsWith("TABLE OF CONTENTS"));
            }
        }

        [Fact]
        public void ExportReport_KeepsAPdfThatHasNoContentsPage()
        {
            using (SampleSet sample = new SampleSet())
            {
                // Once the heading is renamed, no page starts with TABLE OF CONTENTS, so the
                // export keeps the report's own order with CONTENTS third.
                File.WriteAllText(sample.ReportFile, File.ReadAllText(sample.ReportFile).Replace("TABLE OF CONTENTS", "CONTENTS"));

                string[] pages = PdfPages(Export(sample, ".pdf"));

                Assert.Equal(3, pages.Length);
                Assert.StartsWith("CONTENTS", pages[2]);
            }
        }

        [Fact]
        public void NeedMoveContentPage_PrefersTheRegistryKeyOfTheReportFolder()
        {
            using (SampleSet sample = new SampleSet())
            {
                // The key path is the option node followed by the sample folder's path from
                // OutputReports onward.
                string key = ReportUtility.reportOptionNode + sample.Folder.Substring(sample.Folder.IndexOf("OutputReports"));
                try
                {
                    using (RegistryKey options = Registry.CurrentUser.CreateSubKey(key))
                        options.SetValue("CoverPage", "0");
                    // Cover 0 in the registry wins over the config and gives 1; adding contents 0
                    // gives -1.
                    Assert.Equal(1, ReportUtility.NeedMoveContentPage(sample.Config, "OpenWells"));
                    using (RegistryKey options = Registry.CurrentUser.CreateSubKey(key))
                        options.SetValue("TableofContents", "0");
                    Assert.Equal(-1, ReportUtility.NeedMoveContentPage(sample.Config, "OpenWells"));
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                }
                // Without the key the config decides and gives 2. A missing config gives 2 for
                // WellPlan and -1 for a null product name.
                Assert.Equal(2, ReportUtility.NeedMoveContentPage(sample.Config, "OpenWells"));
                Assert.Equal(2, ReportUtility.NeedMoveContentPage(Path.Combine(sample.Folder, "none.config"), "WellPlan"));
                Assert.Equal(-1, ReportUtility.NeedMoveContentPage(Path.Combine(sample.Folder, "none.config"), null));
            }
        }

        [Fact]
        public void GetExportFormatType_FollowsTheExtension()
        {
            // Matching ignores case (.PDF) and uses only the last extension of a.b.txt. A name
            // without an extension falls back to PDF.
            Assert.Equal(ExportFormatType.PortableDocFormat, ReportUtility.GetExportFormatType("a.PDF"));
            Assert.Equal(ExportFormatType.Excel, ReportUtility.GetExportFormatType("a.xls"));
            Assert.Equal(ExportFormatType.WordForWindows, ReportUtility.GetExportFormatType("a.doc"));
            Assert.Equal(ExportFormatType.RichText, ReportUtility.GetExportFormatType("a.rtf"));
            Assert.Equal(ExportFormatType.NoFormat, ReportUtility.GetExportFormatType("a.xml"));
            Assert.Equal(ExportFormatType.CrystalReport, ReportUtility.GetExportFormatType("a.rpt"));
            Assert.Equal(ExportFormatType.TabSeperatedText, ReportUtility.GetExportFormatType("a.b.txt"));
            Assert.Equal(ExportFormatType.PortableDocFormat, ReportUtility.GetExportFormatType("noextension"));
        }
    }
}
