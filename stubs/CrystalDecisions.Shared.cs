/*
 * Stand-in for the report engine's shared types (CrystalDecisions.Shared): the enums and option
 * classes that the report service sets and reads. Plain values, no behaviour of their own.
 */
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType { NoFormat, CrystalReport, RichText, WordForWindows, Excel, PortableDocFormat, TabSeperatedText }
    public enum ExportDestinationType { NoDestination, DiskFile }
    public enum AreaSectionKind { WholeReport, Detail }
    public enum OpenReportMethod { OpenReportByDefault, OpenReportByTempCopy }
    public enum PaperOrientation { DefaultPaperOrientation, Portrait, Landscape }
    public enum PaperSize { DefaultPaperSize, PaperLetter, PaperA4 }
    public enum PrinterDuplex { Default, Simplex, Horizontal, Vertical }
    public enum ReportObjectKind { TextObject, FieldObject, PictureObject, SubreportObject }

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
