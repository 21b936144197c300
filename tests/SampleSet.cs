/*
 * Gives each test its own copy of the example OutputReports tree in a temporary folder and deletes
 * it on Dispose. The constructor copies the tree and rewrites "example/OutputReports/" in every
 * *Data.xml so paths in the data point into the copy. The properties name the OpenWells AFE vs
 * Actual sample files inside that copy. Generated Tables.xml and Filtered.xsd files are not
 * copied, so tests begin without them.
 */
using System;
using System.IO;

namespace ReportService.Tests
{
    /// <summary>A copy of example/OutputReports in a temp folder, its data pointing at its own logos.</summary>
    public sealed class SampleSet : IDisposable
    {
        /// <summary>
        /// Found once per test run by searching upward from the test binaries.
        /// </summary>
        public static readonly string RepositoryRoot = FindRoot();

        public SampleSet()
        {
            // Each set gets a unique rs-GUID parent folder, with OutputReports directly inside it.
            Root = Path.Combine(Path.GetTempPath(), "rs-" + Guid.NewGuid().ToString("N"), "OutputReports");
            Copy(Path.Combine(RepositoryRoot, "example", "OutputReports"), Root);
            // Data files are found in every subfolder; each keeps its name but refers to the
            // copied tree.
            foreach (string data in Directory.GetFiles(Root, "*Data.xml", SearchOption.AllDirectories))
                File.WriteAllText(data, File.ReadAllText(data).Replace("example/OutputReports/", Root + "/"));
        }

        public string Root { get; private set; }
        public string Folder { get { return Path.Combine(Root, "OpenWells"); } }
        public string Config { get { return Path.Combine(Folder, "AFEvsActual.config"); } }
        public string Data { get { return Path.Combine(Folder, "AFEvsActualData.xml"); } }
        public string ReportFile { get { return Path.Combine(Folder, "OpenWellsMultiWellEventAFEvsActualReport.rpt"); } }
        public string TablesFile { get { return Path.Combine(Folder, "OpenWellsMultiWellEventAFEvsActualReportTables.xml"); } }
        public string SchemaFile { get { return Path.Combine(Folder, "OpenWellsMultiWellEventAFEvsActualReportFiltered.xsd"); } }

        /// <summary>A copy of the data file (the viewers delete the file they are given).</summary>
        public string DataCopy()
        {
            // A GUID name keeps copies from colliding when one test previews more than once.
            string copy = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(Data, copy);
            return copy;
        }

        public void Dispose()
        {
            // The whole GUID parent is removed; an IOException is swallowed so cleanup cannot fail
            // a test.
            try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                // Files ending in Tables.xml or Filtered.xsd are skipped at every level.
                if (!file.EndsWith("Tables.xml") && !file.EndsWith("Filtered.xsd"))
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            // Recurses into each subfolder, recreating it under the target.
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks to parent folders until one holds example/OutputReports; if none does, the
            // root's parent is null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "example", "OutputReports")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
