/*
 * Runs one SQL statement per call on a new ODBC connection and returns any result rows as a
 * DataTable. Callers also use it for insert and delete statements.
 */
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace PosServer.BLL
{
    public static class DbHelper
    {
        // 连接串在 App.config 的 connectionStrings 中, 名为 pos; 参数写作 ?
        public static DataTable Select(string sql, params object[] args)
        {
            using (OdbcConnection conn = new OdbcConnection(ConfigurationManager.ConnectionStrings["pos"].ConnectionString))
            using (OdbcCommand cmd = new OdbcCommand(sql, conn))
            {
                foreach (object arg in args)
                    cmd.Parameters.AddWithValue("", arg);
                DataTable dt = new DataTable();
                // Fill opens the closed connection itself and closes it again afterwards.
                new OdbcDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }
    }
}
