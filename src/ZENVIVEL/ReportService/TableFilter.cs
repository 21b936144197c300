/*
 * Builds and caches an XML list of the tables and columns a Crystal report uses, kept in a filter
 * file shaped as a database root holding table elements with column children, each carrying a name
 * attribute. Load reuses that file when it exists and otherwise calls Create. Create opens the
 * report twice, once through CrystalReportFile and once as a ReportDocument, and gathers fields
 * from table links, table fields and each subreport. It then prunes columns against a schema when
 * one applies, saves the list and copies the report's file times onto it. The query methods call
 * Load(false) first, so the list is built lazily on the first query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using ZENVIVEL.LogService;
using System.Collections;

namespace ZENVIVEL.ReportService
{
    public class TableFilter
    {
        #region variables
        /// <summary>
        /// Path of the XML filter file that Load reads and Create writes.
        /// </summary>
        private string fileName;
        private string reportFileName;
        /// <summary>
        /// Schema consulted by FilterTableListBySchema; while it is empty, no pruning happens.
        /// </summary>
        private string schemaFileName = string.Empty;
        /// <summary>
        /// Set only inside Create; the used-field overload of AddTableColumns asks it which fields
        /// each table uses.
        /// </summary>
        private CrystalReportFile crystalReportFile;
        /// <summary>
        /// Cached table/column document; null means nothing has been loaded or created yet, which
        /// is exactly what Loaded reports.
        /// </summary>
        private XmlDocument xmlDocumentTablesColumns;

        /// <summary>
        /// Table and column that IsSingleMetaDataTableUsed looks for.
        /// </summary>
        private readonly string FromAppTableName = "from_app";
        private readonly string MetaDataFileColumnName = "meta_data_file";
        #endregion

        #region construction and destruction
        public TableFilter(string reportFile, string tableFilterFile)
        {
            reportFileName = reportFile;
            fileName = tableFilterFile;
        }
        #endregion

        #region properties
        public string ReportFile
        {
            get { return reportFileName; }
        }
        public string SchemaFile
        {
            get { return schemaFileName; }
        }
        public string FilterFile
        {
            get { return fileName; }
        }
        public bool Loaded
        {
            get { return (xmlDocumentTablesColumns != null); }
        }
        public string XmlData
        {
            get 
            {
                // Before any Load or Create this yields an empty string, not null.
                if (xmlDocumentTablesColumns != null)
                    return xmlDocumentTablesColumns.OuterXml;
                else
                    return "";
            }
        }
        #endregion

        #region public methods
        // load will first determine if specified file (tableFilterFile) exists
        // if so, it will load that file; else, it will create a new file
        public bool Load(bool refresh)
        {
            if (File.Exists(fileName))
            {
                // An existing filter file is reread only when refresh is true or nothing is cached
                // yet, so repeated Load(false) calls touch the disk once.
                if (refresh || xmlDocumentTablesColumns == null)
                {
                    xmlDocumentTablesColumns = new XmlDocument();
                    xmlDocumentTablesColumns.Load(fileName);
                }

                return true;
            }

            // With no filter file the list is rebuilt from the report; Create throws
            // FileNotFoundException if the report file is missing as well.
            return Create();
        }
        // create a new file by walking through each table in the report
        public bool Create()
        {
            Logger.Write("Begin create table file", Logger.LogLevel.DEBUG, this.GetType());

            if (!File.Exists(ReportFile))
            {
                throw new FileNotFoundException("rpt file doesn't exist", ReportFile);
            }

            // this class provides the ability to report on the report file itself
            // (i.e. names of tables and fields in the report file)
            crystalReportFile = new CrystalReportFile(ReportFile);
            // LoadReport must run before AddTablesAndColumns, because the used-field overload of
            // AddTableColumns queries crystalReportFile.
            crystalReportFile.LoadReport();
            Logger.Write("After CrystalReportFile.LoadReport", Logger.LogLevel.DEBUG, this.GetType());

            // create xml file for listing tables and fields
            xmlDocumentTablesColumns = new XmlDocument();
            // AddTableColumn appends under DocumentElement, so this root must exist before any
            // field is added.
            xmlDocumentTablesColumns.LoadXml("<database/>");
            // this class does the work
            ReportDocument reportDocument = new ReportDocument();
            reportDocument.Load(ReportFile); 
            Logger.Write("After ReportDocument.Load", Logger.LogLevel.DEBUG, this.GetType());

            // Collects the main report's fields; AddTableColumn merges any duplicates that later
            // passes add.
            AddTablesAndColumns(ref reportDocument, ref xmlDocumentTablesColumns);
            Logger.Write("After AddTablesAndColumns", Logger.LogLevel.DEBUG, this.GetType());

            // If the Crystal Report has subreports, the above loop will only 
            // capture the columns named in the main report.

            // So we will go through the report objects, to find any subreports.   
            // And get a list of table columns from there.
            CrystalDecisions.CrystalReports.Engine.ReportObjects reportObjects = reportDocument.ReportDefinition.ReportObjects;
            Logger.Write("reportObjects size is " + reportObjects.Count, Logger.LogLevel.DEBUG, this.GetType());
            for (int i=0; i < reportObjects.Count; i++)
            {
                ReportObject currReportObject = reportObjects[i];
                if (currReportObject.Kind == ReportObjectKind.SubreportObject)
                {
                    SubreportObject subReportObject = (SubreportObject)currReportObject;
                    // Each subreport is opened as its own ReportDocument and merged into the same
                    // XML, so a table used in several reports appears once with the union of its
                    // columns.
                    ReportDocument doc = subReportObject.OpenSubreport(subReportObject.SubreportName);
                    AddTablesAndColumns(ref doc, ref xmlDocumentTablesColumns);
                }
            }

            // Closed only after the subreport loop, which still reads from this document's
            // definition.
            reportDocument.Close();
            reportDocument = null;

            // Pruning runs before Save, so the saved file holds only schema-listed columns
            // whenever a schema applies.
            FilterTableListBySchema();

            xmlDocumentTablesColumns.Save(fileName);

            // set file time to that of the report (used to synchronize reports)
            DateTime create = File.GetCreationTime(ReportFile);
            DateTime lastWrite = File.GetLastWriteTime(ReportFile);

            // Set after Save, which would otherwise leave the current time on the filter file.
            File.SetCreationTime(fileName, create);
            File.SetLastWriteTime(fileName, lastWrite);

            return true;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Loads only when nothing is cached, then checks whether column meta_data_file of table
        /// from_app is in the list.
        /// </summary>
        public bool IsSingleMetaDataTableUsed()
        {   //--------create the file
            if (!Loaded)
            {
                Load(false);
            }
            return IsTableColumnUsed(FromAppTableName, MetaDataFileColumnName);
        }
        /// <summary>
        /// Check the complexType sequence in schema and remove tables and fields not found in there.
        /// </summary>
        void FilterTableListBySchema()
        {
            try
            {
                // Pruning applies only when a schema path is set and ends, ignoring case, in
                // wellplan.xsd; any other schema leaves the list unchanged.
                if (!string.IsNullOrEmpty(this.schemaFileName))
                {
                    //in ver 5, only wellplan schema is modified to remove out all unused tables and fields
                    if (this.schemaFileName.ToLower().EndsWith("wellplan.xsd"))
                    {
                        XmlDocument schemaDoc = new XmlDocument();
                        schemaDoc.Load(this.schemaFileName);

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(schemaDoc.NameTable);
                        nsmgr.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");


                        IList fieldsInSchema = new ArrayList();
                        // Matches the top-level sequence elements named from_app, CDDM_LOGOS,
                        // CDDM_PLOTS and SCHEMATIC_PLOT, plus every named element in the choice of
                        // the metadata and data elements; each match counts as one table.
                        XmlNodeList elements = schemaDoc.SelectNodes(@"/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='from_app']
                            |/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='CDDM_LOGOS']
                            |/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='CDDM_PLOTS']
                            |/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='SCHEMATIC_PLOT']
                            |/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='metadata']/xs:complexType/xs:choice/xs:element[@name]
                            |/xs:schema/xs:element/xs:complexType/xs:sequence/xs:element[@name='data']/xs:complexType/xs:choice/xs:element[@name]", nsmgr);

                        foreach (XmlElement element in elements)
                        {
                            string tableName = element.Attributes["name"].Value;

                            // Every named descendant below a table element counts as a field,
                            // stored as table.field; e.g. element from_app with a child named
                            // meta_data_file gives "from_app.meta_data_file".
                            XmlNodeList fieldElements = element.SelectNodes("*//*[@name]");
                            foreach (XmlElement fieldElement in fieldElements)
                            {
                                string field = fieldElement.Attributes["name"].Value;
                                fieldsInSchema.Add(tableName + "." + field);
                            }
                        }

                        //now go through the xmlDocumentTablesColumns to remove tables and fields not in this schema

                        XmlElement rootElement = xmlDocumentTablesColumns.DocumentElement;
                        IList<XmlElement> unusedFields = new List<XmlElement>();
                        // Only columns are removed: a table whose columns all fail the check stays
                        // in the list, possibly empty, and tables recorded without columns are
                        // kept as they are.
                        foreach (XmlElement tableElement in rootElement.GetElementsByTagName("table"))
                        {
                            string tableName = tableElement.Attributes["name"].Value;
                            foreach (XmlElement fieldElement in tableElement.GetElementsByTagName("column"))
                            {
                                string fieldName = fieldElement.Attributes["name"].Value;
                                if (!fieldsInSchema.Contains(tableName + "." + fieldName))
                                {
                                    // Removal is deferred because GetElementsByTagName returns a
                                    // live list, and removing children while enumerating it would
                                    // change the sequence being iterated.
                                    unusedFields.Add(fieldElement);
                                }
                            }

                            foreach (XmlNode unusedField in unusedFields)
                            {
                                tableElement.RemoveChild(unusedField);
                            }
                            // Cleared per table, because RemoveChild must be called on each
                            // column's own parent table.
                            unusedFields.Clear();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // A failure, such as a missing or malformed schema file, is logged at DEBUG and
                // not rethrown, so Create still saves the list, pruned as far as the loop got.
                Logger.Write("ReportData FilterTableListBySchema:" + ex.Message, Logger.LogLevel.DEBUG, this.GetType());
            }
        }
        private void AddTablesAndColumns(ref ReportDocument rpt, ref XmlDocument xmlDoc)
        {
            // Link fields skip the crystalReportFile check: both ends of every table link count as
            // used, whether or not a report object shows them.
            foreach (TableLink tableLink in rpt.Database.Links)
            {
                // add table and columns from table links
                AddTableColumns(tableLink.DestinationFields, ref xmlDoc, TableListOptions.AllTablesAndFields);
                AddTableColumns(tableLink.SourceFields, ref xmlDoc, TableListOptions.AllTablesAndFields);
            }

            // Only the table pass is guarded here; an exception while enumerating Links propagates
            // to Create.
            try
            {
                foreach (Table t in rpt.Database.Tables)
                {
                    // add table and columns from tables
                    AddTableColumns(ref rpt, t.Fields, ref xmlDoc, TableListOptions.UsedTablesAndFields);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Exception in AddTablesAndColumns:" + ex.Message, Logger.LogLevel.ERROR, this.GetType());
            }
        }


        /// <summary>
        /// Adds every field of one link end; any option other than AllTablesAndFields adds nothing.
        /// </summary>
        private void AddTableColumns(DatabaseFieldDefinitions fields, ref XmlDocument xmlDoc, TableListOptions tlo)
        {
            try
            {
                if (tlo == TableListOptions.AllTablesAndFields)
                {
                    for (int col = 0; col < fields.Count; col++)
                    {
                        AddTableColumn(ref xmlDoc, fields[col].TableName, fields[col].Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Exception in AddTableColumns:" + ex.Message, Logger.LogLevel.ERROR, this.GetType());
            }
        }

        /// <summary>
        /// Adds only the fields that crystalReportFile reports as used by this table in this report
        /// or subreport.
        /// </summary>
        private void AddTableColumns(ref ReportDocument rpt, DatabaseFieldDefinitions fields, ref XmlDocument xmlDoc, TableListOptions tlo)
        {
            try
            {
                if (tlo == TableListOptions.UsedTablesAndFields)
                {
                    if (fields.Count > 0)
                    {
                        // note: all records in fields have same table name, since they come from Table.Fields
                        string tableName = fields[0].TableName;
                        string reportName;
                        // An empty Name falls back to the report file name without extension, e.g.
                        // Plan.rpt gives Plan, as the key for GetFieldsUsed; a non-empty Name is
                        // used as it stands.
                        if (rpt.Name.Length == 0)
                        {
                            reportName = Path.GetFileNameWithoutExtension(this.ReportFile);
                        }
                        else
                        {
                            reportName = rpt.Name;
                        }
                        if (tableName.Length > 0)
                        {
                            string[] recordsUsed = crystalReportFile.GetFieldsUsed(reportName, tableName);
                            // A null result adds nothing; an empty array still records the table
                            // with no columns, so IsTableUsed returns true for it.
                            if (recordsUsed != null)
                            {
                                if (recordsUsed.Length == 0)
                                {
                                    // add table name only
                                    AddTableColumn(ref xmlDoc, tableName, null);
                                }
                                else
                                {
                                    for (int i = 0; i < recordsUsed.Length; i++)
                                    {
                                        AddTableColumn(ref xmlDoc, tableName, recordsUsed[i]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged at DEBUG and the table is skipped, while the remaining
                // tables are still processed.
                Logger.Write("Exception in AddTableColumns2:" + ex.Message, Logger.LogLevel.DEBUG, this.GetType());
            }
        }

        /// <summary>
        /// Looks up the table and the column by name before creating them, so repeated calls from
        /// links, tables and subreports never duplicate nodes; a null or empty column records the
        /// table alone.
        /// </summary>
        private void AddTableColumn(ref XmlDocument xmlDoc, string table, string column)
        {
            XmlNode tableNode =
                xmlDoc.DocumentElement.SelectSingleNode("table[@name=\"" + table + "\"]");
            if (tableNode == null)
            {
                tableNode = xmlDoc.CreateElement("table");
                ((XmlElement)tableNode).SetAttribute("name", table);
                xmlDoc.DocumentElement.AppendChild(tableNode);
            }
            if (!string.IsNullOrEmpty(column))
            {
                XmlNode columnNode = tableNode.SelectSingleNode("column[@name=\"" + column + "\"]");
                if (columnNode == null)
                {
                    columnNode = xmlDoc.CreateElement("column");
                    ((XmlElement)columnNode).SetAttribute("name", column);
                    tableNode.AppendChild(columnNode);
                }
            }
        }

        /// <summary>
        /// Load(false) may build and save the filter file from the report on the first call;
        /// afterwards only the cached document is searched.
        /// </summary>
        internal bool IsTableUsed(string table)
        {
            Load(false);

            XmlNode tableNode =
                xmlDocumentTablesColumns.DocumentElement.SelectSingleNode("table[@name=\"" + table + "\"]");
            return (tableNode != null);
        }
        /// <summary>
        /// Same lazy load as IsTableUsed; true only if this column sits under a table of that name.
        /// </summary>
        internal bool IsTableColumnUsed(string table, string column)
        {
            Load(false);

            XmlNode columnNode =
                xmlDocumentTablesColumns.DocumentElement.SelectSingleNode("table[@name=\"" + table + "\"]/column[@name=\"" + column + "\"]");
            return (columnNode != null);
        }
        #endregion
    }
}
