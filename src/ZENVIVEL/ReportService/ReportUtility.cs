/*
 * Helper routines for report output: mapping file extensions to image and Crystal export formats,
 * and deriving schema, table-filter and cache paths from report and config locations.
 * Table-of-contents settings come from a per-user registry key or from a config file's defaults
 * and are encoded as 2, 1 or -1. ArrangeContent hands that code and a PDF path to a worker thread,
 * which uses Acrobat automation to find the "TABLE OF CONTENTS" page and move it and the pages
 * after it to the front. GetViewerType reads, or creates, a small XML settings file once and
 * caches the answer in a static field.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Threading;
using ZENVIVEL.LogService;
using Acrobat;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace ZENVIVEL.ReportService
{
    /// <summary>
    /// 报表工具
    /// </summary>
    public class ReportUtility
    {
        /// <summary>
        /// Cache for GetViewerType; None means the settings file has not been read yet.
        /// </summary>
        private static ViewerType viewerType = ViewerType.None;
        public static string reportOptionNode = @"Software\Landmark Graphics Corporation\EDT\5000.1\OpenWells\";
        /// <summary>
        /// 返回图像格式
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <returns>图像类型</returns>
        public static ImageFormat GetImageType(string filename)
        {
            // A name with no extension gives "" here and falls through to MemoryBmp.
            string ext = Path.GetExtension(filename).ToLower();

            if (ext == ".jpeg" || ext == ".jpg")
            {
                return ImageFormat.Jpeg;
            }
            else if (ext == ".gif")
            {
                return ImageFormat.Gif;
            }
            else if (ext == ".bmp")
            {
                return ImageFormat.Bmp;
            }
            else if (ext == ".tiff" || ext == ".tif")
            {
                return ImageFormat.Tiff;
            }
            else if (ext == ".icon" || ext == ".ico")
            {
                return ImageFormat.Icon;
            }

            else if (ext == ".png")
            {
                return ImageFormat.Png;
            }

            else if (ext == ".emf")
            {
                return ImageFormat.Emf;
            }

            else
            {
                return ImageFormat.MemoryBmp;
            }

        }

        public static string GetCommonSchemaFilename(string cfgFile, string xsdFile)
        {
            string currDir = Path.GetDirectoryName(cfgFile);
            int pos = currDir.LastIndexOf(@"OutputReports");
            // 13 is the length of "OutputReports", so "C:\a\OutputReports\Well\x.cfg" gives
            // "C:\a\OutputReports\Common\" plus xsdFile.
            string uomDir = currDir.Substring(0, pos + 13) + @"\Common\";
            return uomDir + xsdFile;
        }

        public static string GetEdmCacheFolderPath(string dsn)
        {
            string Appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The dsn is wrapped in braces and the result ends with a backslash, under the user's
            // local application-data folder.
            string EdmFolderPath = Path.Combine(Appdata, @"Landmark\cache\{" + dsn + @"}\");
            return EdmFolderPath;
        }

        public static string GetReportSchemaFilename(string reportFile)
        {
            string dirName = Path.GetDirectoryName(reportFile);
            string fileName = Path.GetFileNameWithoutExtension(reportFile);
            // "C:\r\Daily.rpt" becomes "C:\r\DailyFiltered.xsd".
            return Path.Combine(dirName, fileName + @"Filtered.xsd");
        }

        public static string GetTableFilterFilename(string reportFile)
        {
            string dirName = Path.GetDirectoryName(reportFile);
            string fileName = Path.GetFileNameWithoutExtension(reportFile);
            // "C:\r\Daily.rpt" becomes "C:\r\DailyTables.xml".
            return Path.Combine(dirName, fileName + @"Tables.xml");
        }

        /// <summary>
        ///  this method get the information whether contentpage should be moved according to DrillingHistory.config 
        /// </summary>
        public static int NeedMoveContentPage(string configFile, string clientName)
        {
            try
            {
                // The client name is compared without regard to case and uses its own fixed
                // registry key instead of one derived from the config path.
                if (!string.IsNullOrEmpty(clientName) && clientName.ToLower() == "wellplan")
                {
                    return NeedMoveContentPageForWellplan();
                }
                // If the config directory has no "OutputReports" segment, GetKey throws and the
                // catch below returns -1.
                string key = GetKey(configFile);
                RegistryKey currentUser = Registry.CurrentUser;
                Logger.Write("key is " + key + " in NeedMoveContentPage method.", Logger.LogLevel.Debug, typeof(ReportUtility));
                RegistryKey contentKey = currentUser.OpenSubKey(key);
                // With no registry key, the config file's default values decide: contents on and
                // cover on gives 2, contents on without cover gives 1, contents off or option
                // missing gives -1.
                if (contentKey == null)
                {
                    Logger.Write("contentKey is null in NeedMoveContentPage method.", Logger.LogLevel.Debug, typeof(ReportUtility));
                    XmlDocument doc = new XmlDocument();
                    doc.Load(configFile);
                    XmlNode contentNode = doc.SelectSingleNode("/config_file/settings/options/option[@id='TableofContents']");
                    if (contentNode != null)
                    {
                        string defaultValueAttribute = "default_value";
                        XmlAttribute value = contentNode.Attributes[defaultValueAttribute];
                        if (value != null && value.Value == "1")
                        {
                            XmlNode node = doc.SelectSingleNode("/config_file/settings/options/option[@id='CoverPage']");
                            if (node != null && node.Attributes[defaultValueAttribute] != null && node.Attributes[defaultValueAttribute].Value == "1")
                            {
                                return 2;
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    // The using block closes the registry key after GetIndex has read it.
                    using (contentKey)
                        return GetIndex(contentKey);
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("Exception happens in NeedMoveContent method, it is {0}", e.Message), Logger.LogLevel.Error, typeof(ReportUtility));
                return -1;
            }
        }

        private static int NeedMoveContentPageForWellplan()
        {
            string key = @"Software\Landmark Graphics Corporation\EDT\5000.1\Wellplan\Report Options\";
            RegistryKey currentUser = Registry.CurrentUser;
            Logger.Write("key is " + key + " in NeedMoveContentPageForWellplan method.", Logger.LogLevel.Debug, typeof(ReportUtility));
            RegistryKey contentKey = currentUser.OpenSubKey(key);
            if (contentKey == null)
            {
                Logger.Write("contentKey is null in NeedMoveContentPage method.", Logger.LogLevel.Debug, typeof(ReportUtility));
                // When this fixed key is missing, both pages are treated as enabled and 2 is
                // returned.
                return 2;
            }
            using (contentKey)
                return GetIndex(contentKey);
        }

        private static int GetIndex(RegistryKey contentKey)
        {
            // Missing values default to "1", so an absent TableofContents or CoverPage value
            // counts as enabled; for example, only TableofContents = "1" present yields 2.
            if ("1".Equals(contentKey.GetValue("TableofContents", "1").ToString()))
            {
                if ("1".Equals(contentKey.GetValue("CoverPage", "1").ToString()))
                {
                    return 2;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                return -1;
            }

        }

        private static string GetKey(string configFile)
        {
            FileInfo fileInfo = new FileInfo(configFile);
            string directoryFullName = fileInfo.Directory.FullName;
            int index = directoryFullName.IndexOf("OutputReports");
            // For a config in "C:\x\OutputReports\Drilling\", the key is reportOptionNode followed
            // by "OutputReports\Drilling".
            string key = reportOptionNode + directoryFullName.Substring(index);
            return key;
        }
        public static ViewerType GetViewerType()
        {
            // After the first call the cached value is returned, so later changes to the settings
            // file are not seen.
            if (viewerType != ViewerType.None)
                return viewerType;
            try
            {
                String Appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                String LMRMFolderPath = Path.Combine(Appdata, @"Landmark\ReportManager 5000.1");
                String ReportConfigPath = Path.Combine(LMRMFolderPath, @"ReportManager.config");
                //Get view type from config file;If not exsit,create one and set to PDF viewer type
                if (File.Exists(ReportConfigPath) == true)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(ReportConfigPath);
                    XmlNode typeNode = xmlDocument.SelectSingleNode("ReportManager/ViewerType");
                    // Only the text "CR", in any letter case, selects the Crystal viewer; any
                    // other text or a missing node selects PDF.
                    if (typeNode != null && String.Equals(typeNode.InnerText, "CR", StringComparison.OrdinalIgnoreCase))
                    {
                        viewerType = ViewerType.CrystalReport;
                    }
                    else
                    {
                        viewerType = ViewerType.Pdf;
                    }
                }
                else
                {
                    // A missing settings file is created with ViewerType set to PDF, creating the
                    // folder first if needed.
                    XmlDocument Document = new XmlDocument();
                    Document.AppendChild(Document.CreateXmlDeclaration("1.0", "UTF-8", String.Empty));
                    XmlElement elementRoot = Document.CreateElement("ReportManager");
                    XmlElement elementType = Document.CreateElement("ViewerType");
                    XmlText textType = Document.CreateTextNode("PDF");
                    Document.AppendChild(elementRoot).AppendChild(elementType).AppendChild(textType);
                    if (!Directory.Exists(LMRMFolderPath))
                    {
                        Directory.CreateDirectory(LMRMFolderPath);
                    }
                    Document.Save(ReportConfigPath);
                    viewerType = ViewerType.Pdf;
                }
            }
            catch
            {
                // Any failure while reading or writing the settings falls back to PDF, and that
                // value is cached too.
                viewerType = ViewerType.Pdf;
            }
            return viewerType;
        }

        /// <summary>
        /// Get export type from file
        /// </summary>
        /// <param name="path">file path</param>
        public static ExportFormatType GetExportFormatType(string path)
        {
            // The last dot is searched in the whole path, so "C:\r.v\report" yields "v\report",
            // which maps to the PDF default.
            int index = path.LastIndexOf('.');
            string type = null;
            if (index == -1)
            {
                type = path;
            }
            else
            {
                type = path.Substring(index + 1);
            }
            // Unrecognised extensions keep this PDF default.
            ExportFormatType exportType = ExportFormatType.PortableDocFormat;
            switch (type.ToLower())
            {
                case "pdf":
                    exportType = ExportFormatType.PortableDocFormat;
                    break;
                case "xls":
                    exportType = ExportFormatType.Excel;
                    break;
                case "doc":
                    exportType = ExportFormatType.WordForWindows;
                    break;
                case "rtf":
                    exportType = ExportFormatType.RichText;
                    break;
                case "xml":
                    exportType = ExportFormatType.NoFormat;
                    break;
                case "rpt":
                    exportType = ExportFormatType.CrystalReport;
                    break;
                case "txt":
                    exportType = ExportFormatType.TabSeperatedText;
                    break;
                default:
                    break;
            }
            return exportType;

        }


        private static void DoArrangeContent(object argument)
        {
            Argument arg = argument as Argument;
            int needMove = arg.NeedMove;
            string path = arg.PdfPath;
            // A negative code means no move is needed, which counts as success.
            if (needMove < 0)
            {
                Logger.Write("needMove is " + needMove, Logger.LogLevel.Debug, typeof(ReportUtility));
                arg.ReturnValue = true;

                return;
            }
            // The first MovePage target is 0 when code 2 is given and -1 when code 1 is given, and
            // it grows by one for each page moved.
            int i = needMove - 2;
            DateTime dtStart = DateTime.Now;
            {
                if (!File.Exists(path))
                {
                    arg.ReturnValue = false;

                    return;
                }
                CAcroApp app = null;
                try
                {
                    FileInfo file = new FileInfo(path);
                    string originalPDFPath = file.FullName;
                    // The PDF is renamed to "temp" plus its name in the same folder, opened from
                    // there, and saved back to the original path after the move.
                    path = file.Directory + @"\temp" + file.Name;
                    int end = 0;

                    app = new AcroAppClass();
                    app.Hide();
                    CAcroAVDoc avDoc = new AcroAVDocClass();

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    File.Move(originalPDFPath, path);

                    // If Acrobat cannot open the renamed file, it is moved back to its original
                    // name and the method reports failure.
                    if (avDoc.Open(path, ""))
                    {
                        CAcroPDDoc pdDoc = (CAcroPDDoc)avDoc.GetPDDoc();
                        end = pdDoc.GetNumPages();
                        string docName = pdDoc.GetFileName();

                        int contentPage = GetContentPage(pdDoc);
                        Logger.Write("Content Page No is " + contentPage, Logger.LogLevel.Debug, typeof(ReportUtility));
                        if (contentPage > 0)
                        {
                            bool result = false;
                            // Example: 10 pages with contents found at index 7 and code 2 give
                            // MovePage(0,7), MovePage(1,8), MovePage(2,9); only the last call's
                            // result decides the log message.
                            for (int p = contentPage; p < end; p++)
                            {
                                result = pdDoc.MovePage(i++, p);
                            }
                            pdDoc.Save(1, originalPDFPath);
                            pdDoc.Close();
                            if (result)
                            {
                                Logger.Write(string.Format("{0} has been rearranged the pages.", docName), Logger.LogLevel.Debug, typeof(ReportUtility));
                            }
                        }
                        avDoc.Close(0);
                    }
                    else
                    {
                        File.Move(path, originalPDFPath);
                        arg.ReturnValue = false;

                        return;
                    }
                    // When the save recreated the original file the temp copy is deleted,
                    // otherwise the temp copy is renamed back so the PDF is not lost.
                    if (File.Exists(path))//判断屏蔽不抛出异常
                    {
                        if (File.Exists(originalPDFPath))
                            File.Delete(path);
                        else
                            File.Move(path, originalPDFPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(string.Format("Exception happens when ArrangeContent,error message is {0}", ex.Message), Logger.LogLevel.Error, typeof(ReportUtility));

                    arg.ReturnValue = false;

                    return;
                }
                finally
                {
                    // The Acrobat application is closed on every path, including after an
                    // exception.
                    if (app != null)
                    {
                        app.CloseAllDocs();
                        app.Unlock();
                        app.Exit();
                    }
                }
            }

            DateTime dtEnd = DateTime.Now;
            Console.WriteLine("cost time:" + (dtEnd - dtStart));
            arg.ReturnValue = true;
        }

        /// <summary>
        ///  this method should be called in view fold event. change the content page to the specific location
        /// </summary>
        public static bool ArrangeContent(string pdfPath, int needMove)
        {
            // The work runs on a separate thread, but Join makes the caller wait, and the outcome
            // comes back through the shared Argument object.
            Thread thread = new Thread(new ParameterizedThreadStart(ReportUtility.DoArrangeContent));
            Argument arg = new Argument(pdfPath, needMove, false);
            thread.Start(arg);
            thread.Join();
            return arg.ReturnValue;
        }


        private static int GetContentPage(CAcroPDDoc pdDoc)
        {
            // Pages are scanned from last to first, so the last page whose text contains the
            // heading is returned; -1 means none was found or an error occurred.
            int end = pdDoc.GetNumPages();
            string docName = pdDoc.GetFileName();

            int result = -1;
            try
            {
                for (int i = end - 1; i >= 0; i--)
                {
                    CAcroPDPage pPage = (CAcroPDPage)pdDoc.AcquirePage(i);
                    CAcroPoint point = (CAcroPoint)pPage.GetSize();

                    // The selection rectangle covers the whole page, from the origin to the page's
                    // width and height.
                    CAcroRect cropBoxRect = new AcroRectClass();
                    cropBoxRect.Left = 0;
                    cropBoxRect.right = point.x;
                    cropBoxRect.Top = point.y;
                    cropBoxRect.bottom = 0;
                    CAcroPDTextSelect ts = (CAcroPDTextSelect)pdDoc.CreateTextSelect(i, cropBoxRect);
                    if (ts != null)
                    {
                        System.Text.StringBuilder text = new System.Text.StringBuilder();
                        for (int j = 0; j < ts.GetNumText(); j++)
                        {
                            // Words are joined in upper case, so the heading is matched in any
                            // letter case.
                            text.Append(ts.GetText(j).ToUpper()); // page words is not column
                            if (text.ToString().Contains("TABLE OF CONTENTS"))
                            {
                                ts.Destroy();
                                // The text selection is destroyed before returning, on both the
                                // found and not-found paths.
                                return i;
                            }
                        }
                        ts.Destroy();
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("Exception happens when GetContentPage,error message is {0}", ex.Message), Logger.LogLevel.Error, typeof(ReportUtility));
            }
            return result;
        }

        public static void ExportForExcel(ReportDocument reportDocument, string targetFileName)
        {
            // The document's own export options are changed in place, so later exports of the same
            // document start from these settings.
            ExportOptions exportOptions = reportDocument.ExportOptions;
            exportOptions.ExportFormatType = ExportFormatType.Excel;
            exportOptions.ExportDestinationType = ExportDestinationType.DiskFile;
            DiskFileDestinationOptions diskFileDestinationOptions = new DiskFileDestinationOptions();
            diskFileDestinationOptions.DiskFileName = targetFileName;
            exportOptions.DestinationOptions = diskFileDestinationOptions;
            ExcelFormatOptions excelFormatOptions = new ExcelFormatOptions();
            // Column widths follow the content and only the detail section is exported.
            excelFormatOptions.ExcelUseConstantColumnWidth = false;
            excelFormatOptions.ExcelAreaType = AreaSectionKind.Detail;
            exportOptions.FormatOptions = excelFormatOptions;
            reportDocument.Export();
        }
    }


    /// <summary>
    /// Carries the PDF path and move code into the worker thread, and ReturnValue carries the
    /// result back after Join.
    /// </summary>
    class Argument
    {
        string pdfPath;
        int needMove;
        bool returnValue;

        public Argument()
        {
        }

        public Argument(string pdfPath, int needMove, bool returnValue)
        {
            this.PdfPath = pdfPath;
            this.NeedMove = needMove;
            this.ReturnValue = returnValue;
        }

        public string PdfPath
        {
            get { return pdfPath; }
            set { pdfPath = value; }
        }

        public int NeedMove
        {
            get { return needMove; }
            set { needMove = value; }
        }

        public bool ReturnValue
        {
            get { return returnValue; }
            set { returnValue = value; }
        }
    }

}
