/*
 * Shared by the stand-ins: prints pages of text lines through System.Drawing.Printing, and shows
 * them one page at a time in a control (the report viewer and the PDF control stand-ins).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace ReportStubs
{
    internal static class PagePrinter
    {
        /// <summary>Prints pages fromPage to toPage (1-based; 0 and 0: all), settings.Copies times.</summary>
        internal static void Print(List<List<string>> pages, PrinterSettings settings, int fromPage, int toPage)
        {
            int first = fromPage < 1 ? 1 : fromPage;
            int last = toPage < 1 || toPage > pages.Count ? pages.Count : toPage;
            List<int> order = new List<int>();
            int copies = Math.Max((int)settings.Copies, 1);
            for (int outer = 0; outer < (settings.Collate ? copies : last - first + 1); outer++)
            {
                for (int inner = 0; inner < (settings.Collate ? last - first + 1 : copies); inner++)
                    order.Add(first + (settings.Collate ? inner : outer));
            }
            if (order.Count == 0)
                return;
            settings.Copies = 1;
            int next = 0;
            using (PrintDocument document = new PrintDocument())
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            {
                document.PrinterSettings = settings;
                document.DefaultPageSettings = settings.DefaultPageSettings;
                document.PrintPage += (sender, e) =>
                {
                    // Mono's printer graphics draws in points while the page bounds are in hundredths of an inch.
                    e.Graphics.ScaleTransform(0.72f, 0.72f);
                    DrawPage(e.Graphics, pages[order[next] - 1], font, e.MarginBounds.Left, e.MarginBounds.Top);
                    next++;
                    e.HasMorePages = next < order.Count;
                };
                document.Print();
            }
        }

        internal static void DrawPage(Graphics graphics, List<string> lines, Font font, float left, float top)
        {
            float y = top;
            foreach (string line in lines)
            {
                graphics.DrawString(line.Replace("\t", "    "), font, Brushes.Black, left, y);
                y += font.GetHeight(graphics);
            }
        }
    }

    /// <summary>Shows one page of text lines at a time, at a zoom in percent.</summary>
    public class TextPagesControl : Control
    {
        private List<List<string>> pages = new List<List<string>>();
        private int currentPage;
        private int zoom = 100;

        public TextPagesControl()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        internal List<List<string>> Pages
        {
            get { return pages; }
            set { pages = value ?? new List<List<string>>(); currentPage = 0; Invalidate(); }
        }

        /// <summary>0-based index of the page shown.</summary>
        public int CurrentPage
        {
            get { return currentPage; }
            set { currentPage = Math.Max(0, Math.Min(value, pages.Count - 1)); Invalidate(); }
        }

        public int PageCount { get { return pages.Count; } }

        public int ZoomPercent
        {
            get { return zoom; }
            set { zoom = Math.Max(10, value); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (pages.Count == 0)
                return;
            using (Font font = new Font(FontFamily.GenericSansSerif, 9f * zoom / 100f))
            {
                PagePrinter.DrawPage(e.Graphics, pages[currentPage], font, 20, 20);
            }
        }
    }
}
