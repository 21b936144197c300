/*
 * Drives the plot generators through an .rpt export of PlotData.xml and checks both the saved rows
 * and the command lines the plot program appended to plot-calls.log. The constructor points
 * EDT_APPS at the built install folder, registers test connection credentials and clears the log,
 * so each test sees only its own calls. Dispose restores the working directory, which
 * SetEDMEnvironment changes. Schematic plots end up as bytes in their rows; compass and wall plots
 * leave a PNG whose path the row keeps, and those tests delete it.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using EdmReportService;
using Microsoft.Win32;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class PlotTests : IDisposable
    {
        /// <summary>
        /// The trailing slash matters: template paths are joined straight onto this folder, as the
        /// expected command lines show.
        /// </summary>
        private static readonly string InstallFolder = Path.Combine(SampleSet.RepositoryRoot, "build", "edt") + "/";
        private static readonly string CallLog = Path.Combine(InstallFolder, "plot-calls.log");
        private readonly SampleSet sample = new SampleSet();
        private readonly string directory = Environment.CurrentDirectory;

        public PlotTests()
        {
            Environment.SetEnvironmentVariable("EDT_APPS", InstallFolder);
            EdmConnectionInfo.SetConnectionString("EDM_TEST", "tester", "secret");
            // Cleared so that Calls counts only the plot program runs of this test.
            File.Delete(CallLog);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = directory;
            sample.Dispose();
        }

        private string PlotData { get { return Path.Combine(sample.Folder, "PlotData.xml"); } }

        /// <summary>Exports the plot sample to .rpt and answers the saved rows of table.</summary>
        private XmlElement[] ExportRows(string table)
        {
            string output = Path.Combine(sample.Folder, "plots.rpt");
            using (ReportServiceImp service = new ReportServiceImp())
                service.ExportReport(sample.Config, PlotData, output);
            XmlDocument saved = new XmlDocument();
            saved.Load(output);
            // The .rpt export writes its data under /report/saved_data, one element per row, and
            // the row values are read from its attributes.
            return saved.SelectNodes("/report/saved_data/" + table).Cast<XmlElement>().ToArray();
        }

        private string[] Calls(string kind)
        {
            // The plot program starts each log line with the plot kind and a space.
            return File.ReadAllLines(CallLog).Where(line => line.StartsWith(kind + " ")).ToArray();
        }

        [Fact]
        public void Export_PutsEachSchematicPlotIntoItsRow()
        {
            XmlElement[] rows = ExportRows("SCHEMATIC_PLOT");

            Assert.Equal(2, rows.Length);
            // A saved schematic row holds the picture bytes, shown as a byte count, not a file
            // path.
            Assert.All(rows, row => Assert.Matches(@"^\(\d+ bytes\)$", row.GetAttribute("plot")));
            string[] calls = Calls("schematic");
            Assert.Equal(2, calls.Length);
            Assert.StartsWith("schematic DSN=EDM_TEST,USER=tester,PWD=secret,POLICY=POL1,PROJECT=PRJ1,SITE=SITE1,WELL=W-100,WELLBORE=WB-101,SCENARIO=SC1,DATUM=D1,DATE=", calls[0]);
            // The PNG goes into the sample folder under a schematic_plot_ name, and the last
            // assertion checks that those files are gone after the export.
            Assert.Contains(",UNITS=2,PNG=" + sample.Folder + "/schematic_plot_", calls[0]);
            Assert.EndsWith(",LABELS=FALSE,BHA=False,SHOW_CEMENT=TRUE,", calls[0]);
            Assert.Contains("WELL=W-200", calls[1]);
            // The second row's argument list ends with BHA=True followed by an empty field.
            Assert.EndsWith(",BHA=True,,", calls[1]);
            Assert.Empty(Directory.GetFiles(sample.Folder, "schematic_plot_*"));
        }

        [Fact]
        public void Export_LeavesTheCompassPlotAtThePathInItsRow()
        {
            // A password that contains an apostrophe has to appear unchanged in the compass
            // command line.
            EdmConnectionInfo.SetConnectionString("EDM_TEST", "tester", "it's secret");
            XmlElement row = ExportRows("COMPASS_PLOT").Single();

            string plot = row.GetAttribute("plot");
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "compass_plot_"), plot);
            using (Image image = Image.FromFile(plot))
                Assert.True(image.Width > 0);
            // Compass takes slash switches and a semicolon-separated data list. The plot program
            // skips the leading kind word and finds output= to know where to write.
            Assert.Equal("compass /dsn EDM_TEST /uid tester /pwd it's secret /units 2 /data company=POL1;project=PRJ1;site=SITE1;well=W-100;wellbore=WB-101;design=SC1" +
                " /plot wpc=" + InstallFolder + @"Common Files\Templates\Compass\Standard.wpc;output=" + plot + ";quality=high", Calls("compass").Single());
            File.Delete(plot);
        }

        [Fact]
        public void Export_LeavesTheWallPlotAtThePathInItsRow()
        {
            XmlElement row = ExportRows("WALL_PLOT").Single();

            string plot = row.GetAttribute("plot");
            Assert.True(File.Exists(plot));
            // Wall plots take one /DSN= argument of comma-separated fields, with the row's date in
            // the current culture's short format and a template under the install folder.
            Assert.Equal("wall /DSN=EDM_TEST,USER=tester,PWD=secret,POLICY=POL1,PROJECT=PRJ1,SITE=SITE1,WELL=W-200,WELLBORE=WB-201,SCENARIO=SC2,DATUM=D2,DATE=" +
                new DateTime(2026, 4, 15).ToShortDateString() + ",UNITS=1,TEMPLATE=" + InstallFolder + @"Common Files\Templates\WallPlots\Casing.wpt,PNG=" + plot + ",", Calls("wall").Single());
            File.Delete(plot);
        }

        [Fact]
        public void ReportData_TurnsTheSchematicOfAHorizontalRow()
        {
            TableFilter filter = new TableFilter(sample.ReportFile, sample.TablesFile);
            filter.Load(false);
            ReportSchema schema = new ReportSchema(sample.SchemaFile);
            schema.Create(Path.Combine(sample.Root, "Common", "EDM.xsd"), filter);
            ReportData data = new ReportData(PlotData, filter, schema);

            Assert.True(data.Load());

            DataRow[] rows = data.ReportDataSet.Tables["SCHEMATIC_PLOT"].Rows.Cast<DataRow>().ToArray();
            using (Image vertical = Image.FromStream(new MemoryStream((byte[])rows[0]["plot"])))
            using (Image turned = Image.FromStream(new MemoryStream((byte[])rows[1]["plot"])))
            {
                // The first schematic is wider than tall. The horizontal row's picture has a
                // height equal to that width, as a quarter-turned image would.
                Assert.True(vertical.Width > vertical.Height);
                Assert.Equal(vertical.Width, turned.Height);
            }
            data.Dispose();
        }

        [Fact]
        public void SetEDMEnvironment_TakesTheInstallFolderFromTheRegistry()
        {
            // With no install folder in the registry, SetEDMEnvironment answers false and leaves
            // EDT_APPS as the constructor set it.
            Assert.False(SchematicGenerator.SetEDMEnvironment());
            Assert.Equal(InstallFolder, Environment.GetEnvironmentVariable("EDT_APPS"));
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SchematicGenerator.strEDTRegistryKey))
                    key.SetValue("InstallationFolder", InstallFolder.TrimEnd('/'));
                // Clearing EDT_APPS makes the export take the folder from the registry value
                // instead.
                Environment.SetEnvironmentVariable("EDT_APPS", null);

                XmlElement[] rows = ExportRows("SCHEMATIC_PLOT");

                // The registry path comes back with a backslash appended and is also set as
                // EDT_HOME. The working directory moves into Data Services, which Dispose undoes.
                Assert.Equal(InstallFolder.TrimEnd('/') + @"\", Environment.GetEnvironmentVariable("EDT_APPS"));
                Assert.Equal(InstallFolder.TrimEnd('/') + @"\", Environment.GetEnvironmentVariable("EDT_HOME"));
                Assert.Equal(Path.Combine(InstallFolder, "Common Files", "Data Services"), Environment.CurrentDirectory);
                Assert.All(rows, row => Assert.Matches(@"^\(\d+ bytes\)$", row.GetAttribute("plot")));
                Assert.Equal(2, Calls("schematic").Length);
            }
            finally
            {
                // Deleting the key keeps the first assertion of this test true on later runs.
                Registry.LocalMachine.DeleteSubKeyTree(SchematicGenerator.strEDTRegistryKey, false);
            }
        }
    }
}
