/*
 * Loads a fresh ReportDocument of a report file in the background, so that a report whose
 * document is kept by a viewer gets a new one. UpdateReportDocument waits for the load and hands
 * the document over; Dispose frees one that was never handed over.
 */
using System;
using System.Threading;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using ZENVIVEL.LogService;

namespace ZENVIVEL.ReportService
{
    public sealed class ReportDocumentCloner : IDisposable
    {
        private string reportFile;
        private Thread cloneThread;
        private ReportDocument clonedDocument;

        public ReportDocumentCloner(string reportFile)
        {
            this.reportFile = reportFile;
        }

        public void CloneAsync()
        {
            cloneThread = new Thread(Clone);
            cloneThread.Name = "CloneReportDocument";
            cloneThread.Start();
        }

        public void UpdateReportDocument(out ReportDocument reportDocument)
        {
            WaitForClone();
            reportDocument = clonedDocument;
            clonedDocument = null;
        }

        public void Dispose()
        {
            WaitForClone();
            Report.FreeReportDocument(clonedDocument);
            clonedDocument = null;
        }

        private void Clone()
        {
            try
            {
                ReportDocument document = new ReportDocument();
                document.Load(reportFile, OpenReportMethod.OpenReportByTempCopy);
                clonedDocument = document;
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message + " in ReportDocumentCloner.Clone, rpt file is: " + reportFile, Logger.LogLevel.ERROR, GetType());
            }
        }

        private void WaitForClone()
        {
            if (cloneThread != null)
                cloneThread.Join();
            cloneThread = null;
        }
    }
}
