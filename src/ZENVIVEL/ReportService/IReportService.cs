/*
 * Interface with a fixed COM GUID; every operation takes a config file path, exporting adds data
 * and output files, and all return nothing.
 */
namespace ZENVIVEL.ReportService
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("C1609A90-B75F-4a32-84AB-754A1ED824BF")]
    public interface IReportService : IDisposable
    {
        void LoadReport(string configFile);
        void LoadReportAsync(string configFile);
        void UnloadReport(string configFile);
        void ExportReport(string configFile, string dataFile, string outputFile);
        void PreviewReport(string configFile, string dataFile);
        void GetTableListXml(string configFile);
    }
}
