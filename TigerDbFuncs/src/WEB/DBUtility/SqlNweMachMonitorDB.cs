/*
 * Runs SQL text on a new connection for each call, built from the string the constructor looked
 * up. GetTable returns a query's rows in a new DataTable, and RunSql returns the affected-row
 * count from ExecuteNonQuery. The using block closes the connection on return or on an exception.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace WEB.DBUtility
{
    public class SqlNweMachMonitorDB
    {
        private string sConnectionString;

        //连接串取自 appSettings 中指定的键
        public SqlNweMachMonitorDB(string sConfigKey)
        {
            sConnectionString = ConfigurationSettings.AppSettings[sConfigKey];
        }

        public DataTable GetTable(string sSql)
        {
            DataTable dt = new DataTable();
            using (SqlConnection conn = new SqlConnection(sConnectionString))
            {
                conn.Open();
                SqlDataAdapter sda = new SqlDataAdapter(sSql, conn);
                sda.Fill(dt);
            }
            return dt;
        }

        public int RunSql(string sSql)
        {
            using (SqlConnection conn = new SqlConnection(sConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sSql, conn);
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
