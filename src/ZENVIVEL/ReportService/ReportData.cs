/*
 * Loads an XML report data file into a DataSet for a report engine, shaped by a ReportSchema and
 * trimmed by a TableFilter. Load drives the whole path. InitXmlSchema builds the DataSet, and
 * CreateMetaDataTable can flatten per-field metadata attributes into meta_data elements and write
 * them to a temp file. FilterXmlData then drops unused metadata tables and attributes, and the XML
 * is read into the DataSet. After that, LoadImages copies logo and plot image bytes named in the
 * from_app row, every report_id column is set to "1", and schematic, compass and wall plots are
 * produced through EdmReportService jobs. Dispose releases the DataSet and deletes the temp
 * metadata file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using ZENVIVEL.LogService;

namespace ZENVIVEL.ReportService
{
    /// <summary>
    /// Owns the DataSet and the temp metadata file. Construct it, call Load, then read
    /// ReportDataSet or call HasImage, and call Dispose last.
    /// </summary>
    public class ReportData : IDisposable
    {
        #region constant

        /// <summary>
        /// Table, column and attribute names matched in the XML and the DataSet. from_app is read
        /// as a single row of values supplied by the application, including image file paths.
        /// </summary>
        private readonly string FromAppTableName = "from_app";
        private readonly string ReportTableName = "report";
        private readonly string MetaDataTableName = "meta_data";
        private readonly string ReportIdColumnName = "report_id";
        /// <summary>
        /// Written into every report_id column after loading, so all tables share one key value.
        /// </summary>
        private readonly string ReportIdDefaultValue = "1";
        private readonly string LogosTableName = "CDDM_LOGOS";
        private readonly string PlotsTableName = "CDDM_PLOTS";
        private readonly string LeftLogoName = "left_logo";
        private readonly string RightLogoName = "right_logo";
        /// <summary>
        /// Name of the element added under /report/from_app to carry the temp metadata file path.
        /// </summary>
        private readonly string MetaDataFileColumnName = "meta_data_file";
        /// <summary>
        /// Attribute names of a meta_data element; they match the columns InitXmlSchema gives the
        /// meta_data table.
        /// </summary>
        private readonly string AttriField = "field";
        private readonly string AttriTable = "table";
        private readonly string AttriMeasureId = "measure_id";
        private readonly string AttriPrecision = "precision";
        private readonly string AttriDecimalPlaces = "decimal_places";
        private readonly string AttriUnitLabel = "unit_label";
        private readonly string AttriLabel = "label";

        #endregion

        #region Member declarations
        /// <summary>
        /// Path of the temp metadata XML written by CreateMetaDataTable, and empty until then.
        /// Dispose deletes the file only when this is set and the file exists.
        /// </summary>
        string tempMetaFile = String.Empty;
        private string fileName;
        /// <summary>
        /// Null until Load runs InitXmlSchema. HasImage returns -5 and LoadImage returns false
        /// while it is null.
        /// </summary>
        private DataSet dataSet;
        private TableFilter tableFilterFile;
        private ReportSchema schemaFile;
        private bool isOrientationVertical;
        #endregion
        /// <summary>
        /// EDTData Construction function 
        /// </summary>
        /// <param name="fileName">EDT Data XML file path name</param>
        /// <param name="tableFilterFile">Table Filter for maximum edt data</param>
        /// <param name="schemaFile">Schema file for EDTData xml</param>
        public ReportData(string fileName, TableFilter tableFilterFile, ReportSchema schemaFile)
        {

            // Each argument is stored and then checked. An empty file name or a null filter or
            // schema throws a plain Exception, so no instance exists without all three.
            this.fileName = fileName;
            if (String.IsNullOrEmpty(fileName))
            {
                throw new Exception("Data file name can't be empty");

            }

            this.tableFilterFile = tableFilterFile;
            if (this.tableFilterFile == null)
            {
                throw new Exception("Table Filter File can't be null");
            }

            this.schemaFile = schemaFile;
            if (this.schemaFile == null)
            {
                throw new Exception("Schema File can't be null");
            }
        }

        #region properties
        /// <summary>
        /// Read-only property of edt data file
        /// </summary>
        public string FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Read-only property of edt dataset
        /// </summary>
        public DataSet ReportDataSet
        {
            get { return dataSet; }
        }
        #endregion

        /// <summary>
        /// Release resource when object destroy
        /// </summary>
        public void Dispose()
        {
            // Clear empties every table before Dispose. Setting the field to null makes a second
            // Dispose call skip this block.
            if (dataSet != null)
            {
                dataSet.Clear();
                dataSet.Dispose();
                dataSet = null;
            }

            // The temp file exists only if Load ran CreateMetaDataTable. Any reader of the
            // meta_data_file path must be done with it before Dispose deletes it.
            if (!string.IsNullOrEmpty(tempMetaFile) && File.Exists(tempMetaFile))
            {
                File.Delete(tempMetaFile);
            }
        }
        /// <summary>
        /// Load edt data from xml
        /// </summary>
        public bool Load()
        {
            // Any exception from any step is logged and turned into false, so callers only see the
            // boolean. A failure partway leaves dataSet partly filled.
            try
            {
                // init dataset schema
                InitXmlSchema();

                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);

                // Metadata flattening works on the raw XML before filtering, so the meta_data
                // elements it appends exist when FilterXmlData runs. FilterNodeXmlData skips
                // elements named meta_data, so they survive the filter.
                if (tableFilterFile.IsSingleMetaDataTableUsed())
                {
                    CreateMetaDataTable(ref doc);
                }

                // Strict mode: element and attribute names are checked against the TableFilter as
                // they stand, with no md_ prefix or suffix stripping.
                FilterXmlData(ref doc, true);

                using (XmlNodeReader xmlNodeReader = new XmlNodeReader(doc))
                {
                    // Reads the filtered document in place through a node reader, so the edited
                    // XmlDocument goes straight into the DataSet.
                    dataSet.ReadXml(xmlNodeReader);
                    xmlNodeReader.Close();
                }

                // Load images
                LoadImages();

                // important for Crystal Report
                if (dataSet.Tables.Contains(ReportTableName))
                {
                    // Guarded by table, column and row checks, so a missing or empty report table
                    // leaves nothing to set.
                    DataTable reportTable = dataSet.Tables[ReportTableName];
                    if (reportTable.Columns.Contains(ReportIdColumnName))
                    {
                        if (reportTable.Rows.Count > 0)
                        {
                            reportTable.Rows[0][ReportIdColumnName] = ReportIdDefaultValue;
                        }
                    }
                }

                // Every table with a report_id column gets the same value in every row, giving the
                // report one common key across tables. For example, rows holding report_id 7 and 9
                // both become "1".
                foreach (DataTable table in dataSet.Tables)
                {
                    if (table.Columns.Contains(ReportIdColumnName))
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            row[ReportIdColumnName] = ReportIdDefaultValue;
                        }
                    }
                }

                // Plots are generated after images are loaded and keys are set. Each Find method
                // returns false without doing any work when its table is missing or empty, and the
                // two timestamps bracket only plot generation for the debug log.
                DateTime st1 = System.DateTime.Now;
                FindSchematicPlots();
                FindCompassPlots();
                FindWallPlots();
                DateTime st2 = System.DateTime.Now;

                Logger.Write("Total find plots time:" + (st2 - st1).TotalMilliseconds + " ms", Logger.LogLevel.DEBUG, this.GetType());

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without a stack trace.
                Logger.Write(ex.Message + " in ReportData.Load", Logger.LogLevel.ERROR, this.GetType());
                return false;
            }


            return true;
        }

        /// <summary>
        /// Get image specified by table and image column from edt data
        /// </summary>
        /// <param name="table">image table</param>
        /// <param name="imageName">image column</param>
        /// <param name="image">if found image,view image here</param>
        public int HasImage(string table, string imageName, out Image image)
        {
            // Return codes, checked in this order: -1 means the filter does not use the column, -5
            // means not loaded, -2 means no from_app row or column, -3 means no image table, -4
            // means the image table lacks the column, 0 means no usable file, and 1 means the
            // image was loaded. The filter is consulted even before Load.
            image = null;

            // image is existed in report TemplateFilter setting ?
            if (!tableFilterFile.IsTableColumnUsed(table, imageName))
            {
                return -1;
            }

            if (dataSet == null)
            {
                return -5;
            }

            // from_app table has image Name?
            DataTable tableFromApp = dataSet.Tables[FromAppTableName];
            if (tableFromApp == null || tableFromApp.Rows.Count == 0 || !tableFromApp.Columns.Contains(imageName))
            {
                return -2;
            }
            // Only the first from_app row is read; the table is treated as one record.
            DataRow rowFromApp = tableFromApp.Rows[0];

            // has image table ?
            if (!dataSet.Tables.Contains(table))
            {
                return -3;
            }

            DataTable tableImage = dataSet.Tables[table];
            if (!tableImage.Columns.Contains(imageName))
            {
                return -4;
            }

            // is image path null from app?
            string strImagePath = rowFromApp[imageName].ToString();
            // The path comes from from_app. The image table only has to declare the column.
            if (string.IsNullOrEmpty(strImagePath))
            {
                return 0;
            }

            // is image path existed ?
            if (!File.Exists(strImagePath))
            {
                return 0;
            }

            try
            {
                // Image.FromFile keeps the file locked until the image is disposed, and the caller
                // owns the returned image.
                image = Image.FromFile(strImagePath);
            }
            catch
            {
                // Any load error, such as an unsupported format, reports 0, the same as a missing
                // file.
                return 0;
            }

            return 1;
        }

        #region XML and data set operation
        /// <summary>
        /// 初始化edt data的schema，包括了报表常用的一些table和column
        /// </summary>
        void InitXmlSchema()
        {
            // Each call builds a new DataSet named EDTData and replaces the previous one.
            DateTime nowTime = System.DateTime.Now;
            
            dataSet = new DataSet("EDTData");
            // If no schema file exists on disk, the DataSet starts with no tables apart from
            // meta_data, and ReadXml infers the rest from the data.
            if (schemaFile != null && File.Exists(schemaFile.SchemaFile))
            {//如果此schema文件存在
                dataSet.ReadXmlSchema(schemaFile.SchemaFile);
            }       
            // meta_data is added only if the schema did not define it. Its typed columns make
            // ReadXml convert attribute text; for example, decimal_places "2" becomes byte 2,
            // while text that cannot convert throws out to Load.
            if (!dataSet.Tables.Contains(MetaDataTableName))
            {
                DataTable metaDataTable = new DataTable(MetaDataTableName);
                metaDataTable.Columns.Add(AttriTable, typeof(string));
                metaDataTable.Columns.Add(AttriField, typeof(string));
                metaDataTable.Columns.Add(AttriUnitLabel, typeof(string));
                metaDataTable.Columns.Add(AttriLabel, typeof(string));
                metaDataTable.Columns.Add(AttriMeasureId, typeof(int));
                metaDataTable.Columns.Add(AttriDecimalPlaces, typeof(byte));
                metaDataTable.Columns.Add(AttriPrecision, typeof(double));
                dataSet.Tables.Add(metaDataTable);
            }
   
            TimeSpan span = System.DateTime.Now - nowTime;
            Logger.Write("Time for InitXmlSchema " + span.TotalMilliseconds + " ms", Logger.LogLevel.DEBUG, this.GetType());
        }

        /// <summary>
        /// Turns the attributes of every md_ element under /report/metadata into meta_data elements
        /// grouped by field, then copies them to a temp file whose path is added to from_app. A
        /// missing metadata node throws before the try, and Load turns that into false. A missing
        /// from_app node throws inside the try and is swallowed after the temp file is already
        /// written.
        /// </summary>
        private void CreateMetaDataTable(ref XmlDocument xmlDataAll)
        {
            Logger.Write("CreateMetaDataTable called", Logger.LogLevel.DEBUG, this.GetType());

            string name = MetaDataTableName;

            XmlNode metaNode = xmlDataAll.SelectSingleNode("/report/metadata");
            // One meta_data element is appended up front, so metaRowNode refers to an element
            // before any attribute is written to it.
            XmlNode metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
            // ChildNodes is live, so the meta_data elements appended during the loop are visited
            // too. Their names lack the md_ prefix, so they are skipped.
            XmlNodeList nodes = metaNode.ChildNodes;

            // lastName holds the field of the previous attribute. Consecutive attributes naming
            // the same field share one meta_data element, and a change of field starts a new one.
            string lastName = string.Empty;
            string fieldName = string.Empty;

            try
            {
                foreach (XmlNode node in nodes)//遍历元数据表的各节点
                {
                    string nodeName = node.Name;
                    // Only elements named md_<table> carry metadata; the text after md_ is the
                    // table name. For example, md_WELL gives table WELL.
                    if (nodeName.StartsWith("md_"))
                    {
                        XmlAttributeCollection atts = node.Attributes;
                        foreach (XmlAttribute att in atts)//每个节点的各属性
                        {
                            // Suffixes are tried in the order _MID, _PRC, _DP, _UL, _L, and the
                            // text before the suffix is the field name. For example,
                            // depth_MID="12" sets field depth, the table and measure_id 12, and a
                            // following depth_DP="2" writes decimal_places 2 onto that same
                            // element.
                            if (att.Name.EndsWith("_MID"))
                            {
                                fieldName = att.Name.Substring(0, att.Name.Length - 4);
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }

                                ((XmlElement)metaRowNode).SetAttribute(AttriField, fieldName);
                                ((XmlElement)metaRowNode).SetAttribute(AttriTable, nodeName.Substring(3, nodeName.Length - 3));
                                ((XmlElement)metaRowNode).SetAttribute(AttriMeasureId, att.Value);
                            }
                            else if (att.Name.EndsWith("_PRC"))
                            {
                                // The _PRC, _DP and _UL branches set only their own attribute. An
                                // element they start gets its field and table only from a later
                                // adjacent _MID, _L or plain attribute for the same field.
                                fieldName = att.Name.Substring(0, att.Name.Length - 4);
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }
                                ((XmlElement)metaRowNode).SetAttribute(AttriPrecision, att.Value);
                            }
                            else if (att.Name.EndsWith("_DP"))
                            {
                                fieldName = att.Name.Substring(0, att.Name.Length - 3);
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }
                                ((XmlElement)metaRowNode).SetAttribute(AttriDecimalPlaces, att.Value);
                            }
                            else if (att.Name.EndsWith("_UL"))
                            {
                                fieldName = att.Name.Substring(0, att.Name.Length - 3);
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }
                                ((XmlElement)metaRowNode).SetAttribute(AttriUnitLabel, att.Value);
                            }
                            else if (att.Name.EndsWith("_L"))
                            {
                                // Because _UL is tested first, a name such as depth_UL never
                                // reaches this branch; _L needs an underscore directly before the
                                // L.
                                fieldName = att.Name.Substring(0, att.Name.Length - 2);
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }
                                ((XmlElement)metaRowNode).SetAttribute(AttriField, fieldName);
                                ((XmlElement)metaRowNode).SetAttribute(AttriTable, nodeName.Substring(3, nodeName.Length - 3));
                                ((XmlElement)metaRowNode).SetAttribute(AttriLabel, att.Value);
                            }
                            else
                            {
                                // Any other attribute is taken as a field name by its value, not
                                // its name. For example, x="depth" starts or joins the element for
                                // field depth.
                                fieldName = att.Value;
                                if (fieldName != lastName)
                                {
                                    metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                }
                                ((XmlElement)metaRowNode).SetAttribute(AttriField, fieldName);
                            }
                            // Updated after every attribute, including across md_ elements. Two
                            // adjacent elements whose attributes meet on the same field name write
                            // into one meta_data element.
                            lastName = fieldName;
                        }
                    }
                }

                // Second pass: each report_labels element under /report/data adds meta_data rows
                // with table report_labels.
                string metaSectionName = "report_labels";
                nodes = xmlDataAll.SelectNodes("/report/data/" + metaSectionName);

                foreach (XmlNode node in nodes)
                {
                    string nodeName = node.Name;
                    if (nodeName.Equals(metaSectionName))
                    {
                        XmlAttributeCollection atts = node.Attributes;
                        foreach (XmlAttribute att in atts)
                        {
                            // section starts a new row whose field is the section value. A
                            // following section_label writes the label onto that row, so the
                            // result depends on attribute order.
                            if (att.Name.Equals("section"))
                            {
                                metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                ((XmlElement)metaRowNode).SetAttribute(AttriField, att.Value);
                                ((XmlElement)metaRowNode).SetAttribute(AttriTable, metaSectionName);
                            }
                            else if (att.Name.Equals("section_label"))
                            {
                                ((XmlElement)metaRowNode).SetAttribute(AttriLabel, att.Value);

                            }
                            else
                            {
                                // Any other attribute becomes its own row, with the attribute name
                                // as field and its value as label.
                                metaRowNode = metaNode.AppendChild(xmlDataAll.CreateElement(name));
                                ((XmlElement)metaRowNode).SetAttribute(AttriField, att.Name);
                                ((XmlElement)metaRowNode).SetAttribute(AttriTable, metaSectionName);
                                ((XmlElement)metaRowNode).SetAttribute(AttriLabel, att.Value);
                            }
                        }
                    }
                }

                // save meta data xml to file , for report engine
                tempMetaFile = Path.GetTempFileName();

                // create temp meta xml document
                XmlDocument tempMetadata = new XmlDocument();
                // Only the meta_data elements are copied into a standalone <report><metadata/>
                // document. ImportNode with deep set to true brings their attributes across to the
                // new document.
                tempMetadata.LoadXml("<report><metadata/></report>");

                // import meta records
                XmlNodeList metaRows = xmlDataAll.SelectNodes("/report/metadata/meta_data");
                XmlNode metaNode2 = tempMetadata.SelectSingleNode("/report/metadata");
                foreach (XmlNode metaRow in metaRows)
                {
                    metaNode2.AppendChild(tempMetadata.ImportNode(metaRow, true));
                }

                // save temp mata xml
                tempMetadata.Save(tempMetaFile);

                // set element for from_app table
                XmlNode fromApp = xmlDataAll.SelectSingleNode("/report/from_app");
                // Added as a child of from_app, so after ReadXml the path appears as a
                // meta_data_file column of the from_app table.
                XmlNode metaFile = xmlDataAll.CreateElement(MetaDataFileColumnName);
                metaFile.InnerText = tempMetaFile;
                fromApp.AppendChild(metaFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Filter the metadata nodes of the xml data according to the template filter
        /// </summary>
        private void FilterXmlData(ref XmlDocument xmlSchema, bool bStrictFilter)
        {
            // Only the /report/metadata subtree is filtered; elements elsewhere are kept as they
            // are.
            XmlNode metaNode = xmlSchema.SelectSingleNode("/report/metadata");
            if (metaNode != null)
            {
                FilterNodeXmlData(ref metaNode, bStrictFilter);
            }
        }

        /// <summary>
        /// Removes each metadata child whose table the TableFilter does not use. It also strips
        /// every attribute whose field is unused from the children it keeps.
        /// </summary>
        private void FilterNodeXmlData(ref XmlNode xmlData, bool bStrictFilter)
        {
            XmlNodeList nodes = xmlData.ChildNodes;
            // The count is cached and adjusted by hand, because removal shrinks the live
            // ChildNodes list.
            int nodeCount = nodes.Count;
            for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
            {
                XmlNode node = nodes.Item(nodeIndex);
                string nodeName = node.Name;
                // The meta_data elements built by CreateMetaDataTable are never filtered.
                if (node.Name == MetaDataTableName)
                {
                    continue;
                }
                string table = nodeName;
                // Non-strict mode drops the first three characters of the element name, such as an
                // md_ prefix, and strips metadata suffixes from attribute names. Load only uses
                // strict mode.
                if (!bStrictFilter)
                {
                    table = table.Remove(0, 3);
                }
                if (!tableFilterFile.IsTableUsed(table))
                {//如果不是可见表
                    XmlNode parentNode = node.ParentNode;
                    parentNode.RemoveChild(node);
                    // Removing item i shifts the next node into slot i, so the index steps back.
                    // For example, removing index 2 of 5 leaves 4 nodes, and the old index 3 is
                    // now checked at 2.
                    nodeIndex--;
                    nodeCount--;
                }
                else
                {
                    // Exceptions here are swallowed, and the node is left partly filtered. One
                    // example is a text node, which has no attribute collection.
                    try
                    {
                        //过滤应由TermplateFilter决定是否显示的属性数据
                        XmlAttributeCollection atts = node.Attributes;
                        int attCount = atts.Count;
                        for (int attIndex = 0; attIndex < attCount; attIndex++)
                        {
                            XmlNode att = atts.Item(attIndex);
                            string attName = att.Name;
                            string attField = attName;

                            if (!bStrictFilter)
                            {
                                // Suffix lengths: _L is 2 characters, _UL and _DP are 3, and _MID
                                // and _PRC are 4. For example, depth_PRC is checked as field
                                // depth.
                                if (attName.EndsWith("_L"))
                                {
                                    attField = attName.Remove(attName.Length - 2, 2);
                                }
                                else if (attName.EndsWith("_UL") || attName.EndsWith("_DP"))
                                {
                                    attField = attName.Remove(attName.Length - 3, 3);
                                }
                                else if (attName.EndsWith("_MID") || attName.EndsWith("_PRC"))
                                {
                                    attField = attName.Remove(attName.Length - 4, 4);
                                }
                            }

                            // Attributes with empty names are kept. A removal steps the index
                            // back, as in the node loop, because the collection shrinks in place.
                            if (attName.Length > 0 && !tableFilterFile.IsTableColumnUsed(table, attField))
                            {
                                ((XmlElement)node).RemoveAttribute(attName);
                                attIndex--;
                                attCount--;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region Plot and Logo loading

        /// <summary>
        /// Load image file and save to dataset if find.
        /// </summary>
        private bool LoadImage(string table, string image, bool needDeleteFile)
        {
            // image is existed in report TemplateFilter setting ?
            if (!tableFilterFile.IsTableColumnUsed(table, image))
            {
                // A column the filter does not use counts as success: nothing is loaded and no
                // failure is reported.
                return true;
            }

            if (dataSet == null)
            {
                return false;
            }

            // has from_app ?
            DataTable fromAppTable = dataSet.Tables[FromAppTableName];
            // Relies on from_app being present with at least one row, which LoadImages checks
            // before calling.
            if (!fromAppTable.Columns.Contains(image))
            {
                return false;
            }
            DataRow fromAppRow = fromAppTable.Rows[0];

            // has image table ?
            if (!dataSet.Tables.Contains(table))
            {
                return false;
            }
            DataTable imageTable = dataSet.Tables[table];
            if (!imageTable.Columns.Contains(image))
            {
                return false;
            }

            // The image goes into the first row of the image table, and a row is created if the
            // table is empty. This happens before the file checks, so a missing file still leaves
            // a new empty row.
            DataRow imageRow = null;
            if (imageTable.Rows.Count < 1)
            {
                imageRow = imageTable.NewRow();
                imageTable.Rows.Add(imageRow);
            }
            else
            {
                imageRow = imageTable.Rows[0];
            }


            // is image file existed ?
            string imageFile = fromAppRow[image].ToString();
            if (string.IsNullOrEmpty(imageFile))
            {
                return false;
            }

            if (!File.Exists(imageFile))
            {
                return false;
            }

            try
            {
                // The outer try turns a failure to open the file into false. The inner catch
                // closes the stream when reading or decoding fails.
                FileStream imageFileStream = new FileStream(imageFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                try
                {
                    // The format is chosen from the file by ReportUtility.GetImageType and decides
                    // how the bytes are stored.
                    ImageFormat type = ReportUtility.GetImageType(imageFile);
                    //Build the byte streaming, if it not emf,move it to the memory stream
                    Stream strRead = new MemoryStream();
                    byte[] imageByteStream;
                    // EMF bytes are stored exactly as read from disk. Every other format is
                    // decoded into a Bitmap and re-encoded.
                    if (type == ImageFormat.Emf)
                    {
                        if (imageFileStream != null)
                        {
                            imageByteStream = new byte[imageFileStream.Length];
                            imageFileStream.Read(imageByteStream, 0, Convert.ToInt32(imageFileStream.Length));
                            imageFileStream.Close();
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Bitmap myBitMap = new Bitmap(imageFileStream);

                        // Horizontal resolutions below 96 dpi are raised to 96 before saving. A 72
                        // dpi image is re-tagged as 96 dpi, which changes its reported physical
                        // size but not its pixels.
                        int iRes = Convert.ToInt32(myBitMap.HorizontalResolution);
                        if (iRes < 96)
                        {
                            // Use an image smaller than system resolution would cause exception.
                            myBitMap.SetResolution(96, 96);
                        }

                        // BMP sources are re-encoded as JPEG, which is smaller but lossy.
                        if (type == ImageFormat.Bmp)
                        {
                            type = ImageFormat.Jpeg;
                        }

                        myBitMap.Save(strRead, type);
                        myBitMap.Dispose();
                        myBitMap = null;
                        imageFileStream.Close();

                        //After operation,change file into byte stream
                        imageByteStream = new byte[strRead.Length];
                        // The memory stream sits at its end after Save, so it must be rewound
                        // before its bytes are read back.
                        strRead.Position = 0;
                        strRead.Read(imageByteStream, 0, Convert.ToInt32(strRead.Length));

                        strRead.Close();
                    }

                    // The column receives a byte array, so the image table column must accept
                    // byte[] values.
                    imageRow[image] = imageByteStream;
                }
                catch
                {
                    imageFileStream.Close();
                    imageFileStream = null;
                    return false;
                }
            }
            catch
            {
                return false;
            }

            // The source file is deleted only after its bytes are stored, and a failed delete is
            // ignored. LoadImages always passes false.
            if (needDeleteFile)
            {
                try
                {
                    File.Delete(imageFile);
                }
                catch
                {
                }
            }


            return true;
        }

        /// <summary>
        /// load plot or logo image from from_app table
        /// </summary>
        private void LoadImages()
        {
            // Returns quietly when there is no from_app table or row. Each LoadImage result is
            // ignored, so one missing logo or plot does not stop the others.
            try
            {
                if (dataSet != null)
                {
                    if (!dataSet.Tables.Contains(FromAppTableName))
                    {
                        return;
                    }
                    if (dataSet.Tables[FromAppTableName].Rows.Count < 1)
                    {
                        return;
                    }

                    // Two logo columns and plot_1 through plot_9 are tried; no other image columns
                    // are loaded.
                    LoadImage(LogosTableName, LeftLogoName, false);
                    LoadImage(LogosTableName, RightLogoName, false);

                    LoadImage(PlotsTableName, "plot_1", false);
                    LoadImage(PlotsTableName, "plot_2", false);
                    LoadImage(PlotsTableName, "plot_3", false);
                    LoadImage(PlotsTableName, "plot_4", false);
                    LoadImage(PlotsTableName, "plot_5", false);
                    LoadImage(PlotsTableName, "plot_6", false);
                    LoadImage(PlotsTableName, "plot_7", false);
                    LoadImage(PlotsTableName, "plot_8", false);
                    LoadImage(PlotsTableName, "plot_9", false);
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Find and generate schematic plot, compass plot
        /// <summary>
        /// Find schematic plot data 
        /// find every kind of schematic data , and use BHA row if exist in SCHEMATIC_PLOT table
        /// </summary>
        private bool FindSchematicPlots()
        {
            //Declare dstSchematicPlot and following tables.
            DataTable dstSchematicPlot = dataSet.Tables["SCHEMATIC_PLOT"];
            // Generates one schematic image per SCHEMATIC_PLOT row. The second loop reads each
            // image back, rotates it if needed, stores its bytes in the row's plot column and
            // deletes the file.
            if ((dstSchematicPlot == null) || (dstSchematicPlot.Rows.Count == 0))
            {
                return false;
            }

            IList<string> imageNamesList = new List<string>(4);
            Random rdm = new Random();
            // One random runId serves the whole call, so file names differ only by row index. For
            // example, schematic_plot_12345_0.png and schematic_plot_12345_1.png are written
            // beside the data file.
            string runId = rdm.Next().ToString();

            for (int i = 0; i < dstSchematicPlot.Rows.Count; i++)
            {
                DataRow drow = dstSchematicPlot.Rows[i];
                EdmReportService.MultiSchematicJob schematicJob = new EdmReportService.MultiSchematicJob();
                string bhaRunId = drow["bha_run_id"].ToString();
                // A non-empty bha_run_id marks the row as a BHA schematic.
                if(string.IsNullOrEmpty(bhaRunId))
                {
                    schematicJob.isBhaSchematic = false;
                }
                else
                {
                    schematicJob.isBhaSchematic = true;
                }
                // Connection settings come from the shared EdmConnectionInfo and are the same for
                // every row.
                schematicJob.Dsn = EdmReportService.EdmConnectionInfo.Dsn;
                schematicJob.User = EdmReportService.EdmConnectionInfo.UserName;
                schematicJob.Password = EdmReportService.EdmConnectionInfo.Password;
                schematicJob.WellboreId = drow["wellbore_id"].ToString();
                schematicJob.WellId = drow["well_id"].ToString();
                schematicJob.SiteId = drow["site_id"].ToString();
                schematicJob.ProjectId = drow["project_id"].ToString();
                schematicJob.PolicyId = drow["policy_id"].ToString();
                schematicJob.ScenarioId = drow["scenario_id"].ToString();
                schematicJob.DatumId = drow["datum_id"].ToString();
                // system_id must parse as an integer. Other text throws out of this method to
                // Load, which then returns false.
                schematicJob.SystemId = Int32.Parse(drow["system_id"].ToString());
                try
                {
                    // If the schematic_flags column is missing, the row indexer throws. That
                    // exception is swallowed, and the flags stay unset.
                    schematicJob.SchematicFlags = drow["schematic_flags"].ToString();
                }
                catch (System.Exception)
                {
                }
                //only handle one date a time
                string active_date = drow["active_date"].ToString();
                // Parsed with the current culture. Only this single date is added to the job.
                DateTime activeDate = DateTime.Parse(active_date);
                schematicJob.ActiveDates.Add(activeDate);

                // Output goes into the directory of the data file, not the temp directory used by
                // compass and wall plots.
                String baseName = System.IO.Path.Combine(
                                    System.IO.Path.GetDirectoryName(fileName),
                                    "schematic_plot_" + runId + "_" + i
                                 );

                String imageFileExtension = ".png";

                schematicJob.OutputImageFile = baseName + imageFileExtension;

                imageNamesList.Add(schematicJob.OutputImageFile);

                EdmReportService.SchematicGenerator schematicGenerator = new EdmReportService.SchematicGenerator();

                // If ProcessJob leaves no file at OutputImageFile, LoadSchematicPlot returns null,
                // and the row's plot keeps its old value.
                schematicGenerator.ProcessJob(schematicJob);

            }

            for (int i = 0; i < dstSchematicPlot.Rows.Count; i++)
            {
                if (i <= imageNamesList.Count)
                {
                    DataRow drow = dstSchematicPlot.Rows[i];
                    String fromFileName = imageNamesList[i];
                    // bool.Parse accepts only True or False in any letter case. Other text throws
                    // out to Load.
                    Boolean bIsOriVer = bool.Parse(drow["is_orientation_vertical"].ToString());
                    byte[] bytePlot = LoadSchematicPlot(fromFileName, bIsOriVer);

                    if (bytePlot != null)
                    {
                        drow["plot"] = bytePlot;
                    }

                    // The generated file is deleted once its bytes are in the row; a delete
                    // failure is written to the console and ignored.
                    if (File.Exists(fromFileName))
                    {
                        try
                        {
                            File.Delete(fromFileName);
                        }
                        catch (Exception exp)
                        {
                            Console.WriteLine(exp.ToString());
                        }
                    }
                }
            }
            return true;
        }

        private byte[] LoadSchematicPlot(string strFileName, Boolean bIsOriVer)
        {
            // Returns the bytes of the image file, rotated and written back first when the plot is
            // not vertical. Returns null when the path is empty, the file is missing or any step
            // fails.
            byte[] bytePlot = null;
            if (string.IsNullOrEmpty(strFileName))
            {
                return null;
            }

            if (!File.Exists(strFileName))
            {
                return null;
            }

            try
            {
                Image tmpImage;
                // Copying into a new Bitmap inside the using block releases the lock
                // Image.FromFile holds, so the rotated copy can be saved over the same path.
                using (Image sourceImage = Image.FromFile(strFileName))
                {
                    tmpImage = new Bitmap(sourceImage);
                }
                if (!bIsOriVer)
                {
                    // Turns the image 270 degrees clockwise, so a 200x800 portrait image becomes
                    // 800x200 before it overwrites the file.
                    tmpImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    tmpImage.Save(strFileName);
                }
                else
                {
                    // The vertical case rotates by zero degrees and saves nothing, so the file on
                    // disk is read back unchanged.
                    tmpImage.RotateFlip(RotateFlipType.RotateNoneFlipNone);
                }
                tmpImage.Dispose();

                FileStream imageFileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
                bytePlot = new byte[imageFileStream.Length];
                imageFileStream.Read(bytePlot, 0, Convert.ToInt32(imageFileStream.Length));
                imageFileStream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
            return bytePlot;
        }

        private bool FindCompassPlots()
        {
            //Declare dstCompassPlot and following tables.
            DataTable dstCompassPlot = dataSet.Tables["COMPASS_PLOT"];
            // One compass job object is reused for every row, and its fields are overwritten
            // before each ProcessJob call.
            if ((dstCompassPlot == null) || (dstCompassPlot.Rows.Count == 0))
            {
                return false;
            }

            EdmReportService.MultiCompassJob compassJob = new EdmReportService.MultiCompassJob();
            compassJob.Dsn = EdmReportService.EdmConnectionInfo.Dsn;
            compassJob.User = EdmReportService.EdmConnectionInfo.UserName;
            compassJob.Password = EdmReportService.EdmConnectionInfo.Password;

            foreach (DataRow drow in dstCompassPlot.Rows)
            {
                compassJob.PolicyId = drow["policy_id"].ToString();
                compassJob.ProjectId = drow["project_id"].ToString();
                compassJob.SiteId = drow["site_id"].ToString();
                compassJob.WellId = drow["well_id"].ToString();
                compassJob.WellboreId = drow["wellbore_id"].ToString();
                compassJob.ScenarioId = drow["scenario_id"].ToString();
                compassJob.SystemId = drow["system_id"].ToString();
                compassJob.template = drow["template"].ToString();
                compassJob.quality = drow["quality"].ToString();

                // Seeding from a new Guid's hash gives each row its own random number in the
                // temp-directory file name, such as compass_plot_123456_.png.
                Random rdm = new Random(Guid.NewGuid().GetHashCode());
                String baseName = System.IO.Path.GetTempPath() +
                                 "compass_plot_" + rdm.Next().ToString() + "_";
                String imageFileExtension = ".png";

                compassJob.OutputImageFile = baseName + imageFileExtension;
                // Unlike schematic plots, the plot column holds the output file path, not image
                // bytes, and the file is not deleted here.
                drow["plot"] = compassJob.OutputImageFile;

                EdmReportService.CompassPlotGenerator compassGenerator = new EdmReportService.CompassPlotGenerator();
                compassGenerator.ProcessJob(compassJob);

            }

            return true;
        }

        private bool FindWallPlots()
        {
            //Declare dstWallPlot and following tables.
            DataTable dstWallPlot = dataSet.Tables["WALL_PLOT"];
            // Works like FindCompassPlots, with one reused job and a temp path per row, but each
            // row also supplies a datum and an active date.
            if ((dstWallPlot == null) || (dstWallPlot.Rows.Count == 0))
            {
                return false;
            }

            EdmReportService.MultiWallPlotJob wallJob = new EdmReportService.MultiWallPlotJob();
            wallJob.Dsn = EdmReportService.EdmConnectionInfo.Dsn;
            wallJob.User = EdmReportService.EdmConnectionInfo.UserName;
            wallJob.Password = EdmReportService.EdmConnectionInfo.Password;

            foreach (DataRow drow in dstWallPlot.Rows)
            {
                wallJob.PolicyId = drow["policy_id"].ToString();
                wallJob.ProjectId = drow["project_id"].ToString();
                wallJob.SiteId = drow["site_id"].ToString();
                wallJob.WellId = drow["well_id"].ToString();
                wallJob.WellboreId = drow["wellbore_id"].ToString();
                wallJob.ScenarioId = drow["scenario_id"].ToString();
                wallJob.SystemId = drow["system_id"].ToString();
                wallJob.DatumId = drow["datum_id"].ToString();
                string active_date = drow["active_date"].ToString();
                // Parts are read by fixed position: year from characters 0-3, month 5-6, day 8-9,
                // hour 11-12, minute 14-15 and second 17-18. Separators are not checked, and a
                // string shorter than 19 characters throws out to Load.
                int year = Int32.Parse(active_date.Substring(0, 4));
                int month = Int32.Parse(active_date.Substring(5, 2));
                int day = Int32.Parse(active_date.Substring(8, 2));
                int hour = Int32.Parse(active_date.Substring(11, 2));
                int minute = Int32.Parse(active_date.Substring(14, 2));
                int second = Int32.Parse(active_date.Substring(17, 2));
                // Out-of-range parts, such as month 13, make the constructor throw. The resulting
                // DateTime has an unspecified kind.
                DateTime activeDate = new DateTime(year, month, day, hour, minute, second);
                wallJob.ActiveDate = activeDate;
                wallJob.template = drow["template"].ToString();

                Random rdm = new Random(Guid.NewGuid().GetHashCode());
                String baseName = System.IO.Path.GetTempPath() +
                                 "wall_plot_" + rdm.Next().ToString() + "_";
                String imageFileExtension = ".png";

                wallJob.OutputImageFile = baseName + imageFileExtension;
                // The path is stored before the generator runs, so the row names the file even if
                // ProcessJob does not create it.
                drow["plot"] = wallJob.OutputImageFile;

                EdmReportService.WallPlotGenerator wallGenerator = new EdmReportService.WallPlotGenerator();
                wallGenerator.ProcessJob(wallJob);

            }

            return true;
        }
        #endregion

    }
}
