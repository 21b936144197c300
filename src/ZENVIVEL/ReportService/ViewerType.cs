/*
 * Public enum with three fixed values; None is 2.
 */
namespace ZENVIVEL.ReportService
{
    public enum ViewerType
    {
        Pdf = 0,
        CrystalReport = 1,
        None = 2,
    }
}
