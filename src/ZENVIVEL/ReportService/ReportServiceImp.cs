/*
 * Serves report requests by caching one Report per config file path in reportDic, then exporting,
 * printing or previewing it. Previews open as MDI child viewers inside a shared container window.
 * Load calls lock on an object kept per path in configFileLock and drop it when they finish.
 * AddReport, under the reportDic lock, decides which Report is kept, and a Report that loses that
 * race is disposed. Export, print and preview reuse a cached Report after waiting on any pending
 * clone, or else build, load and try to cache a new one. Dialogs, viewer creation and the PDF
 * check are marshalled onto the thread of the form passed to SetForm, so SetForm must come before
 * those calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZENVIVEL.LogService;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace ZENVIVEL.ReportService
{
	[Guid("A3D2503F-5A1A-4dc3-8178-CB4036A5155E")]
    public class ReportServiceImp : IReportService, IDisposable
    {
        [DllImport("user32.dll")]
        private static extern int MoveWindow(IntPtr hwnd, int left, int top, int width, int height, int repaint);

        #region ReportViewerClosed event 

        public event EventHandler ReportViewerClosed;
        #endregion

        #region fields
        /// <summary>
        /// Keyed by config file path and guarded by locking the dictionary itself; entries are
        /// disposed by UnloadReport or Dispose.
        /// </summary>
        private Dictionary<string, Report> reportDic = new Dictionary<string, Report>();
        /// <summary>
        /// Maps a config file path to the object its load calls lock on; the dictionary itself is
        /// the lock for adding and removing entries.
        /// </summary>
        private Dictionary<string, object> configFileLock = new Dictionary<string, object>();
        /// <summary>
        /// Null until IsPdfReady first runs, then holds its cached result.
        /// </summary>
        private bool? isPdfReady;
        private ReportViewerContainer reportViewerContainer = new ReportViewerContainer();
        /// <summary>
        /// Stays 0 until IsPdfReady runs, then set to 50 when PDF viewing works and -1 when it does
        /// not.
        /// </summary>
        private int maxReportsCount = 0;
        private bool needCloseAcroRd32Process = false;
        private Form containerForm;
        /// <summary>
        /// Static, so all instances share one value.
        /// </summary>
        private static string clientName;
        private readonly string AdobeReaderNotInstalled = "The Adobe Reader is not installed on your computer. Please install it and try again.";
        private readonly string InstallAdobeReader = "Please install Adobe Reader";
        #endregion

        #region Constructor
        /// <summary>
        /// Forwards the closing of the viewer container as this service's ReportViewerClosed event.
        /// </summary>
        public ReportServiceImp()
        {
            reportViewerContainer.FormClosing += new FormClosingEventHandler(reportViewerContainer_FormClosing);
        }
        #endregion

        #region SetForm method 
        public void SetForm(Form form)
        {
            this.containerForm = form;
        }
        #endregion

        #region handle reportViewerContainer.FormClosing event
        /// <summary>
        /// Raised while the container is closing, with this service as sender and empty event args.
        /// </summary>
        void reportViewerContainer_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (ReportViewerClosed != null)
                ReportViewerClosed(this, EventArgs.Empty);
        }
        #endregion

        #region InitConfigFileLock method 
        /// <summary>
        /// Returns the lock object already stored for this path, or creates and stores one, so the
        /// first caller for a path defines the object that later callers share.
        /// </summary>
        private object InitConfigFileLock(string configFile)
        {
            object result; 
            lock (configFileLock)
            {
                if (configFileLock.ContainsKey(configFile))
                    result = configFileLock[configFile];
                else
                {
                    object fileLock = new object();
                    configFileLock.Add(configFile, fileLock);
                    result = fileLock;
                }
            }
            return result;
        }
        #endregion

        #region ClearConfigFileLock method 
        /// <summary>
        /// Runs once a load call ends, even on failure; the next InitConfigFileLock call for that
        /// path then creates a fresh object.
        /// </summary>
        private void ClearConfigFileLock(string configFile)
        {
            lock (configFileLock)
            {
                if (configFileLock.ContainsKey(configFile))
                    configFileLock.Remove(configFile);
            }
        }
        #endregion

        #region DoLoadReport method 
        /// <summary>
        /// Returns if the path is already cached; otherwise the new Report loads its document only
        /// after AddReport accepts it, and is disposed if another call cached one first.
        /// </summary>
        private void DoLoadReport(string configFile)
        {
            Report report = GetReport(configFile);
            if (report != null)
            {
                Logger.Write("Report has been in the cache, LoadReport end", Logger.LogLevel.DEBUG, this.GetType());
                return;
            }
            report = new Report(configFile);
            if (AddReport(configFile, report))
                report.LoadReportDocument();
            else
                report.Dispose();
        }
        #endregion

        #region DoLoadReportAsync method 
        /// <summary>
        /// Same flow as DoLoadReport, except that the accepted Report starts loading its document
        /// asynchronously.
        /// </summary>
        private void DoLoadReportAsync(string configFile)
        {
            Report report = GetReport(configFile);
            if (report != null)
            {
                Logger.Write("Report has been in the cache, LoadReportAsync end", Logger.LogLevel.DEBUG, this.GetType());
                return;
            }
            report = new Report(configFile);
            if (AddReport(configFile, report))
                report.LoadReportDocumentAsync();
            else
                report.Dispose();
        }
        #endregion

        #region ClientName property
        public static string ClientName
        {
            get { return ReportServiceImp.clientName; }
            set { ReportServiceImp.clientName = value; }
        }
        #endregion

        #region LoadReport method 
        /// <summary>
        /// Exceptions are logged and not rethrown, so callers cannot tell from this call whether
        /// the report was cached.
        /// </summary>
        public void LoadReport(string configFile)
        {
            Logger.Write("LoadReport begin", Logger.LogLevel.DEBUG, this.GetType());
            object fileLock = InitConfigFileLock(configFile);
            try
            {
                lock (fileLock)
                {
                    DoLoadReport(configFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in LoadReport method.", Logger.LogLevel.ERROR, this.GetType());
            }
            finally
            {
                ClearConfigFileLock(configFile);
            }
            Logger.Write("LoadReport end", Logger.LogLevel.DEBUG, this.GetType());
        }
        #endregion

        #region LoadReportAsync method 
        /// <summary>
        /// Mirrors LoadReport but uses the asynchronous load.
        /// </summary>
        public void LoadReportAsync(string configFile)
        {
            Logger.Write("LoadReportAsync begin", Logger.LogLevel.DEBUG, this.GetType());
            object fileLock = InitConfigFileLock(configFile);
            try
            {
                lock (fileLock)
                {
                    DoLoadReportAsync(configFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in LoadReport method.", Logger.LogLevel.ERROR, this.GetType());
            }
            finally
            {
                ClearConfigFileLock(configFile);
            }
            Logger.Write("LoadReportAsync end", Logger.LogLevel.DEBUG, this.GetType());
        }
        #endregion

        #region UnloadReport method 
        /// <summary>
        /// Does nothing when the path is not cached.
        /// </summary>
        public void UnloadReport(string configFile)
        {
            lock (reportDic)
            {
                if (reportDic.ContainsKey(configFile))
                {
                    reportDic[configFile].Dispose();
                    reportDic.Remove(configFile);
                }
            }
        }
        #endregion

        #region GetOutputFileName method
        /// <summary>
        /// Takes the default name from config_file/settings/title, with each invalid file-name
        /// character replaced by '_', e.g. "Q1/Q2" becomes "Q1_Q2"; if the config cannot be read,
        /// the default stays empty. Shows a save dialog and returns the chosen path, or an empty
        /// string on cancel.
        /// </summary>
        private string GetOutputFileName(string configFile)
        {
            string defaultFileName = string.Empty;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(configFile);
                XmlNode xmlNode = xmlDoc.SelectSingleNode("config_file/settings/title");
                if (xmlNode != null)
                {
                    defaultFileName = xmlNode.InnerText;
                    if (!string.IsNullOrEmpty(defaultFileName))
                    {
                        char[] badCharacters = Path.GetInvalidFileNameChars();
                        foreach (char badChar in badCharacters)
                        {
                            defaultFileName = defaultFileName.Replace(badChar, '_');
                        }
                    }
                    Logger.Write("defaultFileName is " + defaultFileName, Logger.LogLevel.DEBUG, this.GetType());
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in GetOutputFileName method.", Logger.LogLevel.DEBUG, this.GetType());
            }
            string outputFileName = null;
            // The delegate runs on containerForm's thread and always assigns outputFileName,
            // either the chosen path or string.Empty; the loop below polls every 100 ms until that
            // assignment has been made.
            containerForm.Invoke(new EventHandler((object sender, EventArgs e) =>
            {
                // The hidden helper form owns the dialog and is closed on both the OK and cancel
                // paths.
                Form form = CreateContainer();
                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = "Adobe Acrobat (*.pdf)|*.pdf|Microsoft Excel (*.xls)|*.xls|Microsoft Word (*.doc)|*.doc|Rich Text Format (*.rtf)|*.rtf|XML Data (*.xml)|*.xml|Crystal Report (*.rpt)|*.rpt|Plain Text (*.txt)|*.txt";
                    saveFileDialog.FilterIndex = 0;
                    saveFileDialog.Title = "Save as";
                    saveFileDialog.RestoreDirectory = true;
                    saveFileDialog.FileName = defaultFileName;
                    if (saveFileDialog.ShowDialog(form) == DialogResult.OK)
                    {
                        form.Close();
                        outputFileName = saveFileDialog.FileName;
                        Logger.Write("outputFileName is " + outputFileName, Logger.LogLevel.DEBUG, this.GetType());
                        return;
                    }
                }
                form.Close();
                outputFileName = string.Empty;
            }), containerForm, EventArgs.Empty);
            while (outputFileName == null)
            {
                System.Threading.Thread.Sleep(100);
            }
            return outputFileName;
        }
        #endregion

        #region ExportReport method 
        /// <summary>
        /// An empty outputFile means the user is asked for a path, and cancelling that dialog ends
        /// the export without writing anything.
        /// </summary>
        public void ExportReport(string configFile, string dataFile, string outputFile)
        {
            Logger.Write("ExportReport begins", Logger.LogLevel.DEBUG, this.GetType());
            if (string.IsNullOrEmpty(outputFile))
                outputFile = GetOutputFileName(configFile);
            if (string.IsNullOrEmpty(outputFile))
            {
                Logger.Write("ExportReport end because outputFile is null or empty.", Logger.LogLevel.DEBUG, this.GetType());
                return;
            }
            // Only the part after the last backslash is cleaned, e.g. C:\out\a?b.pdf becomes
            // C:\out\a_b.pdf; a path without a backslash is left unchanged.
            int index = outputFile.LastIndexOf('\\');
            if (index >= 0)
            {
                string file = outputFile.Substring(index + 1, outputFile.Length - index - 1);
                string path = outputFile.Substring(0, index);
                char[] badChars = Path.GetInvalidFileNameChars();
                bool dirty = false;
                foreach (char c in badChars)
                {
                    if (file.IndexOf(c) >= 0)
                    {
                        file = file.Replace(c, '_');
                        dirty = true;
                    }
                }
                if (dirty)
                {
                    outputFile = Path.Combine(path, file);
                    Logger.Write("outputFile after filter is " + outputFile, Logger.LogLevel.DEBUG, this.GetType());
                }
            }

            Report report = GetReport(configFile);
            if (report != null)
            {
                Logger.Write("Begin ExportReport (with preload)", Logger.LogLevel.DEBUG, this.GetType());
                // A cached Report may still be cloning after a preview started
                // CloneReportDocumentAsync, so the code waits before giving it new data.
                report.WaitForCloneDoneIfNeed();
                report.ReportDataFile = dataFile;
                report.Export(outputFile);
                // Clears the data once the export is done, so the cached Report keeps its document
                // but not this data.
                report.ClearReportDataSet();
                Logger.Write("ExportReport ends (with preload)", Logger.LogLevel.DEBUG, this.GetType());
            }
            else
            {
                Logger.Write("Begin ExportReport (without preload)", Logger.LogLevel.DEBUG, this.GetType());
                // The new Report is exported first and then offered to the cache; if another call
                // cached one meanwhile, this one is disposed.
                report = new Report(configFile);
                report.LoadReportDocument();
                report.ReportDataFile = dataFile;
                report.Export(outputFile);
                report.ClearReportDataSet();
                if (!AddReport(configFile, report))
                    report.Dispose();
                Logger.Write("ExportReport ends (without preload)", Logger.LogLevel.DEBUG, this.GetType());
            }
        }
        #endregion

        #region PrintReport method 
        /// <summary>
        /// Follows the same cached or uncached flow as ExportReport; an empty printer name makes
        /// Print show a printer dialog.
        /// </summary>
        public void PrintReport(string configFile, string dataFile, string printer, short copies)
        {
            Logger.Write("PrintReport begins.", Logger.LogLevel.DEBUG, this.GetType());
            if (!string.IsNullOrEmpty(printer))
                Logger.Write("printer is " + printer, Logger.LogLevel.DEBUG, this.GetType());

            Report report = GetReport(configFile);
            if (report != null)
            {
                Logger.Write("Begin PrintReport (with preload)", Logger.LogLevel.DEBUG, this.GetType());
                report.WaitForCloneDoneIfNeed();
                report.ReportDataFile = dataFile;
                Print(report.ReportDocument, printer, copies);
                report.ClearReportDataSet();
                Logger.Write("PrintReport ends (with preload)", Logger.LogLevel.DEBUG, this.GetType());
            }
            else
            {
                Logger.Write("Begin PrintReport (without preload)", Logger.LogLevel.DEBUG, this.GetType());
                report = new Report(configFile);
                report.LoadReportDocument();
                report.ReportDataFile = dataFile;
                Print(report.ReportDocument, printer, copies);
                report.ClearReportDataSet();
                if (!AddReport(configFile, report))
                    report.Dispose();
                Logger.Write("PrintReport ends (without preload)", Logger.LogLevel.DEBUG, this.GetType());
            }
        }
        #endregion

        #region CreateContainer method 
        /// <summary>
        /// Creates an empty, borderless helper form that only serves as owner of dialogs;
        /// MoveWindow puts it at -100,-100 with zero size, and it is made visible and active
        /// briefly, then hidden. The caller must close it.
        /// </summary>
        private Form CreateContainer()
        {
            Form form = new Form();
            MoveWindow(form.Handle, -100, -100, 0, 0, 0);
            form.TopLevel = true;
            form.TopMost = true;
            form.Visible = true;
            form.Activate();
            form.BringToFront();
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ControlBox = false;
            form.ShowIcon = false;
            form.ShowInTaskbar = false;
            form.Text = string.Empty;
            form.Visible = false;
            return form;
        }
        #endregion

        #region PreviewReport method 
        /// <summary>
        /// Errors anywhere are logged with their stack trace and not rethrown.
        /// </summary>
        public void PreviewReport(string configFile, string dataFile)
        {
            try
            {
                ViewerType viewerType = ReportUtility.GetViewerType();
                Logger.Write("Preview " + viewerType.ToString() + " Report begins " + viewerType.ToString(), Logger.LogLevel.DEBUG, this.GetType());
                Logger.Write("config file path is " + configFile, Logger.LogLevel.DEBUG, this.GetType());
                Logger.Write("data file path is " + dataFile, Logger.LogLevel.DEBUG, this.GetType());
                // FileInfo.Length throws when the data file does not exist, which ends the preview
                // through the catch below.
                FileInfo fileInfo = new FileInfo(dataFile);
                Logger.Write("data file length is " + fileInfo.Length, Logger.LogLevel.DEBUG, this.GetType());
                Report report = GetReport(configFile);
                if (report != null)
                {
                    report.WaitForCloneDoneIfNeed();
                    // The document is loaded again even for a cached Report before the new data is
                    // set.
                    report.LoadReportDocument();
                    report.ReportDataFile = dataFile;
                    Logger.Write("using cached report object for preview", Logger.LogLevel.DEBUG, this.GetType());
                    Logger.Write("dataFile size is " + dataFile.Length, Logger.LogLevel.DEBUG, this.GetType());
                }
                else
                {
                    report = new Report(configFile);
                    report.LoadReportDocument();
                    report.ReportDataFile = dataFile;
                    Logger.Write("using uncached report object for preview", Logger.LogLevel.DEBUG, this.GetType());
                    Logger.Write("dataFile size is " + dataFile.Length, Logger.LogLevel.DEBUG, this.GetType());
                    // The return value is ignored: if another call cached a Report meanwhile, this
                    // one is still shown but not cached.
                    AddReport(configFile, report);
                }

                // When PDF viewing is unavailable, the user is told once by IsPdfReady and the
                // preview stops here.
                if (viewerType == ViewerType.Pdf
                    && !IsPdfReady(true))
                    return;

                ViewerForm viewer = CreateViewerByType(viewerType);
                viewer.ReportDocument = report.ReportDocument;
                //pass the report file name used for exporting
                viewer.ReportFile = report.ReportFile;
                viewer.ReportTitle = report.ReportTitle;
                viewer.ReportSchemaFile = report.ReportSchemaFile;
                viewer.ReportDataFile = report.ReportData;
                if (viewerType == ViewerType.Pdf)
                {
                    // PDF previews show a copy exported to a unique file in the temp folder.
                    string tempPdfFile = GetTempPdfFilename(report.ReportTitle);
                    report.Export(tempPdfFile);
                    ((PdfViewer)viewer).PdfFilename = tempPdfFile;
                }

                // Runs on the viewer's own thread, which CreateViewerByType set to containerForm's
                // thread.
                viewer.Invoke(new EventHandler((object sender, EventArgs e) =>
                {
                    viewer.MdiParent = reportViewerContainer;
                    viewer.WindowState = FormWindowState.Maximized;
                    // Gives the window a title not already used by an open viewer.
                    viewer.Text = GetAvailableViewerTitle(report.ReportTitle);
                    viewer.Show();
                    viewer.Activate();

                    reportViewerContainer.ForceToShow(viewer);
                }), viewer, EventArgs.Empty);

                // Only Crystal viewers trigger the asynchronous clone and update; later export,
                // print and preview calls wait on the clone through WaitForCloneDoneIfNeed.
                if (viewerType == ViewerType.CrystalReport)
                {
                    report.CloneReportDocumentAsync();
                    report.UpdateReportDocumentAsync(false);
                }
                Logger.Write("PreviewReport end, its type is " + viewerType.ToString(), Logger.LogLevel.DEBUG, this.GetType());
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in PreviewReport method.", Logger.LogLevel.ERROR, this.GetType());
                Logger.Write("Exception's stacktrace:" + ex.StackTrace, Logger.LogLevel.ERROR, this.GetType());
            }
        }
        #endregion

        #region GetTableListXml method 
        /// <summary>
        /// Loads the report synchronously into the cache, then has the cached Report write its
        /// schema file; if loading failed there is nothing cached and only an error is logged.
        /// </summary>
        public void GetTableListXml(string configFile)
        {
            Logger.Write("Begin call GetTableListXml", Logger.LogLevel.DEBUG, this.GetType());
            LoadReport(configFile);
            Report report = GetReport(configFile);
            if (report != null)
                report.CreateSchemaFile();
            else
                Logger.Write("can not get report in cache in GetTableListXml method.", Logger.LogLevel.ERROR, this.GetType());
            Logger.Write("End call GetTableListXml", Logger.LogLevel.DEBUG, this.GetType());
        }
        #endregion

        #region GetAvailableReportCount method 
        /// <summary>
        /// Returns 255 for the Crystal viewer, the free viewer slots for PDF, -1 when PDF viewing
        /// is unavailable, and 25 for any other viewer type; the PDF check may run here without a
        /// message box.
        /// </summary>
        public int GetAvailableReportCount()
        {
            ViewerType viewerType = ReportUtility.GetViewerType();
            if (viewerType == ViewerType.CrystalReport)
            {
                return 255;
            }
            else if (viewerType == ViewerType.Pdf)
            {
                if (IsPdfReady(false))
                {
                    // Clamped at zero, e.g. a limit of 50 with 52 open viewers gives 0.
                    int count = maxReportsCount - reportViewerContainer.MdiChildren.Length;
                    if (count > 0)
                        return count;
                    else
                        return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                Logger.Write("viewerType is invalid.", Logger.LogLevel.WARN, this.GetType());
                return 25;
            }
        }
        #endregion

        #region GetOpenReportCount method 
        public int GetOpenReportCount()
        {
            if (reportViewerContainer != null)
                return reportViewerContainer.MdiChildren.Length;
            return 0;
        }
        #endregion

        #region ReportCount Property
        /// <summary>
        /// Counts cached Reports, not open viewer windows.
        /// </summary>
        public int ReportCount
        {
            get
            {
                return reportDic.Count;
            }
        }
        #endregion

        #region AddReport method 
        /// <summary>
        /// The first Report stored for a path wins; on false the caller keeps ownership of the
        /// rejected Report and must dispose it.
        /// </summary>
        private bool AddReport(string configFile, Report report)
        {
            lock (reportDic)
            {
                if (!reportDic.ContainsKey(configFile))
                {
                    reportDic.Add(configFile, report);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion

        #region GetReport method 
        private Report GetReport(string configFile)
        {
            lock (reportDic)
            {
                if (reportDic.ContainsKey(configFile))
                {
                    return reportDic[configFile];
                }
                return null;
            }
        }
        #endregion

        #region GetTempPdfFilename method 
        /// <summary>
        /// Invalid file-name characters become '_', then a numeric suffix is added until the name
        /// is free, e.g. Sales.pdf, then Sales_2.pdf, then Sales_3.pdf.
        /// </summary>
        private string GetTempPdfFilename(string title)
        {
            foreach(char c in Path.GetInvalidFileNameChars())
            {
                title = title.Replace(c, '_');
            }
            string tempPath = Path.GetTempPath();
            string pdfTemp = Path.Combine(tempPath, string.Format("{0}.pdf", title));
            int index = 2;
            while (File.Exists(pdfTemp))
            {
                pdfTemp = Path.Combine(tempPath, string.Format("{0}_{1}.pdf", title, index));
                index++;
            }
            Logger.Write("temp pdf file name is " + pdfTemp, Logger.LogLevel.DEBUG, this.GetType());
            return pdfTemp;
        }
        #endregion

        #region CreateViewerByType method 
        /// <summary>
        /// The viewer is constructed inside Invoke on containerForm's thread, so that thread owns
        /// its window; any type other than CrystalReport yields a PdfViewer.
        /// </summary>
        private ViewerForm CreateViewerByType(ViewerType viewType)
        {
            ViewerForm viewerForm = null;
            containerForm.Invoke(new EventHandler((object sender, EventArgs e) =>
            {
                if (viewType == ViewerType.CrystalReport)
				{
					viewerForm = new ReportViewer();
                }
                else
                {
                    viewerForm = new PdfViewer();
                }
            }), reportViewerContainer, EventArgs.Empty);
            return viewerForm;
        }
        #endregion

        #region IsPdfReady method 
        /// <summary>
        /// Runs the check once and returns the cached result afterwards, so a message box can
        /// appear only on the first call made with showMessageBox true. The check creates and
        /// disposes a PdfViewer on the UI thread.
        /// </summary>
        private bool IsPdfReady(bool showMessageBox)
        {
            if (isPdfReady.HasValue)
                return (bool)isPdfReady;
            // Starts as true so that either catch only has to set false.
            isPdfReady = true;

            DateTime start = System.DateTime.Now;

            try
            {
                containerForm.Invoke(new EventHandler((object sender, EventArgs e) =>
                {
                    try
                    {
                        PdfViewer pdfViewer = new PdfViewer();
                        pdfViewer.Dispose();
                    }
                    catch
                    {
                        isPdfReady = false;
                    }
                }), containerForm, EventArgs.Empty);

                needCloseAcroRd32Process = true;
            }
            catch 
            {
                isPdfReady = false;
            }
            
            if (!(bool)isPdfReady)
            {
                // These limits are what GetAvailableReportCount reports as free PDF slots.
                maxReportsCount = -1;
                Logger.Write("Adobe Reader or Acrobat has not been installed", Logger.LogLevel.ERROR, this.GetType());
                if (showMessageBox)
                { 
                    MessageBox.Show(AdobeReaderNotInstalled, InstallAdobeReader, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                maxReportsCount = 50;
                TimeSpan span = System.DateTime.Now - start;
                Logger.Write("IsPdfReady method takes time " + span.TotalMilliseconds + " ms", Logger.LogLevel.DEBUG, this.GetType());
            }
            return (bool)isPdfReady;
        }
        #endregion

        #region Dispose method 
        /// <summary>
        /// Disposes and clears every cached Report; the viewer container and its open viewers are
        /// not touched here.
        /// </summary>
        public void Dispose()
        {
            lock (reportDic)
            {
                foreach (Report report in reportDic.Values)
                {
                    report.Dispose();
                }
                reportDic.Clear();
            }
        }
        #endregion

        #region ClosePdfReader method 
        private void ClosePdfReader()
        {
            System.Diagnostics.Process[] pdfReaders = System.Diagnostics.Process.GetProcessesByName("AcroRd32");

            if (pdfReaders.Length > 0)
            {
                if (pdfReaders[0].MainWindowHandle.ToInt32() == 0)
                {
                    try
                    {
                        if (!pdfReaders[0].CloseMainWindow())
                        {
                            try
                            {
                                pdfReaders[0].Kill();
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(ex.Message + " for Kill in ClosePdfReader method.", Logger.LogLevel.WARN, this.GetType());
                            }
                        }
                        Logger.Write("ClosePdfReader method called", Logger.LogLevel.DEBUG, this.GetType());
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex.Message + " for CloseMainWindow in ClosePdfReader method.", Logger.LogLevel.WARN, this.GetType());
                    }
                }
            }
        }
        #endregion

        #region GetAvailableViewerTitle method 
        /// <summary>
        /// Returns the first title not used by an open viewer, compared without regard to case: the
        /// plain title, then "title &lt;2&gt;" up to "title &lt;1000&gt;", e.g. with "Sales" and
        /// "sales &lt;2&gt;" open it returns "Sales &lt;3&gt;". Returns empty if all of them are
        /// taken.
        /// </summary>
        private string GetAvailableViewerTitle(string title)
        {
            for (int i = 1; i <= 1000; i++)
            {
                string newTitle = null;
                if (i == 1)
                    newTitle = title;
                else
                    newTitle = string.Format("{0} <{1}>", title, i);

                bool exist = false;
                foreach (Form form in reportViewerContainer.MdiChildren)
                {
                    if (string.Compare(newTitle, form.Text, true) == 0)
                        exist = true;
                }
                if (!exist)
                    return newTitle;
            }
            return string.Empty;
        }
        #endregion

        #region Print method 
        /// <summary>
        /// Sets up a print job for the whole report, from page 1 to MaxPages, with the requested
        /// copies and the report's orientation. It prints to the named printer directly, or asks
        /// for one in a dialog when no name is given.
        /// </summary>
        private void Print(ReportDocument reportDocument, string printer, short copies)
        {
            System.Drawing.Printing.PageSettings pageSettings;
            ReportDocument rpt = reportDocument;
            System.Drawing.Printing.PrintDocument Document = new System.Drawing.Printing.PrintDocument();
            pageSettings = new System.Drawing.Printing.PageSettings();

            ReportDocUtil reportDocUtil = new ReportDocUtil(ref rpt);
            Cursor.Current = Cursors.WaitCursor;

            PrintDialog dpgPrint = new PrintDialog();
            System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();
            settings.Copies = copies;
            settings.MinimumPage = 1;
            settings.MaximumPage = reportDocUtil.MaxPages;
            settings.FromPage = 1;
            settings.ToPage = reportDocUtil.MaxPages;

            pageSettings.PrinterSettings.MinimumPage = 1;
            pageSettings.PrinterSettings.MaximumPage = reportDocUtil.MaxPages;
            pageSettings.PrinterSettings.FromPage = 1;
            pageSettings.PrinterSettings.ToPage = reportDocUtil.MaxPages;

            dpgPrint.AllowSelection = true;
            dpgPrint.AllowSomePages = true;

            if (rpt.PrintOptions.PaperOrientation == PaperOrientation.Landscape)
                pageSettings.Landscape = true;
            else
                pageSettings.Landscape = false;
            pageSettings.Color = true;

            Document.DefaultPageSettings = pageSettings;
            // settings becomes the document's PrinterSettings, and through Document it is what the
            // print dialog edits, so the user's printer, copies and page range are read back from
            // it below.
            Document.PrinterSettings = settings;
            dpgPrint.Document = Document;
            Document.DefaultPageSettings.Color = true;
            rpt.PrintOptions.PrinterDuplex = PrinterDuplex.Default;
            DialogResult result = DialogResult.OK;
            Form form = CreateContainer();
            if (!string.IsNullOrEmpty(printer))
            {
                settings.PrinterName = printer;
                dpgPrint.PrinterSettings = settings;
                dpgPrint.Reset();

                rpt.PrintOptions.PrinterName = settings.PrinterName;
            }
            else
            {
                //get printer name from setting dialog
                try
                {
                    // A dialog that throws is reported to the user and treated as a cancel.
                    result = dpgPrint.ShowDialog(form);
                }
                catch (Exception e)
                {
                    Logger.Write(e.Message, Logger.LogLevel.ERROR, this.GetType());
                    MessageBox.Show(e.Message);
                    result = DialogResult.Cancel;
                }

            }
            if (result == DialogResult.OK)
            {
                rpt.PrintOptions.PrinterName = settings.PrinterName;

                int leftMargin = reportDocUtil.LeftMargin;
                int topMargin = reportDocUtil.TopMargin;
                bool bIsChangedPaperSize = false;
                try
                {
                    // When the page is A4 but the report is laid out for Letter, the report is
                    // switched to A4 for this print and its top margin (landscape) or left margin
                    // (portrait) is set to 384.
                    if (pageSettings.PaperSize.PaperName == "A4" && 
                        rpt.PrintOptions.PaperSize == PaperSize.PaperLetter)
                    {
                        bIsChangedPaperSize = true;
                        rpt.PrintOptions.PaperSize = PaperSize.PaperA4;
                        if (pageSettings.Landscape)
                            reportDocUtil.TopMargin = 384;
                        else
                            reportDocUtil.LeftMargin = 384;

                    }
                }
                catch(Exception ex)
                {
                    Logger.Write("Applying A4 paper size settings exception thrown:" + ex.Message, Logger.LogLevel.ERROR, this.GetType());
                }

                // Prints with the copies, collation and page range held in settings.
                rpt.PrintToPrinter(settings.Copies, settings.Collate, settings.FromPage, settings.ToPage);

                //Revert the Report to the Orig.margin settings 
                try
                {
                    // Puts back Letter and the margin saved before printing, but only if the
                    // switch above was made.
                    if (pageSettings.PaperSize.PaperName == "A4")
                    {
                        if (bIsChangedPaperSize)
                        {
                            rpt.PrintOptions.PaperSize = PaperSize.PaperLetter;
                            if (pageSettings.Landscape)
                                reportDocUtil.TopMargin = topMargin;
                            else if (!pageSettings.Landscape)
                                reportDocUtil.LeftMargin = leftMargin;
                        }
                    }
                }
                catch
                {
                    Logger.Write("Applying Letter paper size settings exception thrown", Logger.LogLevel.DEBUG, this.GetType());
                }
            }
            else
            {
                Logger.Write("Print cancelled by user", Logger.LogLevel.DEBUG, this.GetType());
            }
            // The hidden owner form is closed and the cursor reset after both printing and
            // cancelling.
            form.Close();
            Cursor.Current = Cursors.Default;
        }
        #endregion
    }
}
