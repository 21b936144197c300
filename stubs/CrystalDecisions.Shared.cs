/*
 * Stand-in for the report engine's shared types (CrystalDecisions.Shared): the enums and option
 * classes that the report service sets and reads. Plain values, no behaviour of their own.
 */
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType { NoFormat, CrystalReport, RichText, WordForWindows, Excel, PortableDocFormat, TabSeperatedText }
    public enum ExportDestinationType { DiskFile }
    public enum AreaSectionKind { Detail }
    public enum OpenReportMethod { OpenReportByDefault, OpenReportByTempCopy }
    public enum PaperOrientation { Portrait, Landscape }
    public enum PaperSize { PaperLetter, PaperA4 }
    public enum PrinterDuplex { Default }
    public enum ReportObjectKind { PictureObject, SubreportObject }

    public class ExportOptions
    {
        public ExportFormatType ExportFormatType { get; set; }
        public ExportDestinationType ExportDestinationType { get; set; }
        public object DestinationOptions { get; set; }
        public object FormatOptions { get; set; }
    }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }

    public class ExcelFormatOptions
    {
        public bool ExcelUseConstantColumnWidth { get; set; }
        public AreaSectionKind ExcelAreaType { get; set; }
    }

    /// <summary>Page margins in twips.</summary>
    public struct PageMargins
    {
        public int leftMargin;
        public int topMargin;
        public int rightMargin;
        public int bottomMargin;
    }

    public class ReportPageRequestContext
    {
    }
}
