/*
 * Manages per-company SQL Server access by building a connection string to the master database,
 * deriving company database names from templates, loading SQL text from embedded resources,
 * filling in placeholders and running it through the shared SqlExecuter. testConnectionDB both
 * checks connectivity and rebuilds _connStr, which every query uses, and it runs in the
 * constructor and at the start of each public method. setGuidCompany must be called before
 * getMilDocs or updateDoc, because those read the derived database names. Failures are logged and
 * caught, so callers get an empty list, an empty dictionary or zero instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UtilityCommon.Entities;
using UtilityLogger;
using System.Data;

namespace DBManager
{
    public class DBOperations
    {
        /// <summary>
        /// Name templates: setGuidCompany puts the company id in place of GUID and lowercases the
        /// result, so a company id AB12 gives "document_ab12_metadata".
        /// </summary>
        private const string DB_METADATA = "document_GUID_metadata";
        private const string DB_CONTENT = "document_GUID_content";

        private const string DB_OTHER = "other_GUID_content";

        /// <summary>
        /// getMilDocs and updateDoc pick the content database when the caller's type equals 0 and
        /// the other-content database for any other value.
        /// </summary>
        private const int _documentType = 0;
        private const int _otherType = 1;

        

        /// <summary>
        /// Process-wide instance taken from SqlExecuter.Instance; it keeps no connection between
        /// calls.
        /// </summary>
        private SqlExecuter _executer;

        private string _server;
        private string _user;
        private string _password;

        private string _dataBase;
        private string _DBMetadata;
        private string _DBContent;
        private string _DBOther;

        /// <summary>
        /// _connStr always targets master and is rebuilt on each testConnectionDB call;
        /// _connStrMetadata is set only by changeDB.
        /// </summary>
        private string _guidCompany;
        private string _connStr;
        private string _connStrMetadata;

        /// <summary>
        /// Stores the credentials and tests the connection so _connStr exists; a failed test is
        /// logged and does not stop construction.
        /// </summary>
        public DBOperations(string server, string user, string password)
        {
            _server = server;
            _user = user;
            _password = password;
            _executer = SqlExecuter.Instance;
            testConnectionDB();
        }

        public void setGuidCompany(string guidCompany)
        {
            this._guidCompany = guidCompany;
            this._DBMetadata = DB_METADATA.Replace("GUID", guidCompany).ToLower();
            this._DBContent = DB_CONTENT.Replace("GUID", guidCompany).ToLower();
            this._DBOther = DB_OTHER.Replace("GUID", guidCompany).ToLower();
        }

        /// <summary>
        /// Runs getCompanies.sql on master. When at least one row comes back, a prompt entry with
        /// an empty guid is added first, so the real companies start at index 1; an empty result
        /// gives an empty list without the prompt.
        /// </summary>
        public async Task<List<CompanyEntity>> getCompaniesAsync()
        {
            List<CompanyEntity> items = new List<CompanyEntity>();

            if (!testConnectionDB())
            {
                Logger.LogError(MethodBase.GetCurrentMethod().Name, "No es posible realizarse la conexion al servidor SQL", null);
                return items;
            }

            try
            {
                string query = loadFile("getCompanies.sql");
                if (query == null)
                {
                    Logger.LogError(MethodBase.GetCurrentMethod().Name, "Ocurrio un error al momento de leer el archivo sql", null);
                    return items;
                }

                DataTable dt = await _executer.execQueryTextWithResultAsync(query, this._connStr);

                if (dt != null && dt.Rows.Count > 0)
                {
                    var itemAux = new CompanyEntity();
                    itemAux.guidCompany = "";
                    itemAux.name = "-- Seleccionar una empresa --";
                    itemAux.RFC = "";
                    items.Add(itemAux);
                }

                foreach (DataRow row in dt.Rows)
                {
                    var itemAux = new CompanyEntity();
                    itemAux.guidCompany = row["GuidCompany"].ToString();
                    // Display name is RFC, colon, guid: a row with RFC X1 and GuidCompany G1 shows
                    // as "X1: G1".
                    itemAux.name = row["RFC"].ToString() + ": " + row["GuidCompany"].ToString();
                    itemAux.RFC = row["RFC"].ToString();
                    items.Add(itemAux);
                }
            }
            catch (Exception ex)
            {
                Logger.LogFatal(MethodBase.GetCurrentMethod().Name, "Error al ejecutar el query text", ex);
            }

            return items;
        }

        /// <summary>
        /// Returns a map from GuidDocument to Content, read by getTopMilDocs.sql from the selected
        /// company database. A repeated GuidDocument makes Add throw, which the catch turns into a
        /// partial dictionary.
        /// </summary>
        public async Task<Dictionary<String, String>> getMilDocs(int documentType)
        {
            var result = new Dictionary<String, String>();

            if (!testConnectionDB())
            {
                Logger.LogError(MethodBase.GetCurrentMethod().Name, "No es posible realizarse la conexion al servidor SQL", null);
            }

            try
            {
                // Throws ArgumentException when the database is missing; the catch below then
                // returns the empty dictionary.
                string dbContent = ensureDatabaseExists(documentType == _documentType ? _DBContent : _DBOther);
                // The verified database name is inserted as raw text in place of the
                // DOCUMENT_CONTEMT token in the script.
                string query = loadFile("getTopMilDocs.sql").Replace("DOCUMENT_CONTEMT", dbContent);
                if (query == null)
                {
                    Logger.LogError(MethodBase.GetCurrentMethod().Name, "Ocurrio un error al momento de leer el archivo sql", null);
                }

                DataTable dt = await _executer.execQueryTextWithResultAsync(query, this._connStr);


                foreach (DataRow row in dt.Rows)
                {
                    result.Add(row["GuidDocument"].ToString(), row["Content"].ToString());
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogFatal(MethodBase.GetCurrentMethod().Name, ex.Message, ex);
                return result;
            }

        }

        /// <summary>
        /// Returns the data size of dbName in kilobytes, or 0 when sp_spaceused reports no rows,
        /// has no data column, or anything throws.
        /// </summary>
        public float getBDUsedSpace(string dbName)
        {
            if (!testConnectionDB())
            {
                Logger.LogError(MethodBase.GetCurrentMethod().Name, "No es posible realizarse la conexion al servidor SQL", null);
            }

            try
            {
                string query = loadFile("getUsedSpace.sql");
                query = query.Replace("DBNAME", dbName);

                if (query == null)
                {
                    Logger.LogError(MethodBase.GetCurrentMethod().Name, "Ocurrio un error al momento de leer el archivo sql", null);
                }

                // sp_spaceused without arguments reports on the connection's current database, so
                // the connection string is switched to dbName.
                DataSet ds = _executer.executeStoreProMulti("sp_spaceused", getDBConectionString(dbName));
                // The second result set of sp_spaceused holds the reserved, data, index_size and
                // unused columns.
                DataTable dtResult = ds.Tables[1];
                string value = "0.0";
                if (dtResult.Rows.Count > 0)
                {
                    value = dtResult.Columns.Contains("data") ? dtResult.Rows[0]["data"].ToString() : "0.0";
                }

                // A value such as "1234 KB" becomes 1234 after the suffix is removed.
                return float.Parse(value.Replace(" KB", ""));
            }
            catch (Exception ex)
            {
                Logger.LogFatal(MethodBase.GetCurrentMethod().Name, ex.Message, ex);
                return 0;
            }

        }

        /// <summary>
        /// Stores a directory for a document by running updateDocumentContente.sql on the master
        /// connection with the placeholders filled in; the returned table is discarded and errors
        /// are only logged.
        /// </summary>
        public async Task updateDoc(string guidDocument, string directory, int documentType)
        {
            if (!testConnectionDB())
            {
                Logger.LogError(MethodBase.GetCurrentMethod().Name, "No es posible realizarse la conexion al servidor SQL", null);
            }

            try
            {
                string dbContent = ensureDatabaseExists(documentType == _documentType ? _DBContent : _DBOther);
                // Values go into the script as text, so escapeSqlValue doubles single quotes;
                // O'Neil becomes O''Neil inside a quoted literal.
                string query = loadFile("updateDocumentContente.sql").Replace("[GUID]", escapeSqlValue(guidDocument)).Replace("[DIRECTORY]", escapeSqlValue(directory));
                query = query.Replace("DOCUMENT_CONTEMT", dbContent);

                if (query == null)
                {
                    Logger.LogError(MethodBase.GetCurrentMethod().Name, "Ocurrio un error al momento de leer el archivo sql", null);
                }

                await _executer.execQueryTextWithResultAsync(query, this._connStr);

            }
            catch (Exception ex)
            {
                Logger.LogFatal(MethodBase.GetCurrentMethod().Name, ex.Message, ex);
            }

        }

        private void changeDB(string dbName)
        {
            _dataBase = dbName;
            _connStrMetadata = "Data Source = " + _server + "; Initial Catalog=" + _dataBase + "; User = " + _user + "; Password = " + _password + ";";
        }

        /// <summary>
        /// Rebuilds _connStr for master, then opens and closes a connection; returns false after
        /// logging if the open fails.
        /// </summary>
        private bool testConnectionDB()
        {
            bool result = false;
            SqlConnection conn = null;

            //Conexion a la base master, la cual siempre existe.
            _connStr = "Data Source = " + _server + "; Initial Catalog=master; User = " + _user + "; Password = " + _password + ";";

            try
            {
                using (conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                }
                result = true;
            }
            catch (Exception ex)
            {
                Logger.LogFatal(MethodBase.GetCurrentMethod().Name, "Fallo la conexión a SQL server, consulte su administrador", ex);
                result = false;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Resource names take the form AssemblyName.ScriptsSQL.filename, so each script has to be
        /// embedded in that folder. A missing resource yields a null stream, and the StreamReader
        /// constructor then throws, which the calling method catches.
        /// </summary>
        private string loadFile(string filename)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            string folder = "ScriptsSQL";
            string path = string.Format("{0}.{1}.{2}", _assembly.GetName().Name, folder, filename);
            using (Stream stream = _assembly.GetManifestResourceStream(path))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Copies _connStr with only the initial catalog swapped, keeping server and credentials.
        /// </summary>
        private string getDBConectionString(string dbName)
        {
            var builder = new SqlConnectionStringBuilder(_connStr);
            builder.InitialCatalog = dbName;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Checks dbName on master with a parameterized DB_ID lookup and returns it unchanged for
        /// substitution into script text; an unknown name throws ArgumentException.
        /// </summary>
        private string ensureDatabaseExists(string dbName)
        {
            using (SqlConnection conn = new SqlConnection(_connStr))
            using (SqlCommand cmd = new SqlCommand("SELECT DB_ID(@name)", conn))
            {
                // NVarChar 128 matches the length of SQL Server object names.
                cmd.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = (object)dbName ?? DBNull.Value;
                conn.Open();
                object id = cmd.ExecuteScalar();
                if (id == null || id == DBNull.Value)
                {
                    throw new ArgumentException("La base de datos no existe: " + dbName);
                }
            }
            return dbName;
        }

        private string escapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
