/*
 * Checks the report cache of ReportServiceImp. Loading a config twice keeps one entry, unloading
 * removes it and tolerates a second unload, and a missing config caches nothing. Loading also
 * writes a tables file and a schema limited to the columns and tables the report uses. Columns
 * reads those back through XPath.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class LoadTests
    {
        private static string[] Columns(string tablesFile, string table)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(tablesFile);
            // Answers the name attributes of the table's column elements in document order, so the
            // order of each expected array matters.
            return doc.SelectNodes("/database/table[@name='" + table + "']/column/@name").Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        [Fact]
        public void LoadReport_CachesTheReportAndWritesTheTablesItUses()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.LoadReport(sample.Config);
                service.LoadReport(sample.Config);

                Assert.Equal(1, service.ReportCount);
                // Only the used columns survive. operator_notes, internal_code and the rig table
                // are filtered out of both the tables file and the schema.
                Assert.Equal(new[] { "well_id", "well_name", "total_depth" }, Columns(sample.TablesFile, "well"));
                Assert.Equal(new[] { "well_id", "cost_item", "afe_amount", "actual_amount" }, Columns(sample.TablesFile, "cost"));
                string tables = File.ReadAllText(sample.TablesFile);
                Assert.DoesNotContain("operator_notes", tables);
                Assert.DoesNotContain("internal_code", tables);
                Assert.DoesNotContain("\"rig\"", tables);
                string schema = File.ReadAllText(sample.SchemaFile);
                // The schema is written by the same load, so it already holds the used cost
                // columns and none of the filtered ones.
                Assert.Contains("cost_item", schema);
                Assert.DoesNotContain("operator_notes", schema);
                Assert.DoesNotContain("\"rig\"", schema);
            }
        }

        [Fact]
        public void LoadReportAsync_CachesTheReport()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                // The cache entry and the tables file already exist when LoadReportAsync returns.
                service.LoadReportAsync(sample.Config);
                Assert.Equal(1, service.ReportCount);
                Assert.True(File.Exists(sample.TablesFile));
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void UnloadReport_RemovesTheReportFromTheCache()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.LoadReport(sample.Config);
                service.UnloadReport(sample.Config);
                Assert.Equal(0, service.ReportCount);
                // Unloading a report that is no longer cached must not throw.
                service.UnloadReport(sample.Config);
            }
        }

        [Fact]
        public void GetTableListXml_CreatesTheFilteredSchemaAgain()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.LoadReport(sample.Config);
                // GetTableListXml writes the schema again for a report that is already cached, and
                // the cache stays at one entry.
                File.Delete(sample.SchemaFile);
                service.GetTableListXml(sample.Config);
                Assert.True(File.Exists(sample.SchemaFile));
                Assert.Equal(1, service.ReportCount);
            }
        }

        [Fact]
        public void LoadReport_OfAMissingConfigCachesNothing()
        {
            using (SampleSet sample = new SampleSet())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                // A config path that doesn't exist must not throw and leaves the cache empty.
                service.LoadReport(Path.Combine(sample.Folder, "missing.config"));
                Assert.Equal(0, service.ReportCount);
            }
        }
    }
}
