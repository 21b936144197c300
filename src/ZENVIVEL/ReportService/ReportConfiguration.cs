/*
 * Reads one report's settings from an XML configuration file. The constructor takes the file path,
 * Load parses it and fills the fields, and the read-only properties and HasApplication expose the
 * result, so until Load has run they return only their empty defaults. Load takes the application
 * names, title, main report file, description, schema file, report type, menu text and checkbox
 * display options from fixed paths under the config_file root, and it reports failure as false
 * rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ZENVIVEL.ReportService
{
    public class ReportConfiguration
    {
        #region private fields
        private string fileName = "";
        private List<ReportDisplayOption> displayOptions = new List<ReportDisplayOption>();
        private List<string> applications = new List<string>();
        private string reportFile = "";
        private string reportTitle = "";
        private string description = "";
        private string schemaFile = "";
        private string reportType = "";
        private string menuDisplayText = "";
        #endregion

        #region constructor
        /// <summary>
        /// fileName is assigned before the check, but an empty or null path still throws, so no
        /// instance is created with one.
        /// </summary>
        public ReportConfiguration(string configurationFile)
        {
            fileName = configurationFile;
            if (string.IsNullOrEmpty(configurationFile))
            {
                throw new Exception("Report Configuration name can't be empty");
            }
        }
        #endregion

        #region public properties
        public string FileName
        {
            get
            {
                return fileName;
            }
        }
        public List<ReportDisplayOption> DisplayOptions
        {
            get
            {
                return displayOptions;
            }
        }
        public List<string> Applications
        {
            get
            {
                return applications;
            }
        }
        /// <summary>
        /// The first application in document order, or an empty string when Load found none or has
        /// not run.
        /// </summary>
        public string ApplicationTitle
        {
            get 
            {
                if (applications.Count > 0)
                {
                    return applications[0];
                }
                return "";
            }
        }

        public string ReportFile
        {
            get 
            {
                return reportFile;
            }
        }

        public string ReportTitle
        {
            get 
            {
                return reportTitle;
            }
        }

        public string Description
        {
            get 
            {
                return description;
            }
        }
        
        public string DatabaseSchemaFile
        {
            get 
            {
                return schemaFile;
            }
        }

        public string ReportType
        {
            get 
            {
                return reportType;
            }
        }

        public string MenuDisplayText
        {
            get
            {
                return menuDisplayText;
            }
        }
        #endregion

        #region public methods
        public bool Load()
        {
            // A missing file is logged and returns false without touching any field, so values
            // from an earlier Load stay.
            if (!File.Exists(fileName))
            {
                ZENVIVEL.LogService.Logger.Write("can not find the file :" + fileName, ZENVIVEL.LogService.Logger.LogLevel.ERROR, GetType());
                return false;
            }

            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops the document from fetching external DTDs or entities during
            // Load.
            xmlDoc.XmlResolver = null;


            try
            {
                xmlDoc.Load(fileName);
                XmlNodeList appList = xmlDoc.SelectNodes("/config_file/applications/app");
                if (appList != null)
                {
                    applications.Clear();
                    foreach (XmlNode app in appList)
                    {
                        // Entries with empty text are skipped, so Applications may hold fewer
                        // items than there are app elements.
                        if (!string.IsNullOrEmpty(app.InnerText))
                        {
                            applications.Add(app.InnerText);
                        }
                    }
                }

                // A setting whose node is absent keeps its previous value, so reloading a file
                // that drops an element leaves the old value in place.
                XmlNode title = xmlDoc.SelectSingleNode("/config_file/settings/title");
                if (title != null)
                {
                    reportTitle = title.InnerText;
                }

                XmlNode rptFile = xmlDoc.SelectSingleNode("/config_file/settings/main_report");
                if (rptFile != null)
                {
                    // Resolved against the config file's folder: C:\Cfg\a.xml with rpt\main.rpt
                    // gives C:\Cfg\rpt\main.rpt, and Path.Combine returns a rooted main_report
                    // path unchanged.
                    string directoryPath = rptFile.InnerText;
                    if (!string.IsNullOrEmpty(directoryPath))
                    {
                        string path = Path.GetDirectoryName(this.fileName);
                        reportFile = Path.Combine(path, directoryPath);    
                    }
                }

                XmlNode descrNode = xmlDoc.SelectSingleNode("/config_file/settings/description");
                if (descrNode != null)
                {
                    description = descrNode.InnerText;
                }

                XmlNode conNode = xmlDoc.SelectSingleNode("/config_file/settings/schema_file");
                if (conNode != null)
                {
                    schemaFile = conNode.InnerText;
                }
                

                XmlNode typeNode = xmlDoc.SelectSingleNode("/config_file/settings/report_type");
                if (typeNode != null)
                {
                    reportType = typeNode.InnerText;
                }

                XmlNode menuTextNode = xmlDoc.SelectSingleNode("/config_file/menu/display_text");
                if (menuTextNode != null)
                {
                    menuDisplayText = menuTextNode.InnerText;
                }

                // Unlike the single settings, the option list is rebuilt from scratch on every
                // Load that gets this far.
                displayOptions.Clear();

                XmlNodeList options = xmlDoc.SelectNodes("/config_file/settings/options/option");

                if(options != null)
                {
                    foreach(XmlNode option in options)
                    {
                        bool isOption = false;
                        // Only options with type="checkbox" are kept; attribute names and values
                        // are compared case-sensitively, so type="Checkbox" is skipped.
                        foreach(XmlAttribute attribute in option.Attributes)
                        {
                            if(attribute.Name == "type" && attribute.Value == "checkbox")
                            {
                                isOption = true;
                                break;
                            }
                        }
                        if(isOption)
                        {
                            ReportDisplayOption displayOption = new ReportDisplayOption();
                            foreach(XmlAttribute attribute in option.Attributes)
                            {
                                if(attribute.Name == "id")
                                {
                                    displayOption.id = attribute.Value;
                                }
                                else if(attribute.Name == "prompt")
                                {
                                    displayOption.displayText = attribute.Value;
                                }
                                else if(attribute.Name == "default_value" && attribute.Value == "1")
                                {
                                    // Set only when default_value is exactly "1"; any other value
                                    // or a missing attribute leaves display as the new option had
                                    // it.
                                    displayOption.display = true;
                                }
                            }
                            displayOptions.Add(displayOption);
                        }
                        
                    }
                }
            }
            catch (Exception)
            {

                // Any exception while parsing or reading returns false; fields assigned before it
                // keep their new values, and applications may already be cleared.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive match under the current culture against the loaded names; false before
        /// Load or when nothing matches.
        /// </summary>
        public bool HasApplication(string appName)
        {
            foreach (string app in applications)
            {
                if (string.Compare(appName, app, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
