/*
 * Holds one report display option: an id, its display text and a show flag.
 */
namespace ZENVIVEL.ReportService
{
    public class ReportDisplayOption
    {
        public string id;
        public string displayText;
        public bool display;
    }
}
