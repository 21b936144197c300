/*
 * Patches Crystal Reports formulas so that EDM metadata is initialized again. In a report that has
 * a from_app table, every formula mentioning one of a fixed list of EDM function names gets an
 * assignment line inserted after each line that declares the shared MetaDataInstance variable. The
 * report's subreports are then opened and handled the same way, recursively, each checked for its
 * own from_app table. A formula whose new text the engine rejects with a COMException is set back
 * to its old text and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CrystalDecisions.CrystalReports.Engine;
using System.Runtime.InteropServices;
using ZENVIVEL.LogService;
using CrystalDecisions.Shared;


namespace ZENVIVEL.ReportService
{
    public static class CrystalReportFormulaCorrector
    {
        const char WindowEnter = '\r';
        const char WindowReturn = '\n';

        private const string EdmDeclare = "Shared Numbervar MetaDataInstance";
        private const string EdmInitText = "MetaDataInstance := EDMInitMetaData({from_app.meta_data_file});";
        const string FromAppTableName = "from_app";

        #region EdmReInitFunction

        /// <summary>
        /// Formulas are handled before subreports, and a report without from_app returns at once,
        /// so its subreports are not visited either.
        /// </summary>
        public static void CorrectEdmReInit(ReportDocument reportDocument)
        {
            if (!IsContainFromAppTable(reportDocument))
            {
                return;
            }

            foreach (FormulaFieldDefinition field in reportDocument.DataDefinition.FormulaFields)
            {
                string formula = field.Text;
                if (IsContainEdmFunction(formula))
                {
                    try
                    {
                        field.Text = ReInitInFormula(formula);
                        Logger.Write("Correct Edm Formula Successful, Formula Name:" + field.Name, Logger.LogLevel.INFO, typeof(CrystalReportFormulaCorrector));
                    }
                    catch (COMException)
                    {
                        // Puts the original text back so a rejected assignment leaves the formula
                        // as it was; the exception is logged, not rethrown.
                        field.Text = formula;
                        Logger.Write("Correct Edm Formula Failure, Formula Name:" + field.Name, Logger.LogLevel.WARN, typeof(CrystalReportFormulaCorrector));
                    }
                }
            }
            SCRCollection reportObjects = reportDocument.ReportDefinition.ReportObjects;
            foreach (ReportObject reportObject in reportObjects)
            {
                if (reportObject.Kind == ReportObjectKind.SubreportObject)
                {
                    SubreportObject subReport = reportObject as SubreportObject;
                    ReportDocument subReportDocument = reportDocument.OpenSubreport(subReport.SubreportName);
                    CorrectEdmReInit(subReportDocument);
                }
            }
        }

        /// <summary>
        /// Returns true if report contains a table named "from_app"
        /// </summary>
        private static bool IsContainFromAppTable(ReportDocument reportDocument)
        {
            foreach (Table table in reportDocument.Database.Tables)
            {
                // Names match case-insensitively under the invariant culture, so From_App also
                // counts.
                if (String.Compare(FromAppTableName, table.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Splitting on both CR and LF with empty entries removed makes a CR LF pair one break and
        /// drops blank lines; each kept line is re-added with AppendLine, so the result ends with a
        /// newline. Example: the declaration line, a blank line and EDMFormatNumber(x) come back as
        /// the declaration, the init line and EDMFormatNumber(x), each on its own line.
        /// </summary>
        private static string ReInitInFormula(string formula)
        {
            StringBuilder newFormula = new StringBuilder();
            string[] linesInFormula = formula.Split(WindowLineSplit, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in linesInFormula)
            {
                newFormula.AppendLine(line);
                if (line.IndexOf(EdmDeclare, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    newFormula.AppendLine(EdmInitText);
                }
            }
            return newFormula.ToString();
        }

        /// <summary>
        /// A case-insensitive substring test, so a name inside a longer identifier or a comment
        /// also matches; null or empty text never matches.
        /// </summary>
        private static bool IsContainEdmFunction(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return false;
            }
            foreach (string edmFunctionName in edmFunctionNameList)
            {
                if (formula.IndexOf(edmFunctionName, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this list exists
        /// when the constructor fills it.
        /// </summary>
        private static List<string> edmFunctionNameList = new List<string>();
        private static char[] WindowLineSplit = new char[] { WindowEnter, WindowReturn };
        static CrystalReportFormulaCorrector()
        {
            #region edmFunctionFormulaList
            edmFunctionNameList.AddRange(
                new string[]{
                        "EDM_2003_14",
                        "EDMExtractTabDelimitedOption",
                        "EDMFormatNumber",
                        "EDMGetDecimalPlaces",
                        "EDMGetLabel",
                        "EDMGetMeasureId",
                        "EDMGetPrecision",
                        "EDMGetReportLabel",
                        "EDMGetUnitLabel",
                        "EDMMetaFormatNumber",}
                );
            #endregion
        }
        #endregion
    }
}
