/*
 * Internal enum with two fixed values, 0 and 1.
 */
namespace ZENVIVEL.ReportService
{
    internal enum TableListOptions
    {
        UsedTablesAndFields = 0,
        AllTablesAndFields = 1,
    }
}
