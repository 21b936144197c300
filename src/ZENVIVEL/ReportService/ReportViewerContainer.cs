/*
 * The one MDI window that holds every report viewer. Its toolbar drives the active viewer:
 * paging, go to page, zoom, print, export, e-mail and the report's XML data. Closing the window
 * closes the viewers and hides it, so that it serves the next preview.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CrystalDecisions.Shared;
using ZENVIVEL.ReportService.Properties;

namespace ZENVIVEL.ReportService
{
    /// <summary>
    /// MDI parent for ViewerForm windows. Every toolbar action goes through RunOnViewer, which
    /// looks up ActiveViewer and then refreshes the buttons, so clicks made when no viewer is open
    /// do nothing.
    /// </summary>
    public class ReportViewerContainer : Form
    {
        private ToolStrip toolStrip = new ToolStrip();
        private ToolStripButton tbbFirst;
        private ToolStripButton tbbPrev;
        private ToolStripButton tbbNext;
        private ToolStripButton tbbLast;
        private ToolStripButton tbbGotoPage;
        private ToolStripDropDownButton tbbZoom;
        private ToolStripButton tbbPrint;
        private ToolStripButton tbbExport;
        private ToolStripButton tbbEmail;
        private ToolStripButton tbbTree;
        /// <summary>
        /// The viewer that has announced it is closing. It can still be an MDI child, or the active
        /// one, so ActiveViewer and the toolbar skip it.
        /// </summary>
        private ViewerForm closingViewer;

        public ReportViewerContainer()
        {
            IsMdiContainer = true;
            Text = "Report Viewer";
            Icon = Resources.App;
            Size = new Size(1024, 720);
            tbbFirst = AddButton("First Page", (viewer) => viewer.ShowFirstPage());
            tbbPrev = AddButton("Previous Page", (viewer) => viewer.ShowPreviousPage());
            tbbNext = AddButton("Next Page", (viewer) => viewer.ShowNextPage());
            tbbLast = AddButton("Last Page", (viewer) => viewer.ShowLastPage());
            tbbGotoPage = AddButton("Go to Page", GotoPage);
            tbbGotoPage.Image = Resources.tbbGotoPage;
            tbbZoom = new ToolStripDropDownButton("Zoom", Resources.tbbZoom);
            // The two fitting zooms come first in the drop-down, then the fixed percentages.
            tbbZoom.DropDownItems.Add("Page Width", null, (sender, e) => RunOnViewer((viewer) => viewer.ZoomToPageWidth()));
            tbbZoom.DropDownItems.Add("Whole Page", null, (sender, e) => RunOnViewer((viewer) => viewer.ZoomToWholePage()));
            foreach (int percent in new int[] { 400, 200, 150, 100, 75, 50, 25 })
            {
                // Each menu item's handler captures its own copy of the percent, so the 400% item
                // calls Zoom(400) and the 25% item calls Zoom(25).
                int size = percent;
                tbbZoom.DropDownItems.Add(size + "%", null, (sender, e) => RunOnViewer((viewer) => viewer.Zoom(size)));
            }
            toolStrip.Items.Add(tbbZoom);
            tbbPrint = AddButton("Print", (viewer) => viewer.ShowPrintDialog());
            tbbPrint.Image = Resources.tbbPrint;
            tbbExport = AddButton("Export", Export);
            tbbExport.Image = Resources.tbbExport;
            tbbEmail = AddButton("E-mail", Email);
            tbbEmail.Image = Resources.tbbEmail;
            tbbTree = AddButton("XML Data", ShowXmlData);
            tbbTree.Image = Resources.tbbTree;
            Controls.Add(toolStrip);
            // The buttons are refreshed whenever the active child changes. The call below sets the
            // starting state: with no viewer, every button is disabled and paging shows the grayed
            // images.
            MdiChildActivate += (sender, e) => UpdateToolbar();
            UpdateToolbar();
        }

        /// <summary>
        /// Restores the container even when it is hidden or minimized, then makes the given viewer
        /// the active one. The toolbar is refreshed last, so the buttons match that viewer.
        /// </summary>
        public void ForceToShow(ViewerForm viewer)
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
            // A viewer whose window was made before it joined this window is activated only once
            // it is shown again here; a PdfViewer loads its file on activation.
            viewer.Hide();
            viewer.Show();
            viewer.Activate();
            UpdateToolbar();
        }

        public void MdiChildAdded()
        {
            UpdateToolbar();
        }

        /// <summary>
        /// Called while the viewer is still a child, so the toolbar is worked out from the viewers
        /// that remain.
        /// </summary>
        public void MdiChildClosing(ViewerForm viewer)
        {
            closingViewer = viewer;
            UpdateToolbar();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first, so a FormClosing handler can cancel. Only a close made by
            // the user is turned into a hide; other reasons, such as application exit, close the
            // window for real.
            base.OnFormClosing(e);
            if (e.Cancel || e.CloseReason != CloseReason.UserClosing)
                return;
            // MdiChildren is read once as an array before the loop, so closing the viewers inside
            // the loop does not disturb it.
            foreach (Form viewer in MdiChildren)
                viewer.Close();
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Normally the active child. If that child is missing, closing or disposed, it falls back
        /// to the last other ViewerForm in MdiChildren order; for example, while A of viewers A and
        /// B closes, it gives B. It gives null when no viewer is left.
        /// </summary>
        private ViewerForm ActiveViewer
        {
            get
            {
                ViewerForm viewer = ActiveMdiChild as ViewerForm;
                if (viewer == null || viewer == closingViewer || viewer.IsDisposed)
                {
                    viewer = null;
                    foreach (Form child in MdiChildren)
                    {
                        if (child != closingViewer && child is ViewerForm)
                            viewer = (ViewerForm)child;
                    }
                }
                return viewer;
            }
        }

        private void UpdateToolbar()
        {
            ViewerForm viewer = ActiveViewer;
            // With no viewer, first and last are both true, so all four paging buttons are
            // disabled. A one-page report gives the same result.
            bool first = viewer == null || viewer.IsFirstPage();
            bool last = viewer == null || viewer.IsLastPage();
            tbbFirst.Image = first ? Resources.tbbFirstGrayed : Resources.tbbFirst;
            tbbPrev.Image = first ? Resources.tbbPrevGrayed : Resources.tbbPrev;
            tbbNext.Image = last ? Resources.tbbNextGrayed : Resources.tbbNext;
            tbbLast.Image = last ? Resources.tbbLastGrayed : Resources.tbbLast;
            tbbFirst.Enabled = tbbPrev.Enabled = !first;
            tbbNext.Enabled = tbbLast.Enabled = !last;
            foreach (ToolStripItem item in new ToolStripItem[] { tbbGotoPage, tbbZoom, tbbPrint, tbbExport, tbbEmail, tbbTree })
                item.Enabled = viewer != null;
        }

        private ToolStripButton AddButton(string text, Action<ViewerForm> action)
        {
            ToolStripButton button = new ToolStripButton(text);
            button.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            button.Click += (sender, e) => RunOnViewer(action);
            toolStrip.Items.Add(button);
            return button;
        }

        private void RunOnViewer(Action<ViewerForm> action)
        {
            ViewerForm viewer = ActiveViewer;
            if (viewer != null)
                action(viewer);
            UpdateToolbar();
        }

        /// <summary>
        /// The dialog is modal and owned by the container. Cancelling leaves the page unchanged.
        /// </summary>
        private void GotoPage(ViewerForm viewer)
        {
            using (GotoPageForm gotoPageForm = new GotoPageForm())
            {
                if (gotoPageForm.ShowDialog(this) == DialogResult.OK)
                    viewer.ShowPage(gotoPageForm.GotoPage);
            }
        }

        private void Export(ViewerForm viewer)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Adobe Acrobat (*.pdf)|*.pdf|Microsoft Excel (*.xls)|*.xls|Microsoft Word (*.doc)|*.doc|Rich Text Format (*.rtf)|*.rtf|XML Data (*.xml)|*.xml|Crystal Report (*.rpt)|*.rpt|Plain Text (*.txt)|*.txt";
                saveFileDialog.Title = "Export";
                saveFileDialog.RestoreDirectory = true;
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The format is chosen from the chosen file name. A name that maps to no export
                // format gets a copy of the report's data file instead, overwriting any existing
                // file of that name.
                ExportFormatType formatType = ReportUtility.GetExportFormatType(saveFileDialog.FileName);
                if (formatType == ExportFormatType.NoFormat)
                    File.Copy(viewer.ReportDataFile.FileName, saveFileDialog.FileName, true);
                else
                    viewer.SaveToDisk(formatType, saveFileDialog.FileName);
            }
        }

        private void Email(ViewerForm viewer)
        {
            // A folder of its own, so that the attachment is never the PDF a viewer shows and deletes.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Angle brackets in the viewer's caption become underscores in the file name, since
            // Windows file names cannot contain them. The e-mail is sent only when the PDF export
            // reports success.
            string pdfFile = Path.Combine(folder, viewer.Text.Replace('<', '_').Replace('>', '_') + ".pdf");
            if (viewer.SaveToDisk(ExportFormatType.PortableDocFormat, pdfFile))
                new EmailManager().SendWithAttachment("", viewer.ReportTitle, "", pdfFile);
        }

        /// <summary>
        /// Opens a modeless window on the report's schema and data file. It is not disposed here,
        /// and each click opens another window.
        /// </summary>
        private void ShowXmlData(ViewerForm viewer)
        {
            XmlValidationForm xmlValidationForm = new XmlValidationForm();
            xmlValidationForm.parentform = this;
            xmlValidationForm.XSDFile = viewer.ReportSchemaFile;
            xmlValidationForm.XmlFile = viewer.ReportDataFile.FileName;
            xmlValidationForm.Show();
        }
    }
}
