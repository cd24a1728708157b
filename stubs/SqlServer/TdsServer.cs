// A stand-in for Microsoft SQL Server, which no registry serves to these machines. It is not SQL
// Server: it speaks only the part of TDS 7.4 that System.Data.SqlClient uses for this project
// (pre-login without TLS, login, SQL batches, and the RPCs sp_executesql and sp_spaceused), and it
// keeps each database as a SQLite file in one data folder, running the SQL on SQLite after a few
// rewrites: ".dbo." out of three-part names, SELECT TOP n into LIMIT n, CREATE DATABASE as a new file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        private readonly string folder;
        private readonly TcpListener listener;

        public TdsServer(int port, string dataFolder)
        {
            folder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(folder);
            if (!File.Exists(FileOf("master")))
            {
                File.WriteAllBytes(FileOf("master"), new byte[0]);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client.GetStream()).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs a script on master as a client's batch would run; an error is thrown.
        /// </summary>
        public void RunScript(string sql)
        {
            using (var session = new Session(this, null))
            {
                session.Use("master");
                session.Execute(sql, new List<SqliteParameter>(), new Tokens(), false);
            }
        }

        /// <summary>
        /// Database names are matched without regard to case, as SQL Server's default collation does.
        /// </summary>
        internal string FileOf(string database)
        {
            return Path.Combine(folder, database.ToLowerInvariant() + ".db");
        }

        internal string[] Databases()
        {
            return Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(name => name).ToArray();
        }
    }

    /// <summary>
    /// One client connection, with its current database open as the SQLite main schema.
    /// </summary>
    internal class Session : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly Regex CreateDatabase = new Regex(@"CREATE\s+DATABASE\s+\[?([^\]\s;]+)\]?\s*;?", RegexOptions.IgnoreCase);
        private static readonly Regex Dbo = new Regex(@"\.dbo\.", RegexOptions.IgnoreCase);
        private static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TdsServer server;
        private readonly Stream stream;
        private SqliteConnection db;
        private string database;

        public Session(TdsServer server, Stream stream)
        {
            this.server = server;
            this.stream = stream;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Read(out type)) != null)
                {
                    var tokens = new Tokens();
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION 15.0.2000 and ENCRYPTION NOT_SUP, so no TLS follows
                            tokens.Bytes(0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02);
                            break;
                        case 0x10:
                            if (!Login(message, tokens))
                            {
                                Send(tokens);
                                return;
                            }
                            break;
                        case 0x01:
                            Batch(message, tokens);
                            break;
                        case 0x03:
                            Rpc(message, tokens);
                            break;
                        default:
                            // Any other message type closes the connection here, including an
                            // attention (cancel, 0x06); SQL Server instead answers an attention
                            // with a DONE that carries the attention flag and keeps the connection
                            // open.
                            return;
                    }
                    Send(tokens);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SQL Server stand-in: connection closed: " + e.Message);
            }
            finally
            {
                Dispose();
                stream.Dispose();
            }
        }

        public void Use(string name)
        {
            string file = server.FileOf(name);
            if (!File.Exists(file))
            {
                throw new ArgumentException("Database '" + name + "' does not exist.");
            }
            database = name;
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            db.Open();
            // Here a database's id is its 1-based position in the sorted list of files, so ids can
            // shift when a database is created; SQL Server gives each database a fixed
            // database_id.
            db.CreateFunction("DB_ID", (string dbName) => dbName != null && File.Exists(server.FileOf(dbName))
                ? Array.IndexOf(server.Databases(), dbName.ToLowerInvariant()) + 1L
                : (long?)null);
        }

        /// <summary>
        /// Runs a batch on SQLite and writes its result sets and row counts; inProc writes them as
        /// a procedure's (DONEINPROC), otherwise the last DONE ends the batch.
        /// </summary>
        public void Execute(string sql, List<SqliteParameter> parameters, Tokens tokens, bool inProc)
        {
            sql = CreateDatabase.Replace(sql, match =>
            {
                string file = server.FileOf(match.Groups[1].Value);
                if (File.Exists(file))
                {
                    throw new InvalidOperationException("Database '" + match.Groups[1].Value + "' already exists. Choose a different database name.");
                }
                File.WriteAllBytes(file, new byte[0]);
                return "";
            });
            // The TOP rewrite is anchored to the start and end of the whole batch, so TOP in a
            // subquery or in a later statement is left unchanged and SQLite rejects it, whereas
            // SQL Server accepts TOP anywhere a SELECT appears.
            sql = SelectTop.Replace(Dbo.Replace(sql, "."), "SELECT $2 LIMIT $1");

            long affected = -1;
            var attached = new List<string>();
            try
            {
                // Every other database that the text names is attached under its name.
                foreach (string name in server.Databases())
                {
                    if (name != database.ToLowerInvariant() && sql.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        NonQuery("ATTACH DATABASE @file AS \"" + name + "\"", new SqliteParameter("@file", server.FileOf(name)));
                        attached.Add(name);
                    }
                }
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    using (SqliteCommand command = db.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                                    var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                                    var rows = new List<object[]>();
                                    while (reader.Read())
                                    {
                                        var row = new object[reader.FieldCount];
                                        reader.GetValues(row);
                                        rows.Add(row);
                                    }
                                    tokens.Result(names, declared, rows);
                                    tokens.Done(inProc ? 0xFF : 0xFD, 0x11, 0xC1, rows.Count);
                                }
                            } while (reader.NextResult());
                            affected = reader.RecordsAffected;
                        }
                    }
                }
            }
            finally
            {
                foreach (string name in attached)
                {
                    NonQuery("DETACH DATABASE \"" + name + "\"");
                }
            }

            if (inProc)
            {
                if (affected >= 0)
                {
                    tokens.Done(0xFF, 0x11, 0xC5, affected);
                }
            }
            else
            {
                tokens.Done(0xFD, affected >= 0 ? 0x10 : 0, 0xC5, Math.Max(affected, 0));
            }
        }

        public void Dispose()
        {
            db?.Dispose();
        }

        private bool Login(byte[] login, Tokens tokens)
        {
            // LOGIN7 keeps the database's offset and length (in characters) at bytes 68 and 70.
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            string name = length > 0 ? Encoding.Unicode.GetString(login, offset, length * 2) : "master";
            try
            {
                Use(name);
            }
            catch (Exception)
            {
                tokens.Error(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
                tokens.Done(0xFD, 0x02, 0, 0);
                return false;
            }
            tokens.EnvChange(1, name, "master");
            tokens.Byte(0xE3);
            tokens.UShort(8);
            tokens.Byte(7);
            tokens.Byte(5);
            tokens.Bytes(Tokens.Collation);
            tokens.Byte(0);
            const string program = "SQL Server stand-in";
            tokens.Byte(0xAD);
            tokens.UShort(10 + program.Length * 2);
            tokens.Byte(1);
            tokens.Bytes(0x74, 0x00, 0x00, 0x04);
            tokens.BVarChar(program);
            tokens.Bytes(15, 0, 0x07, 0xD0);
            // The packet size is always 4096 here, whatever the client asked for in LOGIN7, while
            // SQL Server grants the size the client requests.
            tokens.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            tokens.Done(0xFD, 0, 0, 0);
            return true;
        }

        private void Batch(byte[] message, Tokens tokens)
        {
            int headers = BitConverter.ToInt32(message, 0);
            try
            {
                Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), tokens, false);
            }
            catch (Exception e)
            {
                // Every failure goes back as error 50000 carrying the exception's text, so code
                // that checks SqlException.Number sees 50000 here, where SQL Server sends the
                // error's own number, such as 208 for an unknown object.
                tokens.Error(50000, e.Message);
                tokens.Done(0xFD, 0x02, 0, 0);
            }
        }

        private void Rpc(byte[] message, Tokens tokens)
        {
            try
            {
                int pos = BitConverter.ToInt32(message, 0);
                int nameLength = BitConverter.ToUInt16(message, pos);
                string procedure;
                if (nameLength == 0xFFFF)
                {
                    int id = BitConverter.ToUInt16(message, pos + 2);
                    procedure = id == 10 ? "sp_executesql" : "procedure id " + id;
                    pos += 4;
                }
                else
                {
                    procedure = Encoding.Unicode.GetString(message, pos + 2, nameLength * 2);
                    pos += 2 + nameLength * 2;
                }
                pos += 2; // option flags

                // sp_executesql's @stmt and @params come unnamed from a SqlCommand, named from a caller.
                string statement = null;
                var parameters = new List<SqliteParameter>();
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 2 + message[pos] * 2; // the name, then the status flags
                    object value = ReadValue(message, ref pos);
                    if (statement == null && (name == "" || name.Equals("@stmt", StringComparison.OrdinalIgnoreCase)))
                    {
                        statement = (string)value;
                    }
                    else if (name != "" && !name.Equals("@params", StringComparison.OrdinalIgnoreCase))
                    {
                        parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                    }
                }

                string shortName = procedure.Substring(procedure.LastIndexOf('.') + 1);
                if (shortName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    Execute(statement, parameters, tokens, true);
                }
                else if (shortName.Equals("sp_spaceused", StringComparison.OrdinalIgnoreCase))
                {
                    SpaceUsed(tokens);
                }
                else
                {
                    // Only sp_executesql and sp_spaceused are served here, under any schema
                    // prefix; SQL Server runs any stored procedure that exists.
                    throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                }
                tokens.Byte(0x79); // RETURNSTATUS 0
                tokens.Int(0);
                tokens.Done(0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                tokens.Error(50000, e.Message);
                tokens.Done(0xFE, 0x02, 0, 0);
            }
        }

        /// <summary>
        /// The current database's space; data is the file's used pages, so it falls when contents
        /// are set to NULL.
        /// </summary>
        private void SpaceUsed(Tokens tokens)
        {
            long pages = Pragma("page_count"), free = Pragma("freelist_count"), size = Pragma("page_size");
            Func<long, string> kb = count => (count * size / 1024) + " KB";
            Func<long, string> mb = count => (count * size / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
            tokens.Result(new[] { "database_name", "database_size", "unallocated space" }, null,
                new List<object[]> { new object[] { database, mb(pages), mb(free) } });
            tokens.Done(0xFF, 0x11, 0xC1, 1);
            tokens.Result(new[] { "reserved", "data", "index_size", "unused" }, null,
                new List<object[]> { new object[] { kb(pages), kb(pages - free), "0 KB", kb(free) } });
            tokens.Done(0xFF, 0x11, 0xC1, 1);
        }

        private long Pragma(string name)
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = "PRAGMA main." + name;
                return (long)command.ExecuteScalar();
            }
        }

        private void NonQuery(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads an RPC parameter's TYPE_INFO and value: NVARCHAR (PLP when its size is 0xFFFF),
        /// NTEXT and INTN, the types that SqlClient sends for strings and integers.
        /// </summary>
        private static object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            switch (type)
            {
                case 0xE7:
                    int size = BitConverter.ToUInt16(m, pos);
                    pos += 7; // size and collation
                    if (size == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(m, pos);
                        pos += 8;
                        if (total == ulong.MaxValue)
                        {
                            return null;
                        }
                        var text = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) > 0; pos += chunk)
                        {
                            pos += 4;
                            text.Write(m, pos, chunk);
                        }
                        pos += 4; // terminator
                        return Encoding.Unicode.GetString(text.ToArray());
                    }
                    int length = BitConverter.ToUInt16(m, pos);
                    pos += 2;
                    if (length == 0xFFFF)
                    {
                        return null;
                    }
                    pos += length;
                    return Encoding.Unicode.GetString(m, pos - length, length);
                case 0x63:
                    pos += 9; // size and collation
                    int textLength = BitConverter.ToInt32(m, pos);
                    pos += 4;
                    if (textLength == -1)
                    {
                        return null;
                    }
                    pos += textLength;
                    return Encoding.Unicode.GetString(m, pos - textLength, textLength);
                case 0x26:
                    int n = m[pos + 1];
                    pos += 2 + n;
                    switch (n)
                    {
                        case 0: return null;
                        case 1: return (long)m[pos - 1];
                        case 2: return (long)BitConverter.ToInt16(m, pos - 2);
                        case 4: return (long)BitConverter.ToInt32(m, pos - 4);
                        default: return BitConverter.ToInt64(m, pos - 8);
                    }
                default:
                    throw new NotSupportedException("The SQL Server stand-in takes no parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        /// <summary>
        /// A client message may span packets; the last one has the EOM bit. Null when the client has gone.
        /// </summary>
        private byte[] Read(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (stream.ReadAtLeast(body, body.Length, false) < body.Length)
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private void Send(Tokens tokens)
        {
            byte[] data = tokens.ToArray();
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// A TDS token stream, little-endian.
    /// </summary>
    internal class Tokens
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter writer;

        public Tokens()
        {
            writer = new BinaryWriter(data);
        }

        public void Byte(int value) => writer.Write((byte)value);
        public void UShort(int value) => writer.Write((ushort)value);
        public void Int(int value) => writer.Write(value);
        public void Long(long value) => writer.Write(value);
        public void Bytes(params byte[] value) => writer.Write(value);

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(int type, string value, string old)
        {
            Byte(0xE3);
            UShort(3 + 2 * (value.Length + old.Length));
            Byte(type);
            BVarChar(value);
            BVarChar(old);
        }

        public void Done(int token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void Error(int number, string message)
        {
            message = message.Length > 4000 ? message.Substring(0, 4000) : message;
            const string serverName = "localhost";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4);
            Int(number);
            Byte(1);  // state
            Byte(16); // class: an error the client throws as SqlException
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(serverName);
            BVarChar("");
            Int(1);
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: integers as BIGINT, reals as FLOAT and everything else as
        /// NVARCHAR(MAX), every column nullable; a column of NULLs takes its declared type.
        /// </summary>
        public void Result(string[] names, string[] declared, List<object[]> rows)
        {
            var kinds = new char[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(value => value != null && !(value is DBNull)).ToList();
                string type = declared == null ? "" : declared[i].ToUpperInvariant();
                kinds[i] = values.Count == 0
                    ? (type.Contains("INT") ? 'i' : type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB") ? 'f' : 's')
                    : values.All(value => value is long) ? 'i' : values.All(value => value is long || value is double) ? 'f' : 's';
            }

            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);    // user type
                UShort(1); // nullable
                if (kinds[i] == 's')
                {
                    Byte(0xE7);
                    UShort(0xFFFF);
                    Bytes(Collation);
                }
                else
                {
                    Byte(kinds[i] == 'i' ? 0x26 : 0x6D);
                    Byte(8);
                }
                BVarChar(names[i]);
            }

            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    bool isNull = row[i] == null || row[i] is DBNull;
                    if (kinds[i] == 's')
                    {
                        if (isNull)
                        {
                            Long(-1);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        Long(text.Length);
                        if (text.Length > 0)
                        {
                            Int(text.Length);
                            Bytes(text);
                        }
                        Int(0);
                    }
                    else if (isNull)
                    {
                        Byte(0);
                    }
                    else
                    {
                        Byte(8);
                        if (kinds[i] == 'i')
                        {
                            Long(Convert.ToInt64(row[i]));
                        }
                        else
                        {
                            writer.Write(Convert.ToDouble(row[i]));
                        }
                    }
                }
            }
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return data.ToArray();
        }
    }
}
