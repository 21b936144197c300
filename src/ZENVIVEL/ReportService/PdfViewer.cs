/*
 * Shows a report as a PDF in an Acrobat ActiveX control that fills the viewer window. The PDF path
 * is set from outside and is loaded into the control only on the first activation. Paging, zoom
 * and print calls go straight to the control. Before export, the ReportDocument is reloaded from
 * ReportFile if it cannot be used, and the data set is attached again before the base export runs.
 * Closing disposes the control and deletes the PDF file, and the base close then removes the data
 * file.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using AxAcroPDFLib;
using ZENVIVEL.LogService;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace ZENVIVEL.ReportService
{
	/// <summary>
	/// The pdf viewer derives from the ViewerForm.
	/// 
	/// </summary>
	public class PdfViewer : ViewerForm
	{
		/// <summary>
		/// Exported pdf filename and it's full name will be returned by report document's ExportToDisk method..
		/// </summary>
		private string pdfFilename;

		/// <summary>
		/// Arguments for setLayoutMode and setView: "Fit" gives the whole-page view and "FitH" the
		/// page-width view used by ZoomToPageWidth.
		/// </summary>
		private static string DefaultLayoutMode			= "SinglePage";
		private static string ViewWholePage				= "Fit";
		private static string ViewPageWidth				= "FitH";

		/// <summary>
		/// Help us to set whether the pdf reader has loaded the pdf file.
		/// If has, we need not to load it again.
		/// </summary>
		private bool hasExportPdf;

		/// <summary>
		/// Must be set before the form is first activated, because that is when the path is handed
		/// to the control; OnClosed deletes this file.
		/// </summary>
		public string PdfFilename
		{
			get { return pdfFilename; }
			set { pdfFilename = value; }
		}

        /// <summary>
		/// If no pdf control, this value will be null.
		/// </summary>
		public object PdfVersion
		{
			get { return axAcroPDF.GetVersions(); }
		}


		public PdfViewer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// InitializeComponent has to run first because it creates axAcroPDF, which the
			// following lines configure.
			viewerType = ViewerType.Pdf;

			axAcroPDF.setLayoutMode(DefaultLayoutMode);
			axAcroPDF.setView(ViewWholePage);

			// All three handlers are empty, so these control events have no effect.
			this.axAcroPDF.GotFocus += new EventHandler(axAcroPDF_GotFocus);
			this.axAcroPDF.OnMessage += new EventHandler(axAcroPDF_OnMessage);
			this.axAcroPDF.OnError += new EventHandler(axAcroPDF_OnError);
		}

        /// <summary>
        /// Export pdf to disk and then reload it (view).
        /// </summary>
        /// <param name="formatType">The export type.</param>
        /// <param name="targetFileName">The target file to export.</param>
        /// <returns>Success?</returns>
		public override bool SaveToDisk(ExportFormatType formatType, string targetFileName)
		{
            try
            {
                // This only reads IsLoaded. An exception from that read is taken to mean the
                // document can no longer be used, so a new one is loaded from ReportFile.
                bool isLoaded = ReportDocument.IsLoaded;
            }
            catch (System.Exception ex)
            {
                Logger.Write(string.Format("Exception when try to get is loaded information,error message is {0}", ex.Message), Logger.LogLevel.Error, this.GetType());

                ReportDocument = new ReportDocument();
                ReportDocument.Load(ReportFile);
            }
            try
            {
                // If attaching the data set fails, the document is freed, reloaded and attached
                // once more. A second failure is not caught here and reaches the caller, because
                // it happens before the try inside base.SaveToDisk.
                ReportDocument.SetDataSource(ReportDataFile.ReportDataSet);
            }
            catch (System.Exception)
            {
                Report.FreeReportDocument(ReportDocument);
                ReportDocument = new ReportDocument();
                ReportDocument.Load(ReportFile);
                ReportDocument.SetDataSource(ReportDataFile.ReportDataSet);
            }
			return base.SaveToDisk (formatType, targetFileName);
		}

		protected override void OnClosed(EventArgs e)
		{
			try
			{
				Logger.Write("PdfViewer is closed.", Logger.LogLevel.Debug, this.GetType());

				// The control is disposed before the file it displays is deleted.
				axAcroPDF.Dispose();

                if (!string.IsNullOrEmpty(pdfFilename) && File.Exists(pdfFilename))
                {
                    System.IO.File.Delete(pdfFilename);
                }
			}
			catch(Exception ex)
			{
				// Errors here are only logged, and base.OnClosed still runs to notify the
				// container and remove the data file.
				Logger.Write(ex.ToString() + " in OnClosed method.", Logger.LogLevel.Error, this.GetType());
			}
			base.OnClosed (e);
		}

		#region Pdf Viewer Event Handlers
		private void axAcroPDF_OnError(object sender, EventArgs e)
		{
		}

		private void axAcroPDF_OnMessage(object sender, EventArgs e)
		{
		}

		private void axAcroPDF_GotFocus(object sender, EventArgs e)
		{
		}

		private void PdfViewer_Load(object sender, System.EventArgs e)
		{
		}
		#endregion

		#region Activation Event Handler
		
		/// <summary>
		/// The pdf file is loaded when the form is first activated rather than at once,
		/// because the report may still be generated in another thread and the file
		/// may not exist yet.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnActivated(EventArgs e)
		{
			try
			{
				// The source is assigned at most once per form. If the assignment throws, the flag
				// stays false and the next activation tries again.
				if(!hasExportPdf)
				{
					axAcroPDF.src = pdfFilename;
					hasExportPdf = true;
				}
			}
			catch(Exception ex)
			{
				Logger.Write(ex.ToString(), Logger.LogLevel.Error, this.GetType());
			}
			
			base.OnActivated (e);
		}

		#endregion

		public override void ShowFirstPage()
		{
			axAcroPDF.gotoFirstPage();
			// The base navigation and zoom methods are empty in ViewerForm, so the control calls
			// do all the work.
			base.ShowFirstPage ();
		}

		public override void ShowPreviousPage()
		{
			axAcroPDF.gotoPreviousPage();
			base.ShowPreviousPage ();
		}

		public override void ShowNextPage()
		{
			axAcroPDF.gotoNextPage();
			base.ShowNextPage ();
		}

		public override void ShowLastPage()
		{
			axAcroPDF.gotoLastPage();
			base.ShowLastPage ();
		}

		public override void ShowPage(int pageIndex)
		{
			axAcroPDF.setCurrentPage(pageIndex);
			base.ShowPage (pageIndex);
		}

		/// <summary>
		/// Same as reportDocument.Zoom().
		/// </summary>
		/// <param name="size"></param>
		public override void Zoom(int size)
		{
			// The integer size is passed to setZoom as a float; for example, 150 becomes 150.0.
			axAcroPDF.setZoom(size);
			base.Zoom (size);
		}

		public override void ZoomToPageWidth()
		{
			// The page-width and whole-page views only switch the control's view mode and do not
			// call the base.
			axAcroPDF.setView(ViewPageWidth);
		}

		public override void ZoomToWholePage()
		{
			axAcroPDF.setView(ViewWholePage);
		}

        /// <summary>
        /// Prints the pdf document.
        /// </summary>
		public override void ShowPrintDialog()
		{
            // The control does the printing; the base method is empty.
            axAcroPDF.Print();
            base.ShowPrintDialog();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components is never assigned in this class, so it stays null and only the base
			// disposal runs; the control itself is disposed in OnClosed.
			if( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Created in InitializeComponent and docked to fill the form; its initial state is loaded
		/// from the form's resources.
		/// </summary>
		private AxAcroPDFLib.AxAcroPDF axAcroPDF;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PdfViewer));
            this.axAcroPDF = new AxAcroPDFLib.AxAcroPDF();
            ((System.ComponentModel.ISupportInitialize)(this.axAcroPDF)).BeginInit();
            this.SuspendLayout();
            // 
            // axAcroPDF
            // 
            this.axAcroPDF.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axAcroPDF.Enabled = true;
            this.axAcroPDF.Location = new System.Drawing.Point(0, 0);
            this.axAcroPDF.Name = "axAcroPDF";
            this.axAcroPDF.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axAcroPDF.OcxState")));
            this.axAcroPDF.Size = new System.Drawing.Size(284, 259);
            this.axAcroPDF.TabIndex = 0;
            // 
            // PdfViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 259);
            this.Controls.Add(this.axAcroPDF);
            this.Name = "PdfViewer";
            this.Text = "PdfViewer";
            this.Load += new System.EventHandler(this.PdfViewer_Load);
            ((System.ComponentModel.ISupportInitialize)(this.axAcroPDF)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

        
	}
}
