/*
 * Runs a SQL text against the connection string given at construction and returns what it reads as
 * a DataTable.
 */
namespace sysBaseDAL.common {
    using System.Data;
    using System.Data.SqlClient;
    
    
    public class sqlHelper {
        
        private string connectionString;
        
        public sqlHelper(string conn) {
            connectionString = conn;
        }
        
        public DataTable getTableData(string strSql) {
            DataTable dt = new DataTable();
            // The connection is never opened here: Fill opens and closes it itself, and using
            // disposes it even when Fill throws.
            using (SqlConnection connection = new SqlConnection(connectionString)) {
                SqlDataAdapter adapter = new SqlDataAdapter(strSql, connection);
                adapter.Fill(dt);
            }
            return dt;
        }
        
        public DataTable commExecAndReturn(string strSql) {
            // Only forwards, so a statement that returns no rows gives an empty table.
            return getTableData(strSql);
        }
    }
}
