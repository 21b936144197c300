/*
 * Stand-in for the PDF reader's automation objects (Acrobat): opens a PDF, answers its page count,
 * file name, page sizes and the words on a page, moves pages and saves, all through PdfPig.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace Acrobat
{
    public class CAcroApp
    {
        /// <summary>
        /// These return true and do nothing in this stub, whereas Acrobat's application object
        /// hides its window, closes all open documents or exits.
        /// </summary>
        public bool Hide() { return true; }
        public bool CloseAllDocs() { return true; }
        public bool Unlock() { return true; }
        public bool Exit() { return true; }
    }

    public class AcroAppClass : CAcroApp { }

    public class CAcroAVDoc
    {
        private CAcroPDDoc pdDoc;

        public bool Open(string fileName, string title)
        {
            if (!File.Exists(fileName))
                return false;
            pdDoc = new CAcroPDDoc(fileName);
            return true;
        }

        public object GetPDDoc() { return pdDoc; }

        public bool Close(int noSave)
        {
            if (pdDoc != null)
                pdDoc.Close();
            return true;
        }
    }

    public class AcroAVDocClass : CAcroAVDoc { }

    /// <summary>An open PDF; MovePage changes the page order that Save writes.</summary>
    public class CAcroPDDoc
    {
        private string fileName;
        private PdfDocument document;
        private List<int> order;

        internal CAcroPDDoc(string fileName)
        {
            this.fileName = fileName;
            document = PdfDocument.Open(fileName);
            order = Enumerable.Range(1, document.NumberOfPages).ToList();
        }

        public int GetNumPages() { return order.Count; }

        public string GetFileName() { return Path.GetFileName(fileName); }

        public object AcquirePage(int page) { return new CAcroPDPage(document.GetPage(order[page])); }

        public object CreateTextSelect(int page, CAcroRect rect)
        {
            return new CAcroPDTextSelect(document.GetPage(order[page]).GetWords().Select(word => word.Text + " ").ToList());
        }

        /// <summary>Moves page nPageToMove (0-based) to stand after page nMoveAfterThisPage (-1: first).</summary>
        public bool MovePage(int nMoveAfterThisPage, int nPageToMove)
        {
            if (nPageToMove < 0 || nPageToMove >= order.Count || nMoveAfterThisPage < -1 || nMoveAfterThisPage >= order.Count)
                return false;
            int moved = order[nPageToMove];
            order.RemoveAt(nPageToMove);
            order.Insert(nMoveAfterThisPage < nPageToMove ? nMoveAfterThisPage + 1 : nMoveAfterThisPage, moved);
            return true;
        }

        /// <summary>
        /// nType is ignored here, and the pages are always written to a new file in the current
        /// order; in Acrobat, nType selects how the file is saved.
        /// </summary>
        public bool Save(short nType, string fullPath)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            foreach (int page in order)
                builder.AddPage(document, page);
            File.WriteAllBytes(fullPath, builder.Build());
            return true;
        }

        public bool Close()
        {
            if (document != null)
                document.Dispose();
            document = null;
            return true;
        }
    }

    public class CAcroPDPage
    {
        private UglyToad.PdfPig.Content.Page page;

        internal CAcroPDPage(UglyToad.PdfPig.Content.Page page)
        {
            this.page = page;
        }

        public object GetSize() { return new CAcroPoint { x = (short)page.Width, y = (short)page.Height }; }
    }

    public class CAcroPoint
    {
        public short x { get; set; }
        public short y { get; set; }
    }

    public class CAcroRect
    {
        public short Left { get; set; }
        public short right { get; set; }
        public short Top { get; set; }
        public short bottom { get; set; }
    }

    public class AcroRectClass : CAcroRect { }

    public class CAcroPDTextSelect
    {
        private List<string> texts;

        internal CAcroPDTextSelect(List<string> texts)
        {
            this.texts = texts;
        }

        public int GetNumText() { return texts.Count; }
        public string GetText(int index) { return texts[index]; }
        public void Destroy() { }
    }
}
