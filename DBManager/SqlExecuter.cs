/*
 * Runs SQL text or stored procedures, opening a new connection from the given connection string on
 * each call and disposing it before returning. Results are read completely into a DataTable or
 * DataSet, so they stay usable after the connection closes. Every command uses a timeout of 0,
 * which in ADO.NET means no time limit. Exceptions are not caught here; they reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using UtilityLogger;

namespace DBManager
{
    public class SqlExecuter
    {
        private static volatile SqlExecuter instance = null;
        private static Object syncInst = new Object();

        /// <summary>
        /// Creates the single instance on first access, with the construction inside the syncInst
        /// lock.
        /// </summary>
        public static SqlExecuter Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInst)
                    {
                        instance = new SqlExecuter();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Reads a text command's rows into a new DataTable through DataTable.Load; a command that
        /// returns no rows gives an empty table.
        /// </summary>
        public async Task<DataTable> execQueryTextWithResultAsync(string queryText, string connStr)
        {
            DataTable table = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = queryText;
                    cmd.CommandTimeout = 0;
                    using (IDataReader dr = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(dr);
                        dr.Dispose();
                    }
                    cmd.Dispose();
                }
            }
            return table;
        }

        /// <summary>
        /// SqlDataAdapter.Fill adds one table for each result set, in order, which is what lets
        /// getBDUsedSpace read Tables[1].
        /// </summary>
        public DataSet executeStoreProMulti(string storedProcName, string connString)
        {
            DataSet ds = new DataSet();

            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProcName;
                    cmd.CommandTimeout = 0;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);
                    da.Dispose();
                }
            }
            return ds;
        }

        /// <summary>
        /// Returns the number of affected rows reported by ExecuteNonQueryAsync.
        /// </summary>
        public async Task<int> execQueryTextAsync(string queryText, string connStr)
        {
            int response = 0;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = queryText;
                    cmd.CommandTimeout = 0;
                    response = await cmd.ExecuteNonQueryAsync();
                    cmd.Dispose();
                }
            }
            return response;
        }

        /// <summary>
        /// Runs a stored procedure with the caller's parameters and loads its rows into a
        /// DataTable.
        /// </summary>
        public async Task<DataTable> executeStoredProcWithResult(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            DataTable table = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProcName;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    cmd.CommandTimeout = 0;

                    using (IDataReader dr = await cmd.ExecuteReaderAsync())
                    {
                        table.Load(dr);
                        dr.Dispose();
                    }
                    // A SqlParameter can belong to only one parameter collection, so clearing
                    // detaches the caller's objects for reuse on another command.
                    cmd.Parameters.Clear();
                    cmd.Dispose();
                }
                conn.Close();
            }
            return table;
        }
    }
}
