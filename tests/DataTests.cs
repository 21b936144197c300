/*
 * Exercises the data side of report building. A TableFilter loaded from the sample report and
 * tables file feeds a ReportSchema, and both feed a ReportData that reads the sample data file
 * into a DataSet. The first test checks the derived meta data and logo tables and the cleanup done
 * by Dispose. The second checks that a malformed data file makes Load answer false. The third
 * checks how ReportDocUtil.AdjustLogos sizes the two logo pictures.
 */
using System.Data;
using System.IO;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class DataTests
    {
        [Fact]
        public void ReportData_BuildsTheMetaDataTableAndLoadsTheLogos()
        {
            using (SampleSet sample = new SampleSet())
            {
                TableFilter filter = new TableFilter(sample.ReportFile, sample.TablesFile);
                filter.Load(false);
                ReportSchema schema = new ReportSchema(sample.SchemaFile);
                schema.Create(Path.Combine(sample.Root, "Common", "EDM.xsd"), filter);
                ReportData data = new ReportData(sample.Data, filter, schema);

                Assert.True(data.Load());

                DataSet set = data.ReportDataSet;
                // Single throws if total_depth is missing or listed twice, so this also checks
                // that each field gets exactly one meta data row.
                DataRow depth = set.Tables["meta_data"].Rows.Cast<DataRow>().Single(row => row["field"].ToString() == "total_depth");
                Assert.Equal("well", depth["table"]);
                Assert.Equal("Total Depth", depth["label"]);
                Assert.Equal("ft", depth["unit_label"]);
                Assert.Equal(1001, depth["measure_id"]);
                string metaFile = set.Tables["from_app"].Rows[0]["meta_data_file"].ToString();
                Assert.Contains("total_depth", File.ReadAllText(metaFile));
                byte[] logo = (byte[])set.Tables["CDDM_LOGOS"].Rows[0]["left_logo"];
                Assert.Equal(0x89, logo[0]);
                // Opening the left logo file with FileShare.None throws while anything still holds
                // it open, so this line checks that loading has released the file named in
                // from_app.
                new FileStream(set.Tables["from_app"].Rows[0]["left_logo"].ToString(), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                // The filtered-out column and the rig table never reach the data set, matching
                // what the filter leaves out of the tables file.
                Assert.False(set.Tables["well"].Columns.Contains("operator_notes"));
                Assert.Null(set.Tables["rig"]);

                data.Dispose();
                // Dispose deletes the temporary meta data file whose path from_app recorded.
                Assert.False(File.Exists(metaFile));
            }
        }

        [Fact]
        public void ReportData_LoadFailsOnABrokenFile()
        {
            using (SampleSet sample = new SampleSet())
            {
                // An unclosed root element makes the data file unreadable as XML.
                File.WriteAllText(sample.Data, "<report>");
                ReportData data = new ReportData(sample.Data, new TableFilter(sample.ReportFile, sample.TablesFile), new ReportSchema(sample.SchemaFile));
                Assert.False(data.Load());
            }
        }

        [Fact]
        public void AdjustLogos_KeepsEachLogosAspectRatio()
        {
            using (SampleSet sample = new SampleSet())
            {
                ReportDocument document = new ReportDocument();
                document.Load(sample.ReportFile);
                ReportDocUtil util = new ReportDocUtil(ref document);

                util.AdjustLogos(new ImageHolder(200, 80), new ImageHolder(100, 100));

                ReportObjects objects = document.ReportDefinition.ReportObjects;
                // Each logo keeps its shape. A 200 x 80 logo becomes 2880 x 1152, still 2.5 to 1,
                // at left 0. The 100 x 100 logo becomes 1440 x 1440 at left 10080.
                Assert.Equal(new[] { 2880, 1152, 0 }, new[] { objects[0].Width, objects[0].Height, objects[0].Left });
                Assert.Equal(new[] { 1440, 1440, 10080 }, new[] { objects[1].Width, objects[1].Height, objects[1].Left });

                util.AdjustLogos(null, new ImageHolder(-1, -1));

                // A null holder and a -1 x -1 holder both shrink their picture to 1 x 1.
                Assert.Equal(new[] { 1, 1 }, new[] { objects[0].Width, objects[0].Height });
                Assert.Equal(new[] { 1, 1 }, new[] { objects[1].Width, objects[1].Height });
            }
        }
    }
}
