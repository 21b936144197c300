/*
 * Stand-in for the PDF reader's viewer control (AxAcroPDFLib): a plain Control that shows the text
 * of the PDF named in src one page at a time, pages and zooms through it, and prints its pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ReportStubs;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace AxAcroPDFLib
{
    public class AxAcroPDF : TextPagesControl, ISupportInitialize
    {
        private string srcFile;

        public event EventHandler OnMessage;
        public event EventHandler OnError;

        public AxHost.State OcxState { get; set; }

        /// <summary>The PDF shown; setting it loads the text of its pages.</summary>
        public string src
        {
            get { return srcFile; }
            set
            {
                List<List<string>> pages = new List<List<string>>();
                using (PdfDocument document = PdfDocument.Open(value))
                {
                    foreach (Page page in document.GetPages())
                        pages.Add(page.GetWords().GroupBy(word => Math.Round(word.BoundingBox.Bottom)).OrderByDescending(line => line.Key)
                            .Select(line => string.Join(" ", line.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text))).ToList());
                }
                srcFile = value;
                Pages = pages;
                if (OnMessage != null)
                    OnMessage(this, EventArgs.Empty);
            }
        }

        public void BeginInit() { }

        /// <summary>Creates the control's window, and so its form's, as the reader's control does.</summary>
        public void EndInit()
        {
            if (Parent != null && Parent.Handle != IntPtr.Zero)
                CreateHandle();
        }

        public object GetVersions() { return "stand-in 1.0"; }

        public void setLayoutMode(string layoutMode) { }

        /// <summary>"FitH" shows the page width (150%), any other view the whole page (100%).</summary>
        public void setView(string viewMode)
        {
            ZoomPercent = viewMode == "FitH" ? 150 : 100;
        }

        public void setZoom(float percent) { ZoomPercent = (int)percent; }
        public void gotoFirstPage() { CurrentPage = 0; }
        public void gotoPreviousPage() { CurrentPage--; }
        public void gotoNextPage() { CurrentPage++; }
        public void gotoLastPage() { CurrentPage = PageCount - 1; }
        public void setCurrentPage(int n) { CurrentPage = n - 1; }

        /// <summary>Prints the PDF's pages to the default printer.</summary>
        public void Print()
        {
            PagePrinter.Print(Pages, new PrinterSettings(), 0, 0);
        }
    }
}
