/*
 * Wraps one report engine document together with its configuration, table filter, schema and data
 * file, so that a report can be loaded, filled with data and exported. The constructor reads the
 * configuration and checks the report file. LoadReportDocument, or its async form, must run before
 * the ReportDataFile setter, which rebuilds the schema, creates a ReportData and binds its data
 * set to the document, reloading the document once if binding fails. Logo sizes are remembered
 * between fills, and a change in a logo's presence or size forces a fresh document load before
 * binding. Dispose frees the document, the cloner and the data, and deletes the recorded temporary
 * files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using ZENVIVEL.LogService;

namespace ZENVIVEL.ReportService
{
    public sealed class Report : IDisposable
    {
        /// <summary>
        /// The loaded engine document. It is null before LoadReportDocument, while a clone runs, or
        /// after a failed load, and it is replaced in place by reloads and by the cloner.
        /// </summary>
        private ReportDocument reportDocument;
        private ReportConfiguration configFile;
        private TableFilter tableFilterFile;
        private ReportSchema reportSchema;
        private ReportData dataFile;
        private string reportFile;
        private Thread threadLoadReportDocument;
        /// <summary>
        /// Set by CloneReportDocumentAsync and cleared only in UpdateReportDocument;
        /// WaitForCloneDoneIfNeed polls it.
        /// </summary>
        private bool isCloning;
        private ReportDocumentCloner reportDocumentCloner;

        private readonly string LogosTableName = "CDDM_LOGOS";
        private readonly string LeftLogoName = "left_logo";
        private readonly string RightLogoName = "right_logo";
        private readonly string MetaDataFileColumnName = "meta_data_file";
        /// <summary>
        /// Derived in LoadConfigFile from the configuration and passed to every reportSchema.Create
        /// call.
        /// </summary>
        private string commonSchemaFile = string.Empty;
        /// <summary>
        /// Serializes document creation in InternalLoadReportDocument, apart from the lock on this
        /// instance taken by LoadReportDocument and FillReportDataSet.
        /// </summary>
        private object loadReportLock = new object();
        /// <summary>
        /// Paths read from the meta_data_file column after each successful SetDataSource; Dispose
        /// deletes them.
        /// </summary>
        private List<string> tempFiles = new List<string>();

        /// <summary>
        /// Last seen logo size: null before the first fill, width and height of -1 when the logo
        /// was absent, otherwise the image dimensions. NeedReloadReport compares against it.
        /// </summary>
        private ImageHolder leftLogoFlag;  
        private ImageHolder rightLogoFlag;

        public string ConfigFile
        {
            get
            {
                if (configFile != null)
                    return configFile.FileName;

                return "";
            }
        }

        public string ReportTitle
        {
            // configFile is set whenever construction succeeds, because LoadConfigFile throws
            // otherwise.
            get { return configFile.ReportTitle; }
        }

        public string ReportFile
        {
            get { return reportFile; }
        }

        public string ReportSchemaFile
        {
            get
            {
                if (reportSchema != null)
                    return reportSchema.SchemaFile;

                return "";
            }            
        }

        public string TableFilterFile
        {
            get
            {
                if (tableFilterFile != null)
                    return tableFilterFile.FilterFile;

                return "";
            }
        }

        public ReportData ReportData
        {
            get { return dataFile; }
        }

        public string ReportDataFile
        {
            get
            {
                if (dataFile == null)
                    return "";

                return dataFile.FileName;
            }
            // The schema is recreated before ReportData is built, since the data is read through
            // the filter and schema. The document must already be loaded, or FillReportDataSet
            // throws.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("ReportDataFile cannot be empty or null.");
                }

                if (!File.Exists(value))
                {
                    throw new FileNotFoundException(value + " does not exists.");
                }

                CreateSchemaFile();
                dataFile = new ReportData(value, tableFilterFile, reportSchema);

                // On a failed fill the document is freed and loaded again from the report file,
                // then the fill is tried exactly once more; a second failure is only logged, not
                // thrown.
                if (!FillReportDataSet())
                {
                    Logger.Write("FillReportDataSet failed, try it second time.", Logger.LogLevel.WARN, GetType());
                    FreeReportDocument(reportDocument);
                    InternalLoadReportDocument();

                    if (!FillReportDataSet())
                        Logger.Write("second time FillReportDataSet failed.", Logger.LogLevel.ERROR, GetType());
                }
            }
        }

        public ReportDocument ReportDocument
        {
            get { return reportDocument; }
        }

        /// <summary>
        /// Throws if the configuration cannot be loaded or its report file is empty or missing; the
        /// cloner is created only after reportFile has been set.
        /// </summary>
        public Report(string config)
        {
            LoadConfigFile(config);
            reportDocumentCloner = new ReportDocumentCloner(reportFile);            
        }

        public void ClearReportDataSet()
        {
            if (dataFile != null)
            {
                dataFile.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when a document already exists. Load errors are logged rather than thrown,
        /// which leaves reportDocument null, and the table filter is reloaded either way.
        /// </summary>
        public void LoadReportDocument()
        {
            if (ReportFile == null)
                throw new Exception("ReportFile cann't be null.");

            // Concurrent callers, including the async load thread, wait here, so only the first
            // one loads and the others return at the null check.
            lock (this)
            {
                if (reportDocument != null)
                    return;

                try
                {
                    InternalLoadReportDocument();
                }
                catch (Exception ex)
                {
                    // InternalLoadReportDocument assigns the new document before calling Load, so
                    // a failed load leaves a half-built document that must be closed and cleared
                    // here.
                    if (reportDocument != null)
                    {
                        try
                        {
                            reportDocument.Close();
                        }
                        catch { }

                        reportDocument = null;
                    }

                    Logger.Write(ex.Message + " in LoadReportDocument, rpt file is: " + ReportFile, Logger.LogLevel.ERROR,GetType());
                }

                tableFilterFile.Load(false);
            }

            Logger.Write("LoadReportDocument done, rpt file is: " + ReportFile, Logger.LogLevel.INFO, GetType());
        }

        /// <summary>
        /// Starts the load thread at most once per instance; later calls return even after that
        /// thread has finished.
        /// </summary>
        public void LoadReportDocumentAsync()
        {
            if (threadLoadReportDocument != null)
                return;

            threadLoadReportDocument = new Thread(LoadReportDocument);
            threadLoadReportDocument.Name = "LoadReportDocumentAsync";
            threadLoadReportDocument.Start();
        }

        /// <summary>
        /// Through reflection, reads the AppDomain's private _domainUnload and _processExit
        /// delegates and unsubscribes each handler whose target is this document, so those events
        /// stop referencing it. Any failure there, such as a missing field making GetValue throw,
        /// is logged as a warning, and the close and dispose still run.
        /// </summary>
        public static void FreeReportDocument(ReportDocument reportDocument)
        {
            if (reportDocument == null)
                return;

            try
            {
                Delegate domainUnload = (Delegate)typeof(AppDomain).
                    GetField("_domainUnload", BindingFlags.NonPublic | BindingFlags.Instance).
                    GetValue(AppDomain.CurrentDomain);

                Delegate[] subscribers = domainUnload.GetInvocationList();

                for (short index = 0; index < subscribers.Length; index++)
                {
                    if (subscribers[index].Target != null && subscribers[index].Target.Equals(reportDocument))
                    {
                        AppDomain.CurrentDomain.DomainUnload -= ((EventHandler)subscribers[index]);
                    }
                }

                Delegate processExit = (Delegate)typeof(AppDomain).
                    GetField("_processExit", BindingFlags.NonPublic | BindingFlags.Instance).
                    GetValue(AppDomain.CurrentDomain);

                subscribers = processExit.GetInvocationList();

                for (short index = 0; index < subscribers.Length; index++)
                {
                    if (subscribers[index].Target != null && subscribers[index].Target.Equals(reportDocument))
                    {
                        AppDomain.CurrentDomain.ProcessExit -= ((EventHandler)subscribers[index]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in FreeReportDocument method", Logger.LogLevel.WARN, typeof(Report));
                //Should write log and ignore the error.
            }

            try
            {
                reportDocument.Close();
                reportDocument.Dispose();
                reportDocument = null;
                Logger.Write("reportDocument is disposed in FreeReportDocument method", Logger.LogLevel.DEBUG, typeof(Report));
            }
            catch (Exception exp)
            {
                Logger.Write(exp.Message + " for dispose ReportDocument object in FreeReportDocument method", Logger.LogLevel.WARN, typeof(Report));
            }
        }

        /// <summary>
        /// The target format comes from the export file name. NoFormat copies the raw data file: an
        /// existing target is deleted first, with errors ignored, and File.Copy throws if it still
        /// exists. Every other format is exported by the engine.
        /// </summary>
        public void Export(string exportFile)
        {
            DateTime beginDT = DateTime.Now;
            ExportFormatType formatType = ReportUtility.GetExportFormatType(exportFile);

            if (formatType == ExportFormatType.NoFormat)
            {
                try
                {
                    File.Delete(exportFile);
                }
                catch { }

                File.Copy(ReportDataFile, exportFile);
            }
            else
            {
                // lock throws on a null object, so a document must be loaded before any non-raw
                // export.
                lock (reportDocument)
                {
                    if (formatType == ExportFormatType.Excel)
                    {
                        ReportUtility.ExportForExcel(reportDocument, exportFile);
                    }
                    else
                    {
                        reportDocument.ExportToDisk(formatType, exportFile);
                        // PDF output is rearranged in place; whether content pages move depends on
                        // the configuration file name and the client name.
                        if (formatType == ExportFormatType.PortableDocFormat)
                        {
                            Logger.Write("Before call ArrangeContent.", Logger.LogLevel.DEBUG, GetType());
                            ReportUtility.ArrangeContent(exportFile, ReportUtility.NeedMoveContentPage(configFile.FileName, ReportServiceImp.ClientName));
                        }
                    }

                    Logger.Write("formatType is " + formatType.ToString(), Logger.LogLevel.DEBUG, GetType());
                }
            }

            DateTime endDT = DateTime.Now;

            TimeSpan span = endDT - beginDT;
            Logger.Write("Export time cost " + span.TotalMilliseconds, Logger.LogLevel.DEBUG, GetType());
        }

        public void UpdateReportDocumentAsync(bool disposeOldReportDocument)
        {
            new Thread(UpdateReportDocument).Start(disposeOldReportDocument);
        }

        /// <summary>
        /// Clears the document reference before starting the cloner, so LoadReportDocument and
        /// FillReportDataSet see no document until UpdateReportDocument stores the clone's result.
        /// </summary>
        public void CloneReportDocumentAsync()
        {
            isCloning = true;
            reportDocument = null;
            reportDocumentCloner.CloneAsync();
        }

        /// <summary>
        /// Polls at most 100 times at 100 ms each, about 10 seconds, then returns without telling
        /// the caller whether the clone finished.
        /// </summary>
        public void WaitForCloneDoneIfNeed()
        {
            int countDown = 0;
            while (isCloning && countDown++ < 100)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The report file is checked first, because the filter and schema file names are derived
        /// from the configured report path. The filter is loaded before CreateSchemaFile, which
        /// passes it to reportSchema.Create.
        /// </summary>
        private void LoadConfigFile(string file)
        {
            Logger.Write("begin call LoadConfigFile method", Logger.LogLevel.DEBUG, GetType());
            configFile = new ReportConfiguration(file);

            if (!configFile.Load())
                throw new Exception("Load Report Configuration file " + file + " failed");

            SetReportFile(configFile.ReportFile);
            commonSchemaFile = ReportUtility.GetCommonSchemaFilename(configFile.FileName, configFile.DatabaseSchemaFile);
            string filterFilename = ReportUtility.GetTableFilterFilename(configFile.ReportFile);
            tableFilterFile = new TableFilter(reportFile, filterFilename);
            Logger.Write("before create table file in LoadConfigFile method", Logger.LogLevel.DEBUG, GetType());
            tableFilterFile.Load(false);
            Logger.Write("after create table file in LoadConfigFile method", Logger.LogLevel.DEBUG, GetType());
            string schemaFilename = ReportUtility.GetReportSchemaFilename(configFile.ReportFile);
            reportSchema = new ReportSchema(schemaFilename);
            CreateSchemaFile();
            Logger.Write("after create schema file in LoadConfigFile method", Logger.LogLevel.DEBUG, GetType());
        }

        public void CreateSchemaFile()
        {
            reportSchema.Create(commonSchemaFile, tableFilterFile);
        }

        /// <summary>
        /// Throws unless the path is non-empty and the file exists; only then is the field
        /// assigned.
        /// </summary>
        private void SetReportFile(string reportFile)
        {
            if (string.IsNullOrEmpty(reportFile))
            {
                throw new ArgumentNullException("Crystal Report File cannot be empty or null.");
            }

            if (!File.Exists(reportFile))
            {
                throw new FileNotFoundException("Crystal Report file does not exist, path: " + reportFile);
            }

            this.reportFile = reportFile;
        }

        /// <summary>
        /// Creates a new document and overwrites the field without closing the old one, so callers
        /// free the previous document first. The report is opened through a temporary copy of the
        /// file.
        /// </summary>
        private void InternalLoadReportDocument()
        {
            lock (loadReportLock)
            {
                reportDocument = new ReportDocument();
                reportDocument.Load(reportFile, OpenReportMethod.OpenReportByTempCopy);
            }
        }

        /// <summary>
        /// The cloner writes straight into the field through its out parameter. isCloning is
        /// cleared even when the result is null, so waiters stop polling.
        /// </summary>
        private void UpdateReportDocument(object disposeOldReportDocument)
        {
            reportDocumentCloner.UpdateReportDocument(out reportDocument);
            isCloning = false;

            if (reportDocument == null)
            {
                Logger.Write("reportDocument is null in UpdateReportDocument method", Logger.LogLevel.ERROR, GetType());
            }
        }

        /// <summary>
        /// Aborts the async load thread if it is still running, ignoring any error, before freeing
        /// the document it may be filling, then the cloner and the data.
        /// </summary>
        private void UnloadReport()
        {
            if (threadLoadReportDocument != null && threadLoadReportDocument.ThreadState == ThreadState.Running)
            {
                try
                {
                    threadLoadReportDocument.Abort();
                }
                catch { }
            }

            FreeReportDocument(reportDocument);
            reportDocumentCloner.Dispose();
            if (dataFile != null)
                dataFile.Dispose();
        }

        /// <summary>
        /// Returns false when the schema file never appears or SetDataSource fails, throws when no
        /// document is loaded, and otherwise returns true after adjusting logos.
        /// </summary>
        private bool FillReportDataSet()
        {
            if (ReportDataFile == null)
            {
                throw new Exception("ReportData cannot be null.");
            }

            lock (this)
            {
                if (reportDocument == null)
                {
                    Logger.Write("Should load report document before export report. report file is " + reportFile, Logger.LogLevel.DEBUG, GetType());
                    throw new Exception("Should load report document before export report.");
                }

                // May replace reportDocument when a logo changed, so the document used below can
                // differ from the one checked above.
                GetReportDataSet();

                // Waits for the schema file for up to 20000 ms in 100 ms steps, which is at most
                // 200 checks.
                int waitTimeMs = 20000;
                while (!File.Exists(reportSchema.SchemaFile) && waitTimeMs > 0)
                {
                    waitTimeMs -= 100;
                    Thread.Sleep(100);
                }

                if (!File.Exists(reportSchema.SchemaFile))
                {
                    Logger.Write("Can not generate the report.", Logger.LogLevel.ERROR, GetType());
                    return false;
                }
                else
                {
                    // Reading IsLoaded serves as a probe: if it throws, the document is treated as
                    // unusable, freed, and loaded again before binding.
                    try {
                        bool isLoaded = reportDocument.IsLoaded;
                    }
                    catch(Exception exp){
                        Logger.Write("Exception in reportDocument.IsLoaded:" + exp.Message, Logger.LogLevel.ERROR, GetType());
                        if (reportDocument != null) {
                            try {
                                FreeReportDocument(reportDocument);
                            } catch (Exception e2) { Logger.Write("reportDocument close:" + e2.StackTrace, Logger.LogLevel.DEBUG, GetType()); }
                        }
                        InternalLoadReportDocument();
                    }

                    Logger.Write("reportDocument.FilePath:" + reportDocument.FilePath, Logger.LogLevel.DEBUG, GetType());
                    Logger.Write("reportDocument Data File path:" + dataFile.FileName, Logger.LogLevel.DEBUG, GetType());
                    try
                    {
                        reportDocument.SetDataSource(dataFile.ReportDataSet);
                        try {
                            // Records the first row's meta_data_file value from the first table. A
                            // missing table, row or column is skipped silently, and a non-string
                            // value becomes null, which Dispose skips.
                            tempFiles.Add(dataFile.ReportDataSet.Tables[0].Rows[0][MetaDataFileColumnName] as string);
                        }
                        catch{}
                    }
                    catch(Exception exp)
                    {
                        Logger.Write(exp.Message + " in SetDataSource method.", Logger.LogLevel.WARN, GetType());
                        return false;
                    }

                    // The field is passed by ref, and logos are adjusted using the remembered left
                    // and right sizes.
                    ReportDocUtil repUtil= new ReportDocUtil(ref reportDocument);
                    repUtil.AdjustLogos(leftLogoFlag, rightLogoFlag);
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds ReportData from the same file name with a freshly created schema and loads it.
        /// Both logo checks always run, because each one updates its remembered size, and any
        /// change reloads the document from disk once.
        /// </summary>
        private void GetReportDataSet()
        {
            string tmpFile = dataFile.FileName;
            CreateSchemaFile();
            dataFile = new ReportData(tmpFile, tableFilterFile, reportSchema);
            dataFile.Load();

            bool needReload = false;

            if(NeedReloadReport(LogosTableName, LeftLogoName, ref leftLogoFlag))
            {
                needReload = true;
            }

            if (NeedReloadReport(LogosTableName, RightLogoName, ref rightLogoFlag))
            {
                needReload = true;
            }

            if (needReload)
            {
                ReloadReportDocument();
            }
        }

        private void ReloadReportDocument()
        {
            FreeReportDocument(reportDocument);
            InternalLoadReportDocument();
        }

        /// <summary>
        /// A HasImage result of 0 means the logo is absent and 1 means it is present; any other
        /// value is logged and returns false without touching the flag. The first call only records
        /// a size and never asks for a reload. Example: with a stored size of 200x80, a new 200x60
        /// image returns true and stores 200x60. A logo that disappears after being present also
        /// returns true and stores -1,-1. Exceptions are logged and the value computed so far is
        /// returned.
        /// </summary>
        private bool NeedReloadReport(string table, string imageName, ref ImageHolder imageFlag)
        {
            bool reload = false;

            try
            {
                Image newImage = null;
                int logoRet = dataFile.HasImage(table, imageName, out newImage);                

                if (logoRet < 0 || logoRet > 1)
                {
                    Logger.Write("HasLogo return invalid value. value is " + logoRet + ",logo name is " + imageName, Logger.LogLevel.WARN, GetType());
                    return false;
                }

                if (logoRet == 0)
                {
                    if (imageFlag == null)
                    {
                        imageFlag = new ImageHolder(-1, -1);
                    }
                    else
                    {
                        if (imageFlag.Width != -1)
                        {
                            reload = true;                            
                            imageFlag = new ImageHolder(-1, -1);
                        }
                    }
                }
                else if (logoRet == 1)
                {
                    if (imageFlag == null)
                    {
                        imageFlag = new ImageHolder(newImage.Width, newImage.Height);
                    }
                    else
                    {
                        if (imageFlag.Width != newImage.Width || imageFlag.Height != newImage.Height)
                        {
                            reload = true;
                            imageFlag = new ImageHolder(newImage.Width, newImage.Height);
                        }
                    }
                }

                // The image is needed only for its dimensions, so it is released once they have
                // been compared.
                if (newImage != null)
                    newImage.Dispose();
            }
            catch (Exception exp)
            {
                Logger.Write("Exception in Report.NeedReloadReport:" + exp.Message, Logger.LogLevel.WARN, GetType());
            }
            return reload;
        }

        /// <summary>
        /// Unloads everything, then deletes each recorded temporary file that is non-empty and
        /// still exists, ignoring deletion errors.
        /// </summary>
        public void Dispose()
        {
            UnloadReport();

            foreach (string f in tempFiles)
            {
                if (!string.IsNullOrEmpty(f) && File.Exists(f))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch { }
                }
            }
        }
    }
}
