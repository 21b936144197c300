/*
 * Checks the files that accompany a report: the TableFilter table list, the ReportSchema filtered
 * from the common schema, the ReportConfiguration settings file, and the names ReportUtility gives
 * these files. Each test writes its inputs into a fresh SampleSet, which starts with no Tables.xml
 * or Filtered.xsd, so any such file seen has been written by the test or by the code under test.
 */
using System.IO;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Load(false) must use a table list already on disk rather than rebuild it, while
        /// Load(true) must write a new one.
        /// </summary>
        [Fact]
        public void TableFilter_KeepsAnExistingListUntilRefreshed()
        {
            using (SampleSet sample = new SampleSet())
            {
                File.WriteAllText(sample.TablesFile, "<database><table name=\"rig\"><column name=\"rig_name\" /></table></database>");
                TableFilter filter = new TableFilter(sample.ReportFile, sample.TablesFile);
                Assert.True(filter.Load(false));
                // The hand-written list survives Load(false) unchanged, and XmlData serves its
                // content.
                Assert.Contains("rig_name", File.ReadAllText(sample.TablesFile));
                Assert.Contains("<column name=\"rig_name\" />", filter.XmlData);

                File.Delete(sample.TablesFile);
                Assert.True(filter.Load(true));
                // The rebuilt list comes from the report, so the hand-written rig_name column is
                // gone.
                Assert.DoesNotContain("rig_name", File.ReadAllText(sample.TablesFile));
                // The rebuilt list takes the report file's write time, matched to within 1 ms.
                Assert.Equal(File.GetLastWriteTime(sample.ReportFile), File.GetLastWriteTime(sample.TablesFile), System.TimeSpan.FromMilliseconds(1));
            }
        }

        [Fact]
        public void TableFilter_CreateFailsWithoutTheReportFile()
        {
            using (SampleSet sample = new SampleSet())
            {
                TableFilter filter = new TableFilter(Path.Combine(sample.Folder, "none.rpt"), sample.TablesFile);
                // The missing report surfaces as FileNotFoundException from Load, not from the
                // constructor.
                Assert.Throws<FileNotFoundException>(() => filter.Load(false));
            }
        }

        [Fact]
        public void ReportSchema_FiltersTheCommonSchemaByTheTableList()
        {
            using (SampleSet sample = new SampleSet())
            {
                File.WriteAllText(sample.TablesFile, "<database><table name=\"well\"><column name=\"well_name\" /></table></database>");
                TableFilter filter = new TableFilter(sample.ReportFile, sample.TablesFile);
                ReportSchema schema = new ReportSchema(sample.SchemaFile);

                // The common schema is read from the Common folder beside the sample's report
                // folders and filtered by the list holding only well/well_name.
                Assert.True(schema.Create(Path.Combine(sample.Root, "Common", "EDM.xsd"), filter));

                string xsd = File.ReadAllText(sample.SchemaFile);
                Assert.Contains("\"well_name\"", xsd);
                // Columns outside the list are dropped: total_depth and cost do not appear.
                Assert.DoesNotContain("\"total_depth\"", xsd);
                Assert.DoesNotContain("\"cost\"", xsd);
                // meta_data and from_app stay even though the table list does not name them.
                Assert.Contains("\"meta_data\"", xsd);
                Assert.Contains("\"from_app\"", xsd);

                // A small hand-written schema checks that filtering also reaches elements nested
                // in complexType/choice inside other elements.
                string nested = Path.Combine(sample.Folder, "Nested.xsd"), nestedSchema = Path.Combine(sample.Folder, "NestedFiltered.xsd");
                File.WriteAllText(nested, "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"data\"><xs:complexType><xs:choice><xs:element name=\"well\">" +
                    "<xs:complexType><xs:choice><xs:element name=\"well_name\" /><xs:element name=\"total_depth\" /></xs:choice></xs:complexType></xs:element></xs:choice></xs:complexType></xs:element></xs:schema>");
                Assert.True(new ReportSchema(nestedSchema).Create(nested, filter));
                xsd = File.ReadAllText(nestedSchema);
                Assert.Contains("\"well_name\"", xsd);
                Assert.DoesNotContain("\"total_depth\"", xsd);
            }
        }

        [Fact]
        public void ReportSchema_KeepsAnExistingFileAndFailsWithoutTheCommonSchema()
        {
            using (SampleSet sample = new SampleSet())
            {
                TableFilter filter = new TableFilter(sample.ReportFile, sample.TablesFile);
                filter.Load(false);
                // A missing common schema makes Create return false and write no filtered file.
                Assert.False(new ReportSchema(sample.SchemaFile).Create(Path.Combine(sample.Root, "none.xsd"), filter));
                Assert.False(File.Exists(sample.SchemaFile));

                File.WriteAllText(sample.SchemaFile, "kept");
                // When the filtered file already exists, Create returns true without the common
                // schema and leaves the file's content as it was.
                Assert.True(new ReportSchema(sample.SchemaFile).Create(Path.Combine(sample.Root, "none.xsd"), filter));
                Assert.Equal("kept", File.ReadAllText(sample.SchemaFile));
            }
        }

        [Fact]
        public void ReportConfiguration_ReadsTheSettingsAndCheckboxOptions()
        {
            using (SampleSet sample = new SampleSet())
            {
                // Two applications, one of them empty, and three options, only A and B being
                // checkboxes.
                File.WriteAllText(Path.Combine(sample.Folder, "x.config"),
                    "<config_file><applications><app>OpenWells</app><app /></applications><settings><title>T</title><main_report>r.rpt</main_report><schema_file>EDM.xsd</schema_file>" +
                    "<options><option id=\"A\" type=\"checkbox\" prompt=\"Show A\" default_value=\"1\" /><option id=\"B\" type=\"checkbox\" default_value=\"0\" /><option id=\"C\" type=\"text\" /></options></settings></config_file>");
                ReportConfiguration config = new ReportConfiguration(Path.Combine(sample.Folder, "x.config"));

                Assert.True(config.Load());

                Assert.Equal("T", config.ReportTitle);
                // main_report is resolved against the config file's folder, while schema_file is
                // kept as written.
                Assert.Equal(Path.Combine(sample.Folder, "r.rpt"), config.ReportFile);
                Assert.Equal("EDM.xsd", config.DatabaseSchemaFile);
                // Application lookup ignores case, and the empty app entry is not kept, leaving
                // one.
                Assert.True(config.HasApplication("openwells"));
                Assert.Single(config.Applications);
                // The text option C is left out, so only the two checkboxes count; default_value
                // "1" shows the option, "0" hides it, and prompt becomes displayText.
                Assert.Equal(2, config.DisplayOptions.Count);
                Assert.True(config.DisplayOptions[0].display);
                Assert.Equal("Show A", config.DisplayOptions[0].displayText);
                Assert.False(config.DisplayOptions[1].display);
            }
        }

        [Fact]
        public void ReportConfiguration_FailsOnAMissingOrBrokenFile()
        {
            using (SampleSet sample = new SampleSet())
            {
                // A missing file and an unclosed root element both make Load return false rather
                // than throw.
                Assert.False(new ReportConfiguration(Path.Combine(sample.Folder, "none.config")).Load());
                File.WriteAllText(Path.Combine(sample.Folder, "bad.config"), "<config_file>");
                Assert.False(new ReportConfiguration(Path.Combine(sample.Folder, "bad.config")).Load());
            }
        }

        [Fact]
        public void ReportUtility_NamesTheFilesBesideTheReport()
        {
            // Table list and filtered schema sit beside the report, named from its base name plus
            // "Tables.xml" or "Filtered.xsd".
            Assert.Equal(Path.Combine("/r/OutputReports/A", "RepTables.xml"), ReportUtility.GetTableFilterFilename("/r/OutputReports/A/Rep.rpt"));
            Assert.Equal(Path.Combine("/r/OutputReports/A", "RepFiltered.xsd"), ReportUtility.GetReportSchemaFilename("/r/OutputReports/A/Rep.rpt"));
            // A config two folders below OutputReports maps to OutputReports\Common, joined with a
            // backslash.
            Assert.Equal(@"/r/OutputReports\Common\EDM.xsd", ReportUtility.GetCommonSchemaFilename("/r/OutputReports/A/B/x.config", "EDM.xsd"));
        }
    }
}
