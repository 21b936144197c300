/*
 * Stand-in for the report designer runtime (CRAXDRT): opens a report definition of the report
 * engine stand-in's form (README.md) and answers its sections, report objects, subreports,
 * tables and fields with their use counts. Collections are 1-based, as in the runtime.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CRAXDRT
{
    public enum CRObjectKind { crPictureObject = 5, crSubreportObject = 6 }

    public class OneBasedCollection<T>
    {
        private List<T> items;

        internal OneBasedCollection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index - 1]; } }
    }

    public class ApplicationClass
    {
        public Report OpenReport(string filePath, object openMethod)
        {
            XmlDocument document = new XmlDocument();
            document.Load(filePath);
            return new Report(document.DocumentElement);
        }
    }

    public class Report
    {
        private XmlElement definition;

        internal Report(XmlElement definition)
        {
            this.definition = definition;
        }

        public Database Database { get { return new Database(definition); } }

        /// <summary>One section holding the report's pictures and subreports.</summary>
        public Sections Sections { get { return new Sections(new[] { new Section(definition) }); } }
    }

    public class Sections : OneBasedCollection<Section>
    {
        internal Sections(IEnumerable<Section> items) : base(items) { }
    }

    public class Section
    {
        private XmlElement definition;

        internal Section(XmlElement definition)
        {
            this.definition = definition;
        }

        public ReportObjects ReportObjects
        {
            get
            {
                // Only picture and subreport elements directly under the definition become
                // objects, and each picture carries just its kind. The runtime's ReportObjects
                // also hold the section's text, field, line and other objects.
                return new ReportObjects(definition.ChildNodes.OfType<XmlElement>()
                    .Where(element => element.Name == "picture" || element.Name == "subreport")
                    .Select(element => element.Name == "subreport" ? new SubreportObject(element) : new ReportObject(CRObjectKind.crPictureObject)));
            }
        }
    }

    public class ReportObjects : OneBasedCollection<ReportObject>
    {
        internal ReportObjects(IEnumerable<ReportObject> items) : base(items) { }
    }

    public class ReportObject
    {
        internal ReportObject(CRObjectKind kind)
        {
            Kind = kind;
        }

        public CRObjectKind Kind { get; private set; }
    }

    public interface ISubreportObject
    {
        string SubreportName { get; }
        Report OpenSubreport();
    }

    public class SubreportObject : ReportObject, ISubreportObject
    {
        private XmlElement subreport;

        internal SubreportObject(XmlElement subreport) : base(CRObjectKind.crSubreportObject)
        {
            this.subreport = subreport;
        }

        public string SubreportName { get { return subreport.GetAttribute("name"); } }

        public Report OpenSubreport()
        {
            return new Report(subreport);
        }
    }

    public class Database
    {
        private XmlElement definition;

        internal Database(XmlElement definition)
        {
            this.definition = definition;
        }

        public DatabaseTables Tables
        {
            get { return new DatabaseTables(definition.SelectNodes("table").OfType<XmlElement>().Select(table => new DatabaseTable(table))); }
        }
    }

    public class DatabaseTables : OneBasedCollection<DatabaseTable>
    {
        internal DatabaseTables(IEnumerable<DatabaseTable> items) : base(items) { }
    }

    public class DatabaseTable
    {
        private XmlElement table;

        internal DatabaseTable(XmlElement table)
        {
            this.table = table;
        }

        public string Name { get { return table.GetAttribute("name"); } }

        public IDatabaseFieldDefinitions Fields
        {
            get { return new IDatabaseFieldDefinitions(table.SelectNodes("field").OfType<XmlElement>().Select(field => new DatabaseFieldDefinitionClass(field))); }
        }
    }

    public class IDatabaseFieldDefinitions : OneBasedCollection<DatabaseFieldDefinitionClass>
    {
        internal IDatabaseFieldDefinitions(IEnumerable<DatabaseFieldDefinitionClass> items) : base(items) { }
    }

    public class DatabaseFieldDefinitionClass
    {
        private XmlElement field;

        internal DatabaseFieldDefinitionClass(XmlElement field)
        {
            this.field = field;
        }

        public string DatabaseFieldName { get { return field.GetAttribute("name"); } }
        public int UseCount { get { return int.Parse("0" + field.GetAttribute("uses")); } }
    }
}
