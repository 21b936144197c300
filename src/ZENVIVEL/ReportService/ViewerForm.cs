/*
 * Base MDI child window for report viewers. It holds the loaded ReportDocument, the report file
 * and the ReportData behind it, exports to Excel or PDF, and defines empty paging, zoom and print
 * hooks that derived viewers override. Loading and closing both notify the ReportViewerContainer
 * parent. Closing also disposes the ReportData and deletes the file it names.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using ZENVIVEL.ReportService.Properties;

namespace ZENVIVEL.ReportService
{
	public class ViewerForm : Form
	{
		private ReportDocument reportDocument;
		private string reportFile;
		private string reportTitle;
		private string reportSchemaFile;
		/// <summary>
		/// Set by derived viewers in their constructors; PdfViewer sets ViewerType.Pdf.
		/// </summary>
		protected ViewerType viewerType;
		/// <summary>
		/// This form owns it: OnClosed disposes it and deletes the file it names.
		/// </summary>
		protected ReportData dataFile;

		public string ReportFile
		{
			get { return reportFile; }
			set { reportFile = value; }
		}
		public string ReportTitle
		{
			get { return reportTitle; }
			set { reportTitle = value; }
		}
		public ReportData ReportDataFile
		{
			get { return dataFile; }
			set { dataFile = value; }
		}
		public string ReportSchemaFile
		{
			get { return reportSchemaFile; }
			set { reportSchemaFile = value; }
		}

		public ReportDocument ReportDocument
		{
			get { return reportDocument; }
			set { reportDocument = value; }
		}

		protected override void OnClosed(EventArgs e)
		{
			// The container is told before any cleanup runs, and the cast requires the MDI parent
			// to be a ReportViewerContainer.
			if ( this.MdiParent != null )
			{
				((ReportViewerContainer)MdiParent).MdiChildClosing(this);
			}
			// Delete the Report Data file.
			if ( dataFile != null )
			{
				// The file name is read before the object is disposed, because the name is still
				// needed for the delete that follows.
				string dataFileName = dataFile.FileName;
				if ( !string.IsNullOrEmpty(dataFileName) && File.Exists(dataFileName) )
				{
					// Dispose the report data first so that the file can be deleted.
					try
					{
						// Any error from disposing or deleting is swallowed, so closing still
						// reaches base.OnClosed.
						dataFile.Dispose();
						File.Delete(dataFileName);
					}
					catch
					{
						//Do Nothing
					}
				}
				else
					dataFile.Dispose();
			}
			base.OnClosed (e);
		}

        /// <summary>
        /// Exports the report to the given file. Excel exports go through
        /// ReportUtility.ExportForExcel; pdf exports have their content arranged afterwards.
        /// </summary>
        /// <param name="formatType"></param>
        /// <param name="targetFileName"></param>
        /// <returns></returns>
        public virtual bool SaveToDisk(ExportFormatType formatType, string targetFileName)
		{
			try
			{
                // add logic for excel export
                if (formatType == ExportFormatType.Excel)
                {
                    // Excel exports skip ExportToDisk and are handed with the target name to
                    // ReportUtility.ExportForExcel.
                    ReportUtility.ExportForExcel(this.reportDocument, targetFileName);
                }
                else
                {
                    reportDocument.ExportToDisk(formatType, targetFileName);

                    if (formatType == ExportFormatType.PortableDocFormat)
                    {
                        // PDF output is post-processed in place after export. Whether content
                        // pages are moved is decided from the report file and
                        // ReportServiceImp.ClientName.
                        ReportUtility.ArrangeContent(targetFileName,
                            ReportUtility.NeedMoveContentPage(reportFile, ReportServiceImp.ClientName));

                    }
                }

				return true;
			}
			catch
			{
				// Any exception from either path turns into false, so callers learn only success
				// or failure, never the error itself.
				return false;
			}
		}

        protected override void OnLoad(EventArgs e)
        {
            this.Icon = Resources.App;
            // The container is notified after the icon is set and before base raises the Load
            // event.
            if (this.MdiParent != null)
            {
                ((ReportViewerContainer)MdiParent).MdiChildAdded();
            }
            base.OnLoad(e);
        }

        protected override void OnResize(EventArgs e)
        {
            // The window icon is hidden while maximized and shown in any other state, and this is
            // checked again on every resize.
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.ShowIcon = false;
            }
            else
            {
                this.ShowIcon = true;
            }

            base.OnResize(e);
        }

		/// <summary>
		/// These defaults do nothing; derived viewers override the ones they support, and
		/// IsFirstPage and IsLastPage return false unless overridden.
		/// </summary>
		public virtual void ShowFirstPage() {}
		public virtual void ShowPreviousPage() {}
		public virtual void ShowNextPage() {}
		public virtual void ShowLastPage() {}
		public virtual void ShowPage(int pageIndex) {}
		public virtual void Zoom(int size) {}
		public virtual void ShowPrintDialog() {}
		public virtual bool IsFirstPage() {return false;}
		public virtual bool IsLastPage() {return false;}
		public virtual void ZoomToPageWidth() {}
		public virtual void ZoomToWholePage() {}

		/// <summary>
		/// Returning true marks the key as handled, so it goes no further.
		/// </summary>
		protected override bool  ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Disable ctrl+F6 and ctrl+Tab on Crystal
			if ( keyData == ( Keys.F6 | Keys.Control ) || 
				keyData == ( Keys.Tab | Keys.Control ))
				return true;

			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
