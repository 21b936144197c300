/*
 * Plain data holder for one schematic run. SchematicGenerator.ProcessJob reads every field into
 * the tool's command line.
 */
namespace EdmReportService
{
    using System.Collections;
    using System.Data.SqlClient;
    using ZENVIVEL.LogService;

    public class MultiSchematicJob
    {
        public string Dsn;
        public string User;
        public string Password;
        public string PolicyId;
        public string ProjectId;
        public string SiteId;
        public string WellId;
        public string WellboreId;
        public string ScenarioId;
        public string DatumId;
        /// <summary>
        /// Must hold only DateTime items; each one becomes a DATE argument, and none are added when
        /// it is empty.
        /// </summary>
        public IList ActiveDates = new ArrayList();
        public int SystemId;
        public string OutputImageFile;
        public bool isBhaSchematic= false;
        public string SchematicFlags;
    }
}
