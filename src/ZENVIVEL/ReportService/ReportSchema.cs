/*
 * Builds a trimmed copy of a database XSD schema that keeps only the tables and columns a
 * TableFilter marks as used, and saves it at the path given to the constructor. Create returns at
 * once when that file already exists. Otherwise it loads the filter if needed and parses the
 * source XSD. CreateFilteredSchema then removes unused element nodes from that document in place.
 * Create saves the result and copies the filter file's creation and last-write times onto it.
 * Failures are logged and reported as false instead of being thrown.
 */
using System;
using System.Linq;
using System.Xml;
using ZENVIVEL.LogService;
using System.IO;

namespace ZENVIVEL.ReportService
{
	public class ReportSchema
	{
		/// <summary>
		/// The path is stored before the check, and a null or empty path throws.
		/// </summary>
		public ReportSchema(string schemaFile)
		{
			this.schemaFile = schemaFile;
			if (string.IsNullOrEmpty(schemaFile))
				throw new Exception("Schema file name can't be empty");
		}

		public string SchemaFile
		{
			get
			{
				return schemaFile;
			}
		}

		/// <summary>
		/// Returns true when the schema file already exists or was written, and false when either
		/// input file is missing or any step throws; tableFilterFile must not be null because its
		/// FilterFile is read before the try body.
		/// </summary>
		public bool Create(string dbXsdFile, TableFilter tableFilterFile)
		{
			if (File.Exists(schemaFile))
				return true;
			Logger.Write("schemaFile does not exists,begin to create it :" + schemaFile, Logger.LogLevel.DEBUG, GetType());
			try
			{
				if (!File.Exists(dbXsdFile) || !File.Exists(tableFilterFile.FilterFile))
					return false;
				if (!tableFilterFile.Loaded)
					tableFilterFile.Load(false);
				Logger.Write("CreateReportXsdFile begin.", Logger.LogLevel.DEBUG, GetType());
				using (FileStream fs = File.Open(dbXsdFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					XmlDocument xmlDoc = new XmlDocument();
					// With no resolver, external references in the XSD are not fetched while
					// loading.
					xmlDoc.XmlResolver = null;
					xmlDoc.Load(fs);
					CreateFilteredSchema(tableFilterFile, ref xmlDoc);
					xmlDoc.Save(schemaFile);

					// The schema file takes the filter file's timestamps, so its times match the
					// filter it was built from.
					DateTime fileTime = File.GetCreationTime(tableFilterFile.FilterFile);
					DateTime fileModifyTime = File.GetLastWriteTime(tableFilterFile.FilterFile);
					File.SetCreationTime(schemaFile, fileTime);
					File.SetLastWriteTime(schemaFile, fileModifyTime);

					Logger.Write("The FilterSchemaFile created.", Logger.LogLevel.DEBUG, GetType());
				}
			}
			catch (Exception ex)
			{
				Logger.Write(ex.Message + " in CreateReportXsdFile method", Logger.LogLevel.DEBUG, GetType());
				return false;
			}
			return true;
		}

		private void CreateFilteredSchema(TableFilter tableFilterFile, ref XmlDocument xmlSchema)
		{
			#region Sample XML
			/*
			 <xs:element name="figures">
					<xs:complexType>
							<xs:choice minOccurs="0" maxOccurs="unbounded">
								<xs:element name="figure">
									<xs:complexType>
											<xs:choice minOccurs="0" maxOccurs="unbounded">
											<xs:element name="key" type="xs:int" minOccurs="0" />
											<xs:element name="id" type="xs:string" minOccurs="0" />
											<xs:element name="figure_only_terms" type="xs:int" minOccurs="0" />
											<xs:element name="emblem_level" type="xs:int" minOccurs="0" />
											<xs:element name="geometry" type="xs:int" minOccurs="0" />
											<xs:element name="geometry_terms" type="xs:int" minOccurs="0" />
											<xs:element name="scheme" type="xs:string" minOccurs="0" />
											<xs:element name="uses_emblem_enantiomers" type="xs:int" minOccurs="0" />
											<xs:element name="talus" type="xs:int" minOccurs="0" />
											<xs:element name="teev" type="xs:int" minOccurs="0" />
											<xs:element name="teev_type" type="xs:int" minOccurs="0" />
											<xs:element name="teev_type_terms" type="xs:int" minOccurs="0" />
										</xs:choice>
									</xs:complexType>
								</xs:element>
							</xs:choice>
						</xs:complexType>
					</xs:element>
			 */
			#endregion

			Logger.Write("Begin CreateFilteredSchema.", Logger.LogLevel.DEBUG, GetType());

			XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlSchema.NameTable);
			namespaceManager.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
			// Selects each table element directly under the choice of the elements named metadata
			// or data.
			XmlNodeList topFolders = xmlSchema.SelectNodes("//xs:element[@name=\"metadata\" or @name=\"data\"]/xs:complexType/xs:choice/xs:element", namespaceManager);

			Logger.Write("nodeList.Size is " + topFolders.Count, Logger.LogLevel.DEBUG, GetType());

			// Iterates over a copied list so that removing table nodes does not disturb the loop.
			foreach (XmlNode node in topFolders.Cast<XmlNode>().ToList())
			{
				string tableName = ((XmlElement)node).GetAttribute("name");
				if (tableName == "meta_data" || tableName == "report_labels")
				{
					// The meta data and report label tables are kept whole.
				}
				else
				{
					string realTableName = tableName;
					// The table is looked up without its md_ prefix, e.g. md_figure is checked as
					// figure; the column check below still uses the prefixed name.
					if (tableName.StartsWith("md_"))
					{
						realTableName = tableName.Substring(3);
					}

					if (!tableFilterFile.IsTableUsed(realTableName))
					{
						XmlNode parent = node.ParentNode;

						parent.RemoveChild(node);
					}
					else
					{
						try
						{
							// node.FirstChild is the table's complexType; if its first child is an
							// unnamed element such as xs:choice, the code descends once more so
							// that fieldsNode holds the field elements.
							XmlNode fieldsNode = node.FirstChild;
							if (fieldsNode.FirstChild is XmlElement && fieldsNode.FirstChild.Attributes["name"] == null)
								fieldsNode = fieldsNode.FirstChild;
							XmlNodeList dataFields = fieldsNode.ChildNodes;

							for (int i = 0, total = dataFields.Count; i < total; i++)
							{
								XmlNode item = dataFields.Item(i);
								string fieldName = ((XmlElement)item).GetAttribute("name");
								// Fields without a name attribute are kept.
								if (fieldName.Length > 0 && !tableFilterFile.IsTableColumnUsed(tableName, fieldName))
								{
									XmlNode parent = item.ParentNode;

									parent.RemoveChild(item);
									// ChildNodes is live, so after a removal the next field moves
									// into slot i and the count drops by one; i-- and total-- keep
									// the loop in step with it.
									i--;
									total--;
								}
							}
						}
						catch (Exception ex)
						{
							// A failure inside one table is logged and that table may be left
							// partly filtered, while the loop goes on to the next table.
							Logger.Write(ex.Message + " in CreateFilteredSchema method", Logger.LogLevel.DEBUG, GetType());
						}
					}
				}
			}

			Logger.Write("End CreateFilteredSchema.", Logger.LogLevel.DEBUG, GetType());
		}

		private string schemaFile;
	}
}
