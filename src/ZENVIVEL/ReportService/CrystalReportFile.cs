/*
 * Lists, for a Crystal Reports .rpt file and each of its subreports, which database fields each
 * table actually uses. LoadReport opens the file through the CRAXDRT automation application and
 * builds a two-level lookup: the main report's file name or a subreport's name leads to a table
 * name, which leads to the list of used field names. GetFieldsUsed only reads that lookup, so it
 * returns null until LoadReport has succeeded. The COM objects met while loading are kept in
 * fields, and Dispose releases them.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using CRAXDRT;
using ZENVIVEL.LogService;

namespace ZENVIVEL.ReportService
{
    /// <summary>
    /// CrystalReport的文件类
    /// </summary>
    public class CrystalReportFile : IDisposable
    {
        /// <summary>
        /// 报表位置
        /// </summary>
        private string reportPath;
        /// <summary>
        /// Only stores the path; nothing is checked or opened until LoadReport.
        /// </summary>
        public CrystalReportFile(string reportPath)
        {
            this.reportPath = reportPath;
        }
        #region Crystal Report对象

        private CRAXDRT.Report report;//当前报表
        private CRAXDRT.Report subReport;//子报表
        private CRAXDRT.DatabaseFieldDefinitionClass field;
        private CRAXDRT.ApplicationClass app;
        /// <summary>
        /// Scratch list shared by GetFields, which replaces it for each table, and GetFieldsUsed,
        /// which points it at the list it returns.
        /// </summary>
        private ArrayList fields;
        /// <summary>
        /// Scratch map returned by GetFields; it is reassigned for the main report and again for
        /// each subreport.
        /// </summary>
        private Hashtable hashTable;//feed每个子报表和主报表
        /// <summary>
        /// Top-level lookup: report name maps to that report's table-name-to-field-list Hashtable.
        /// </summary>
        private Hashtable hashDatabase;
        private CRAXDRT.ISubreportObject subreportObject;//子报表对象
        private CRAXDRT.IDatabaseFieldDefinitions Tablefields;
        private CRAXDRT.Sections sections;
        private CRAXDRT.ReportObjects reportObjects;
        private CRAXDRT.DatabaseTables tables;
        #endregion

        /// <summary>
        /// 打开报表
        /// </summary>
        /// <returns>打开报表是否成功</returns>
        public bool LoadReport()
        {
            Logger.Write("Begin LoadReport", Logger.LogLevel.Debug, GetType());

            // The path must be non-empty, exist on disk and end in ".rpt" in any letter case,
            // otherwise loading is refused with false.
            if ((string.IsNullOrEmpty(reportPath)) || (!File.Exists(reportPath)) ||
                (!reportPath.ToLower().EndsWith(".rpt")))
            {
                return false;
            }

            // The application object is created once and reused if LoadReport is called again.
            if (app == null)
            {
                app = new ApplicationClass();
            }

            try
            {
                // A failed open is only logged, so report keeps its earlier value; on a first load
                // that is null and the method returns false below.
                report = app.OpenReport(reportPath, null);
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, Logger.LogLevel.Error, GetType());
            }

            //开始feed hashTable
            Logger.Write("After ApplicationClass.OpenReport", Logger.LogLevel.Debug, GetType());

            if (report != null)
            {
                hashDatabase = new Hashtable();
                hashTable = GetFields(report);
                if (hashTable != null)
                {
                    //主报表用主报表的名字作为key
                    string key = Path.GetFileNameWithoutExtension(reportPath);
                    // For "C:\Reports\Daily.rpt" the key is "Daily".
                    hashDatabase.Add(key, hashTable);
                }

                sections = report.Sections;
                int sectionCount = sections.Count;
                // Sections and ReportObjects are COM collections indexed from 1 to Count
                // inclusive.
                for (int i = 1; i <= sectionCount; i++)
                {
                    reportObjects = sections[i].ReportObjects;
                    int reportObjectCount = reportObjects.Count;
                    for (int j = 1; j <= reportObjectCount; j++)
                    {
                        if (reportObjects[j].Kind == CRObjectKind.crSubreportObject)
                        {
                            subreportObject = (ISubreportObject)reportObjects[j];
                            subReport = subreportObject.OpenSubreport();
                            hashTable = GetFields(subReport);
                            if (hashTable != null)
                            {
                                // When two subreport objects share a name, only the first one's
                                // field map is kept.
                                if (!hashDatabase.ContainsKey(subreportObject.SubreportName))
                                {
                                    hashDatabase.Add(subreportObject.
                                      SubreportName, hashTable);
                                }
                            }
                        }

                    }
                    //结束feed hashTable
                }
                Logger.Write("After fill hashTable", Logger.LogLevel.Debug, GetType());
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 获取指定的table用到的字段集合
        /// </summary>
        /// <param name="reportName">报表名</param>
        /// <param name="tableName">表名</param>
        /// <returns>字段集合</returns>
        public string[] GetFieldsUsed(string reportName, string tableName)
        {
            // Returns null for an empty path or table name, or before a successful LoadReport.
            if (reportPath == "" || report == null || app == null || tableName == "")
            {
                return null;
            }

            if (hashDatabase.ContainsKey(reportName))
            {
                Hashtable hashtable = (Hashtable)hashDatabase[reportName];
                if (hashtable != null && hashtable.ContainsKey(tableName))
                {
                    fields = (ArrayList)hashtable[tableName];
                    if (fields != null)
                    {
                        // A table whose fields all have UseCount 0 gives an empty array rather
                        // than null; an unknown report or table falls through to null.
                        return (string[])fields.ToArray(typeof(string));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one entry per database table, with its name as key and the DatabaseFieldName of
        /// each field whose UseCount is above zero as value.
        /// </summary>
        private Hashtable GetFields(CRAXDRT.Report report)
        {
            if (report == null)
            {
                return null;
            }
            Hashtable hashTable = new Hashtable();
            tables = report.Database.Tables;
            int tableCount = tables.Count;
            int fieldsCount = 0;
            for (int i = 1; i <= tableCount; i++)
            {
                fields = new ArrayList();
                Tablefields = tables[i].Fields;
                fieldsCount = Tablefields.Count;
                for (int j = 1; j <= fieldsCount; j++)
                {
                    field = Tablefields[j] as DatabaseFieldDefinitionClass;
                    if (field.UseCount > 0)
                    {
                        fields.Add(field.DatabaseFieldName);
                    }
                }
                // Hashtable.Add throws ArgumentException if two tables in the same report have the
                // same name.
                hashTable.Add(tables[i].Name, fields);
            }
            return hashTable;
        }

        #region IDisposable Members
        /// <summary>
        /// Release crystal report relevant resource
        /// </summary>
        public void Dispose()
        {
            // Releases the COM object each field currently references, in order from the field
            // definition up to the report and finally the application.
            if (field != null)
            {
                Marshal.ReleaseComObject(field);
            }
            if (subreportObject != null)
            {
                Marshal.ReleaseComObject(subreportObject);
            }
            if (Tablefields != null)
            {
                Marshal.ReleaseComObject(Tablefields);
            }
            if (reportObjects != null)
            {
                Marshal.ReleaseComObject(reportObjects);
            }
            if (subReport != null)
            {
                Marshal.ReleaseComObject(subReport);
            }
            if (report != null)
            {
                Marshal.ReleaseComObject(report);
            }
            if (app != null)
            {
                Marshal.ReleaseComObject(app);
            }
        }
        #endregion IDisposable Members
    }

}
