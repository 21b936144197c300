/*
 * Stand-in for the report engine (CrystalDecisions.CrystalReports.Engine). A report definition
 * (.rpt) here is XML of this stand-in's own form (README.md): the tables the report declares with
 * their fields and how often each is used, table links, formulas, picture objects, subreports of
 * the same form and pages of fixed text. ReportDocument loads it, binds a DataSet, lays its pages
 * out as lines of text (RenderPages) and exports or prints those pages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CrystalDecisions.Shared;
using ReportStubs;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private const int LinesPerPage = 45;
        private XmlElement definition;
        private string filePath;
        private string name;
        private DataSet dataSet;
        private ReportDocument mainReport;

        public ReportDocument()
        {
            PrintOptions = new PrintOptions();
            ExportOptions = new ExportOptions();
        }

        public string Name { get { return name; } }
        public string FilePath { get { return filePath; } }
        public PrintOptions PrintOptions { get; private set; }
        public ExportOptions ExportOptions { get; private set; }
        public FormatEngine FormatEngine { get { return new FormatEngine(this); } }
        public Database Database { get { return new Database(Definition); } }
        public ReportDefinition ReportDefinition { get { return new ReportDefinition(this); } }
        public DataDefinition DataDefinition { get { return new DataDefinition(Definition); } }

        /// <summary>Throws once the document is closed, as the engine does.</summary>
        public bool IsLoaded { get { return Definition != null; } }

        internal XmlElement Definition
        {
            get
            {
                if (definition == null)
                    throw new InvalidOperationException("The report document is not loaded.");
                return definition;
            }
        }

        public void Load(string file)
        {
            Load(file, OpenReportMethod.OpenReportByDefault);
        }

        /// <summary>
        /// The open method is ignored, and the file itself is always read. The engine, given
        /// OpenReportByTempCopy, works on a temporary copy of the file instead.
        /// </summary>
        public void Load(string file, OpenReportMethod method)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            definition = document.DocumentElement;
            filePath = file;
            name = Path.GetFileNameWithoutExtension(file);
        }

        public ReportDocument OpenSubreport(string subreportName)
        {
            XmlElement sub = Definition.SelectSingleNode(".//subreport[@name=\"" + subreportName + "\"]") as XmlElement;
            if (sub == null)
                throw new ArgumentException("No subreport named " + subreportName);
            ReportDocument subreport = new ReportDocument();
            subreport.definition = sub;
            subreport.filePath = filePath;
            subreport.name = subreportName;
            subreport.mainReport = mainReport ?? this;
            return subreport;
        }

        public void SetDataSource(DataSet data)
        {
            dataSet = data;
        }

        public void Close()
        {
            definition = null;
            dataSet = null;
        }

        public void Dispose()
        {
            Close();
        }

        public void Export()
        {
            ExportToDisk(ExportOptions.ExportFormatType, ((DiskFileDestinationOptions)ExportOptions.DestinationOptions).DiskFileName);
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            List<List<string>> pages = RenderPages();
            // Every format here carries only the rendered text lines, not the formatted layout
            // (fonts, positions, graphics) that the engine exports.
            switch (formatType)
            {
                case ExportFormatType.PortableDocFormat:
                    WritePdf(pages, fileName);
                    break;
                case ExportFormatType.RichText:
                case ExportFormatType.WordForWindows:
                    WriteRtf(pages, fileName);
                    break;
                case ExportFormatType.CrystalReport:
                    WriteDefinitionWithData(fileName);
                    break;
                // Excel and tab-separated export both fall here and write the rendered lines as
                // plain text, tab between columns. For Excel, the engine writes a workbook
                // instead.
                default:
                    File.WriteAllLines(fileName, pages.SelectMany(page => page));
                    break;
            }
        }

        /// <summary>
        /// Prints pages startPage to endPage (0 and 0: all) to PrintOptions.PrinterName, on its paper,
        /// orientation and margins.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();
            if (!string.IsNullOrEmpty(PrintOptions.PrinterName))
                settings.PrinterName = PrintOptions.PrinterName;
            // PrintOptions.PrinterDuplex is never copied into these settings, while the engine
            // prints in the duplex mode that option names.
            settings.Copies = (short)Math.Max(1, nCopies);
            settings.Collate = collated;
            settings.DefaultPageSettings.Landscape = PrintOptions.PaperOrientation == PaperOrientation.Landscape;
            PageMargins margins = PrintOptions.PageMargins;
            settings.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(margins.leftMargin * 100 / 1440, margins.rightMargin * 100 / 1440, margins.topMargin * 100 / 1440, margins.bottomMargin * 100 / 1440);
            string paperName = PrintOptions.PaperSize == PaperSize.PaperA4 ? "A4" : "Letter";
            foreach (System.Drawing.Printing.PaperSize paper in settings.PaperSizes)
            {
                if (paper.PaperName == paperName)
                    settings.DefaultPageSettings.PaperSize = paper;
            }
            PagePrinter.Print(RenderPages(), settings, startPageN, endPageN);
        }

        /// <summary>
        /// Lays the report out as pages of text lines in the order the definition gives: a page
        /// element as it stands, and for each table the rows of the bound table of that name with
        /// the fields the report uses; subreports in place.
        /// </summary>
        internal List<List<string>> RenderPages()
        {
            List<List<string>> pages = new List<List<string>>();
            List<string> flow = new List<string>();
            RenderItems(Definition, pages, flow);
            Flush(pages, flow);
            if (pages.Count == 0)
                pages.Add(new List<string>());
            return pages;
        }

        private void RenderItems(XmlElement parent, List<List<string>> pages, List<string> flow)
        {
            foreach (XmlElement item in parent.ChildNodes.OfType<XmlElement>())
            {
                switch (item.Name)
                {
                    case "page":
                        Flush(pages, flow);
                        pages.Add(item.InnerText.Trim().Split('\n').Select(line => line.Trim()).ToList());
                        break;
                    case "table":
                        RenderTable(item, flow);
                        break;
                    case "picture":
                        flow.Add(string.Format("[picture {0} {1} x {2} at {3}]", item.GetAttribute("field"), item.GetAttribute("width"), item.GetAttribute("height"), item.GetAttribute("left")));
                        break;
                    case "subreport":
                        RenderItems(item, pages, flow);
                        break;
                }
            }
        }

        private void RenderTable(XmlElement table, List<string> flow)
        {
            string[] fields = UsedFields(table);
            DataTable data = BoundData == null ? null : BoundData.Tables[table.GetAttribute("name")];
            if (fields.Length == 0 || data == null)
                return;
            flow.Add(table.GetAttribute("name"));
            flow.Add(string.Join("\t", fields));
            foreach (DataRow row in data.Rows)
            {
                flow.Add(string.Join("\t", fields.Select(field => FieldText(row, field))));
            }
            flow.Add("");
        }

        private static string[] UsedFields(XmlElement table)
        {
            return table.SelectNodes("field").OfType<XmlElement>()
                .Where(field => int.Parse("0" + field.GetAttribute("uses")) > 0)
                .Select(field => field.GetAttribute("name")).ToArray();
        }

        private static string FieldText(DataRow row, string field)
        {
            if (!row.Table.Columns.Contains(field))
                return "";
            byte[] bytes = row[field] as byte[];
            return bytes != null ? "(" + bytes.Length + " bytes)" : row[field].ToString();
        }

        private DataSet BoundData
        {
            get { return mainReport != null ? mainReport.dataSet : dataSet; }
        }

        private static void Flush(List<List<string>> pages, List<string> flow)
        {
            for (int start = 0; start < flow.Count; start += LinesPerPage)
            {
                pages.Add(flow.Skip(start).Take(LinesPerPage).ToList());
            }
            flow.Clear();
        }

        private void WritePdf(List<List<string>> pages, string fileName)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            UglyToad.PdfPig.Content.PageSize size = PrintOptions.PaperSize == PaperSize.PaperA4 ? UglyToad.PdfPig.Content.PageSize.A4 : UglyToad.PdfPig.Content.PageSize.Letter;
            foreach (List<string> lines in pages)
            {
                PdfPageBuilder page = builder.AddPage(size, PrintOptions.PaperOrientation != PaperOrientation.Landscape);
                double y = page.PageSize.Height - 50;
                foreach (string line in lines)
                {
                    string text = new string(line.Replace("\t", "    ").Select(c => c < 127 ? c : '?').ToArray());
                    if (text.Trim().Length > 0)
                        page.AddText(text, 10, new PdfPoint(40, y), font);
                    y -= 14;
                }
            }
            File.WriteAllBytes(fileName, builder.Build());
        }

        private static void WriteRtf(List<List<string>> pages, string fileName)
        {
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20" + "\n");
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                    rtf.Append(@"\page" + "\n");
                foreach (string line in pages[i])
                {
                    string text = line.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}").Replace("\t", @"\tab ");
                    rtf.Append(text).Append(@"\par" + "\n");
                }
            }
            rtf.Append("}");
            File.WriteAllText(fileName, rtf.ToString());
        }

        /// <summary>Writes the definition with the rows of the bound data that its tables use.</summary>
        private void WriteDefinitionWithData(string fileName)
        {
            XmlDocument output = new XmlDocument();
            output.AppendChild(output.ImportNode(Definition, true));
            XmlElement saved = output.CreateElement("saved_data");
            output.DocumentElement.AppendChild(saved);
            foreach (XmlElement table in Definition.SelectNodes("descendant-or-self::table").OfType<XmlElement>())
            {
                DataTable data = BoundData == null ? null : BoundData.Tables[table.GetAttribute("name")];
                if (data == null)
                    continue;
                foreach (DataRow row in data.Rows)
                {
                    XmlElement savedRow = output.CreateElement(data.TableName);
                    foreach (string field in UsedFields(table))
                        savedRow.SetAttribute(field, FieldText(row, field));
                    saved.AppendChild(savedRow);
                }
            }
            output.Save(fileName);
        }
    }

    public class FormatEngine
    {
        private ReportDocument report;

        internal FormatEngine(ReportDocument report)
        {
            this.report = report;
        }

        public int GetLastPageNumber(ReportPageRequestContext context)
        {
            return report.RenderPages().Count;
        }
    }

    /// <summary>Paper, printer and margins (in twips) for printing.</summary>
    public class PrintOptions
    {
        private PageMargins margins = new PageMargins { leftMargin = 720, topMargin = 720, rightMargin = 720, bottomMargin = 720 };

        public PaperOrientation PaperOrientation { get; set; }
        public PaperSize PaperSize { get; set; }
        public PrinterDuplex PrinterDuplex { get; set; }
        public string PrinterName { get; set; }
        public PageMargins PageMargins { get { return margins; } }

        public int PageContentWidth
        {
            // The widths are those of Letter paper even when PaperSize is PaperA4, unlike the
            // engine, which measures the chosen paper. With default margins in portrait: 12240 -
            // 720 - 720 = 10800 twips.
            get { return (PaperOrientation == PaperOrientation.Landscape ? 15840 : 12240) - margins.leftMargin - margins.rightMargin; }
        }

        public int PageContentHeight
        {
            get { return (PaperOrientation == PaperOrientation.Landscape ? 12240 : 15840) - margins.topMargin - margins.bottomMargin; }
        }

        public void ApplyPageMargins(PageMargins pageMargins)
        {
            margins = pageMargins;
        }
    }

    public class Database
    {
        private XmlElement definition;

        internal Database(XmlElement definition)
        {
            this.definition = definition;
        }

        public Tables Tables
        {
            get
            {
                Tables tables = new Tables();
                foreach (XmlElement table in definition.SelectNodes("table"))
                    tables.Add(new Table(table));
                return tables;
            }
        }

        public TableLinks Links
        {
            get
            {
                TableLinks links = new TableLinks();
                foreach (XmlElement link in definition.SelectNodes("link"))
                    links.Add(new TableLink(link));
                return links;
            }
        }
    }

    public class Tables : List<Table> { }
    public class TableLinks : List<TableLink> { }
    public class DatabaseFieldDefinitions : List<DatabaseFieldDefinition> { }
    public class SCRCollection : List<ReportObject> { }
    public class ReportObjects : SCRCollection { }
    public class FormulaFieldDefinitions : List<FormulaFieldDefinition> { }

    public class Table
    {
        private XmlElement table;

        internal Table(XmlElement table)
        {
            this.table = table;
        }

        public string Name { get { return table.GetAttribute("name"); } }

        public DatabaseFieldDefinitions Fields
        {
            get
            {
                DatabaseFieldDefinitions fields = new DatabaseFieldDefinitions();
                foreach (XmlElement field in table.SelectNodes("field"))
                    fields.Add(new DatabaseFieldDefinition(Name + "." + field.GetAttribute("name")));
                return fields;
            }
        }
    }

    /// <summary>A link between two tables: from="table.field" to="table.field".</summary>
    public class TableLink
    {
        private XmlElement link;

        internal TableLink(XmlElement link)
        {
            this.link = link;
        }

        public DatabaseFieldDefinitions SourceFields
        {
            // Each link here has exactly one source and one destination field, while the engine's
            // links can join tables on several field pairs.
            get { return new DatabaseFieldDefinitions { new DatabaseFieldDefinition(link.GetAttribute("from")) }; }
        }

        public DatabaseFieldDefinitions DestinationFields
        {
            get { return new DatabaseFieldDefinitions { new DatabaseFieldDefinition(link.GetAttribute("to")) }; }
        }
    }

    public class DatabaseFieldDefinition
    {
        private string qualifiedName;

        internal DatabaseFieldDefinition(string qualifiedName)
        {
            this.qualifiedName = qualifiedName;
        }

        public string TableName { get { return qualifiedName.Substring(0, qualifiedName.IndexOf('.')); } }
        public string Name { get { return qualifiedName.Substring(qualifiedName.IndexOf('.') + 1); } }
        public string FormulaName { get { return "{" + qualifiedName + "}"; } }
    }

    public class ReportDefinition
    {
        private ReportDocument report;

        internal ReportDefinition(ReportDocument report)
        {
            this.report = report;
        }

        public ReportObjects ReportObjects
        {
            get
            {
                ReportObjects objects = new ReportObjects();
                // Only picture and subreport elements directly under the definition are returned.
                // The engine's ReportObjects also include text, field, line, box and other objects
                // from every section.
                foreach (XmlElement element in report.Definition.ChildNodes.OfType<XmlElement>())
                {
                    if (element.Name == "picture")
                        objects.Add(new BlobFieldObject(element));
                    else if (element.Name == "subreport")
                        objects.Add(new SubreportObject(element, report));
                }
                return objects;
            }
        }
    }

    public class ReportObject
    {
        protected XmlElement element;

        internal ReportObject(XmlElement element, ReportObjectKind kind)
        {
            this.element = element;
            Kind = kind;
        }

        public ReportObjectKind Kind { get; private set; }
        public int Width { get { return Size("width"); } set { element.SetAttribute("width", value.ToString()); } }
        public int Height { get { return Size("height"); } set { element.SetAttribute("height", value.ToString()); } }
        public int Left { get { return Size("left"); } set { element.SetAttribute("left", value.ToString()); } }

        private int Size(string attribute)
        {
            return int.Parse("0" + element.GetAttribute(attribute));
        }
    }

    /// <summary>A picture object showing a field: field="table.field".</summary>
    public class BlobFieldObject : ReportObject
    {
        internal BlobFieldObject(XmlElement element) : base(element, ReportObjectKind.PictureObject) { }

        public DatabaseFieldDefinition DataSource
        {
            get { return new DatabaseFieldDefinition(element.GetAttribute("field")); }
        }
    }

    public class SubreportObject : ReportObject
    {
        private ReportDocument report;

        internal SubreportObject(XmlElement element, ReportDocument report) : base(element, ReportObjectKind.SubreportObject)
        {
            this.report = report;
        }

        public string SubreportName { get { return element.GetAttribute("name"); } }

        public ReportDocument OpenSubreport(string subreportName)
        {
            return report.OpenSubreport(subreportName);
        }
    }

    public class DataDefinition
    {
        private XmlElement definition;

        internal DataDefinition(XmlElement definition)
        {
            this.definition = definition;
        }

        public FormulaFieldDefinitions FormulaFields
        {
            get
            {
                FormulaFieldDefinitions formulas = new FormulaFieldDefinitions();
                foreach (XmlElement formula in definition.SelectNodes("formula"))
                    formulas.Add(new FormulaFieldDefinition(formula));
                return formulas;
            }
        }
    }

    public class FormulaFieldDefinition
    {
        private XmlElement formula;

        internal FormulaFieldDefinition(XmlElement formula)
        {
            this.formula = formula;
        }

        public string Name { get { return formula.GetAttribute("name"); } }
        public string Text { get { return formula.InnerText; } set { formula.InnerText = value; } }
    }
}
