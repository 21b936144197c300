/*
 * Shows the form's ReportDocument in an embedded Crystal Reports viewer. On load it fixes the
 * formulas of one cost report, binds the document to the viewer and strips the viewer's extra
 * interface. The paging, zoom and print overrides each drive the embedded viewer before calling
 * the base form's version. Closing the form frees the report document.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports;
using CrystalDecisions.CrystalReports.Engine;


namespace ZENVIVEL.ReportService
{
	public class ReportViewer : ViewerForm
    {
		private System.ComponentModel.IContainer components;
		private CrystalDecisions.Windows.Forms.CrystalReportViewer CRViewer;

		public ReportViewer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			viewerType = ViewerType.CrystalReport;
			this.Load += new System.EventHandler(this.ReportViewer_Load);
			this.GotFocus += new System.EventHandler(ReportViewer_GotFocus);
			// KeyPreview lets the form see key presses before the focused child control does.
			KeyPreview = true;
			this.KeyPress += new KeyPressEventHandler(ReportViewer_KeyPress);
		}

        protected override void OnClosed(System.EventArgs e)
        {
            // The document is freed before the base close handling runs.
            Report.FreeReportDocument(this.ReportDocument);
            base.OnClosed(e);
        }

		private void ReportViewer_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void ReportViewer_GotFocus(object sender, EventArgs e)
		{
			// When the form gets focus, it passes focus to the viewer so keyboard navigation
			// reaches the report.
			CRViewer.Focus();
		}

		/// <summary>
		/// Hides portions of the form that are not necessary to provide the user with
		/// full report screen.
		/// </summary>
		private void AdjustViewer()
		{
			CRViewer.DisplayGroupTree = false;
			CRViewer.EnableDrillDown = false;
			CRViewer.DisplayBackgroundEdge = false;

			foreach (Control c in CRViewer.Controls)
			{
				if(c is StatusBar)
				{
                    c.Visible = false;
				}
				
				if(c is CrystalDecisions.Windows.Forms.PageView)
				{
					CrystalDecisions.Windows.Forms.PageView pageView = c as CrystalDecisions.Windows.Forms.PageView;

					if(pageView != null && (pageView.Controls.Count > 0))
					{
						// Only the page view's first child is changed, and only when it is a
						// TabControl.
						TabControl tabControl = pageView.Controls[0] as TabControl;
						if(tabControl != null)
						{
							// A height of 1 with Fixed sizing shrinks the page tab headers to
							// almost nothing, so the report fills the view.
							tabControl.ItemSize = new Size(0, 1);
							tabControl.SizeMode = TabSizeMode.Fixed;
							tabControl.Appearance = TabAppearance.Buttons;
						}
					}
				}
			}
		}

		private void ReportViewer_Load(object sender, System.EventArgs e)
		{
			// The match is case-insensitive, on either the file-name ending or the title, so the
			// report is caught whichever way it was opened. The correction runs before the
			// document is bound below, so the viewer shows the corrected formulas.
			if (ReportFile.EndsWith("OpenWellsMultiWellEventAFEvsActualReport.rpt", StringComparison.InvariantCultureIgnoreCase)
           || ReportTitle.Equals("AFE vs Actual Cumulative Report", StringComparison.InvariantCultureIgnoreCase))
			{
				CrystalReportFormulaCorrector.CorrectEdmReInit(this.ReportDocument);
			}

			CRViewer.ReportSource = ReportDocument;
			// This runs after binding, each time the form loads.
			AdjustViewer();
		}


		public override void ZoomToPageWidth()
		{
			// In the Crystal viewer, Zoom(1) means page width and Zoom(2) means whole page. Other
			// values are zoom percentages, as in Zoom(int).
			CRViewer.Zoom(1);
			base.ZoomToPageWidth();
		}

		public override void ZoomToWholePage()
		{
			CRViewer.Zoom(2);
			base.ZoomToWholePage();
		}

		public override void ShowFirstPage()
		{
			CRViewer.ShowFirstPage();
			base.ShowFirstPage();
		}

		public override void ShowPreviousPage()
		{
			CRViewer.ShowPreviousPage();
			base.ShowPreviousPage();
		}

		public override void ShowNextPage()
		{
			CRViewer.ShowNextPage();
			base.ShowNextPage();
		}

		public override void ShowLastPage()
		{
			CRViewer.ShowLastPage();
			base.ShowLastPage();
		}

		public override void ShowPage(int pageIndex)
		{
			CRViewer.ShowNthPage(pageIndex);
			base.ShowPage(pageIndex);
		}

		public override void Zoom(int size)
		{
			CRViewer.Zoom(size);
			base.Zoom(size);
		}	

		public override void ShowPrintDialog()
		{
			// PrintReport opens the viewer's own print dialog.
			CRViewer.PrintReport();
			base.ShowPrintDialog();
		}
		
			
		protected override void Dispose( bool disposing )
		{
			// The designer container is disposed only on explicit disposal, but the base class
			// always runs.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportViewer));
			this.CRViewer = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
			this.SuspendLayout();
			// 
			// CRViewer
			// 
			this.CRViewer.ActiveViewIndex = -1;
			this.CRViewer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.CRViewer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.CRViewer.Location = new System.Drawing.Point(0, 0);
			this.CRViewer.Name = "CRViewer";
			this.CRViewer.Size = new System.Drawing.Size(634, 488);
			this.CRViewer.TabIndex = 0;
			// 
			// ReportViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(634, 488);
			this.Controls.Add(this.CRViewer);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ReportViewer";
			this.Text = "CrystalReportViewer";
			this.ResumeLayout(false);

		}
		#endregion

	}
}
