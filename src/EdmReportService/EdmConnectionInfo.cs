/*
 * Keeps one process-wide set of database connection settings in static fields: SetConnectionString
 * replaces the data source name, user name and password together, and the read-only Dsn, UserName
 * and Password properties return whatever was last set, or the initial values if it never ran.
 */
namespace EdmReportService
{
    public class EdmConnectionInfo
    {
        private static string DBDsn = "";
        private static string DBUser = "edm";
        private static string DBPassword = "<password>";

        public static void SetConnectionString(string dsn, string name, string password)
        {
            DBDsn = dsn;
            DBUser = name;
            DBPassword = password;
        }

        public static string Dsn
        {
            get 
            {
                return DBDsn;
            }
        }
        public static string UserName
        {
            get 
            {
                return DBUser;
            }
        }

        public static string Password
        {
            get 
            {
                return DBPassword;
            }
        }
    }
}
