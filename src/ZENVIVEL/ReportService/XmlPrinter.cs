/*
 * Prints a text over as many pages as it needs through System.Drawing.Printing to the default
 * printer: the title on the first page or on every page, and the page number in the footer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace ZENVIVEL.ReportService.Controls
{
    /// <summary>
    /// Set Context and the optional title, fonts and footer, then call Print. Print blocks while a
    /// new PrintDocument goes to the default printer.
    /// </summary>
    public class XmlPrinter
    {
        public enum TitleTypeEnum
        {
            FirstPage,
            AllPage
        }

        public enum FooterTypeEnum
        {
            None,
            OnlyPageNum
        }

        private string context = string.Empty;
        private string title = string.Empty;
        private TitleTypeEnum titleType = TitleTypeEnum.FirstPage;
        private Font titleFont = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);
        private Font font = new Font(FontFamily.GenericSansSerif, 10);
        private FooterTypeEnum footerType = FooterTypeEnum.None;
        /// <summary>
        /// The page number fills {0}; for example, "Page {0}" prints "Page 3" on the third page.
        /// </summary>
        private string footerFormat = "{0}";

        /// <summary>
        /// A null text is stored as empty, so Print always has a string to split.
        /// </summary>
        public string Context { get { return context; } set { context = value ?? string.Empty; } }
        public string Title { get { return title; } set { title = value; } }
        public TitleTypeEnum TitleType { get { return titleType; } set { titleType = value; } }
        public Font TitleFont { get { return titleFont; } set { titleFont = value; } }
        public Font Font { get { return font; } set { font = value; } }
        public FooterTypeEnum FooterType { get { return footerType; } set { footerType = value; } }
        public string FooterFormat { get { return footerFormat; } set { footerFormat = value; } }

        public void Print()
        {
            // Carriage returns are dropped, so both CRLF and LF line breaks split lines. A
            // trailing newline adds one empty last line.
            string[] lines = context.Replace("\r", "").Split('\n');
            // Both counters are captured by the PrintPage handler and carry over between pages.
            // The handler runs once per page until HasMorePages is false.
            int nextLine = 0;
            int pageNumber = 0;
            using (PrintDocument document = new PrintDocument())
            {
                document.DocumentName = title;
                document.PrintPage += (sender, e) =>
                {
                    pageNumber++;
                    // Mono's printer graphics draws in points while the page bounds are in hundredths of an inch.
                    if (Type.GetType("Mono.Runtime") != null)
                        e.Graphics.ScaleTransform(0.72f, 0.72f);
                    Rectangle bounds = e.MarginBounds;
                    float y = bounds.Top;
                    if (titleType == TitleTypeEnum.AllPage || pageNumber == 1)
                    {
                        e.Graphics.DrawString(title, titleFont, Brushes.Black, bounds.Left, y);
                        // The title takes two title-line heights, which leaves a blank gap beneath
                        // it.
                        y += titleFont.GetHeight(e.Graphics) * 2;
                    }
                    // With a page-number footer, two body-line heights are kept free at the
                    // bottom; the number is drawn in the lower of them.
                    float bottom = bounds.Bottom - (footerType == FooterTypeEnum.OnlyPageNum ? font.GetHeight(e.Graphics) * 2 : 0);
                    // The character count comes from the width of "x" in the body font, and is
                    // never below 1. For example, margins 650 wide with an "x" 8 wide give 81
                    // characters.
                    int charsPerLine = Math.Max(1, (int)(bounds.Width / e.Graphics.MeasureString("x", font).Width));
                    while (nextLine < lines.Length && y + font.GetHeight(e.Graphics) <= bottom)
                    {
                        string line = lines[nextLine].Replace("\t", "    ");
                        // A line that is too long prints its first charsPerLine characters, and
                        // the rest is stored back in place, so nextLine does not move on until the
                        // tail fits. A 200-character line at 81 prints as 81, 81 and 38
                        // characters, possibly across pages.
                        if (line.Length > charsPerLine)
                        {
                            lines[nextLine] = line.Substring(charsPerLine);
                            line = line.Substring(0, charsPerLine);
                        }
                        else
                        {
                            nextLine++;
                        }
                        e.Graphics.DrawString(line, font, Brushes.Black, bounds.Left, y);
                        y += font.GetHeight(e.Graphics);
                    }
                    if (footerType == FooterTypeEnum.OnlyPageNum)
                        e.Graphics.DrawString(string.Format(footerFormat, pageNumber), font, Brushes.Black, bounds.Left, bounds.Bottom - font.GetHeight(e.Graphics));
                    // Another page is requested while any line, or the rest of a split line, is
                    // still left.
                    e.HasMorePages = nextLine < lines.Length;
                };
                document.Print();
            }
        }
    }
}
