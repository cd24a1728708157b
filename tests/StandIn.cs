/*
 * Starts a TdsServer, builds connection strings for it and seeds it through SqlClient, opening one
 * connection per statement. Start has to run first, because the data source it returns is what
 * every other helper takes. AddCompanies and AddContents each create their database and then
 * insert pairs of values into it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlServerStub;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a fresh data folder and seeds it with parameterized commands.
    /// </summary>
    static class StandIn
    {
        public static string Start(int port = 0)
        {
            // Each server gets its own new temp folder, so runs never share data.
            var server = new TdsServer(port, Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid()));
            server.Start();
            // The address uses server.Port rather than the argument, so it holds the port the
            // server reports even when the default 0 is passed.
            return "localhost," + server.Port;
        }

        /// <summary>
        /// A port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free loopback port, and stopping the
            // listener releases it, so it stays unused unless something else takes it first.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string ConnectionString(string server, string database = "master")
        {
            // Defaults to master, so that statements creating databases have a catalog to connect
            // to, with a fixed sa login.
            return "Data Source=" + server + ";Initial Catalog=" + database + ";User=sa;Password=pwd;";
        }

        public static int Run(string server, string sql, params (string name, object value)[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString(server)))
            using (var command = new SqlCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.name, parameter.value);
                }
                connection.Open();
                // Returns the affected row count; the connection and the command are disposed both
                // on return and on an exception.
                return command.ExecuteNonQuery();
            }
        }

        public static void AddCompanies(string server, params string[] guidsAndRfcs)
        {
            Run(server, "CREATE DATABASE companies");
            Run(server, "CREATE TABLE [companies].dbo.Company (GuidCompany NVARCHAR(36), RFC NVARCHAR(13))");
            // Arguments are read as GUID and RFC pairs, so an odd count would index past the end
            // at i + 1.
            for (int i = 0; i < guidsAndRfcs.Length; i += 2)
            {
                Run(server, "INSERT INTO [companies].dbo.Company (GuidCompany, RFC) VALUES (@guid, @rfc)", ("@guid", guidsAndRfcs[i]), ("@rfc", guidsAndRfcs[i + 1]));
            }
        }

        /// <summary>
        /// Creates the database with its content table and one row per pair of GUID and content.
        /// </summary>
        public static void AddContents(string server, string database, params string[] guidsAndContents)
        {
            // Database names are spliced in between brackets because they are built from
            // hyphenated GUIDs; only the row values go through parameters.
            Run(server, "CREATE DATABASE [" + database + "]");
            Run(server, "CREATE TABLE [" + database + "].dbo.DocumentContent (GuidDocument NVARCHAR(36), Content NTEXT, Folder NVARCHAR(1))");
            for (int i = 0; i < guidsAndContents.Length; i += 2)
            {
                // Folder is left NULL here, and the program is expected to fill it in when it
                // moves the content out.
                Run(server, "INSERT INTO [" + database + "].dbo.DocumentContent (GuidDocument, Content) VALUES (@guid, @content)",
                    ("@guid", guidsAndContents[i]), ("@content", guidsAndContents[i + 1]));
            }
        }
    }
}
