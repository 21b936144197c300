/*
 * Stand-in for the report engine's viewer control (CrystalDecisions.Windows.Forms): shows the
 * rendered pages of its ReportSource one page at a time, pages and zooms through them, and
 * prints them after a print dialog.
 */
using System.Drawing.Printing;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using ReportStubs;

namespace CrystalDecisions.Windows.Forms
{
    public class PageView : TextPagesControl { }

    public class CrystalReportViewer : Control
    {
        private PageView pageView = new PageView();
        private object reportSource;

        public CrystalReportViewer()
        {
            pageView.Dock = DockStyle.Fill;
            Controls.Add(pageView);
        }

        /// <summary>Creates the control's window, and so its form's, once it is placed on one.</summary>
        protected override void OnParentChanged(System.EventArgs e)
        {
            base.OnParentChanged(e);
            if (Parent != null && Parent.Handle != System.IntPtr.Zero)
                CreateHandle();
        }

        public int ActiveViewIndex { get; set; }
        public BorderStyle BorderStyle { get; set; }
        public bool DisplayGroupTree { get; set; }
        public bool EnableDrillDown { get; set; }
        public bool DisplayBackgroundEdge { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set
            {
                reportSource = value;
                ReportDocument report = value as ReportDocument;
                pageView.Pages = report == null ? null : report.RenderPages();
            }
        }

        /// <summary>1 fits the page width (150%), 2 the whole page (100%); other values are percentages.</summary>
        public void Zoom(int zoomLevel)
        {
            pageView.ZoomPercent = zoomLevel == 1 ? 150 : zoomLevel == 2 ? 100 : zoomLevel;
        }

        public void ShowFirstPage() { pageView.CurrentPage = 0; }
        public void ShowPreviousPage() { pageView.CurrentPage--; }
        public void ShowNextPage() { pageView.CurrentPage++; }
        public void ShowLastPage() { pageView.CurrentPage = pageView.PageCount - 1; }
        public void ShowNthPage(int pageNumber) { pageView.CurrentPage = pageNumber - 1; }

        public void PrintReport()
        {
            using (PrintDialog dialog = new PrintDialog())
            {
                dialog.AllowSomePages = true;
                dialog.PrinterSettings = new PrinterSettings { MinimumPage = 1, MaximumPage = pageView.PageCount, FromPage = 1, ToPage = pageView.PageCount };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    bool somePages = dialog.PrinterSettings.PrintRange == PrintRange.SomePages;
                    PagePrinter.Print(pageView.Pages, dialog.PrinterSettings, somePages ? dialog.PrinterSettings.FromPage : 0, somePages ? dialog.PrinterSettings.ToPage : 0);
                }
            }
        }
    }
}
