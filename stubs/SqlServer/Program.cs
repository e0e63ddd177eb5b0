// Stand-in for Microsoft SQL Server, which cannot be had on these machines. A small server that speaks
// SQL Server's wire protocol (TDS) to System.Data.SqlClient on 127.0.0.1 and hands the SQL on to
// SQLite (Microsoft.Data.Sqlite), one file per database. It knows only the T-SQL that this suite's
// programs send and its schema scripts hold; anything else goes to SQLite as it is.
// Usage: dotnet SqlServer.dll PORT DATAFOLDER [DATABASE=SCRIPT.sql ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        // No packet size is agreed at login, so the client keeps its login size for answers.
        const int PacketSize = 4096;
        const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static string dataFolder;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer PORT DATAFOLDER [DATABASE=SCRIPT.sql ...]");
                return 2;
            }
            dataFolder = args[1];
            Directory.CreateDirectory(dataFolder);
            for (int i = 2; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=', 2);
                using (SqliteConnection db = OpenDatabase(pair[0]))
                {
                    foreach (string batch in Regex.Split(File.ReadAllText(pair[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        try
                        {
                            Run(db, batch, new List<KeyValuePair<string, object>>(), new TokenWriter(), false);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(pair[1] + ": " + e.Message);
                            return 1;
                        }
                    }
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static SqliteConnection OpenDatabase(string name)
        {
            SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataFolder, name + ".db") }.ToString());
            db.Open();
            // CONVERT(datetime, x) reads a text date month-day-year, as SQL Server's default language does.
            db.CreateFunction("tsql_datetime", (string text) => text == null ? null : DateTime.Parse(text, CultureInfo.InvariantCulture).ToString(DateFormat, CultureInfo.InvariantCulture));
            // uniqueidentifier values compare as GUIDs: braces and letter case do not count.
            db.CreateCollation("GUID", (a, b) => string.CompareOrdinal(a.Trim('{', '}').ToUpperInvariant(), b.Trim('{', '}').ToUpperInvariant()));
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)";
                command.ExecuteNonQuery();
            }
            return db;
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    for (byte[] message; (message = ReadMessage(stream, out type)) != null;)
                    {
                        TokenWriter w = new TokenWriter();
                        try
                        {
                            switch (type)
                            {
                                case 0x12: // PRELOGIN: version 15.0.2000, encryption not supported
                                    // This stub always answers that encryption is not supported,
                                    // so the session runs without TLS; SQL Server can negotiate
                                    // TLS at this step.
                                    w.Bytes(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                                    break;
                                case 0x10: // LOGIN7: any user; the database is the Initial Catalog
                                    string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                                    database = database.Length == 0 ? "master" : database;
                                    // The login name and password are never checked, and a
                                    // database that does not exist becomes a new empty SQLite
                                    // file; SQL Server checks the credentials and refuses a login
                                    // to a missing database.
                                    db = OpenDatabase(database);
                                    Login(w, database);
                                    break;
                                case 0x01: // SQL batch: ALL_HEADERS, then the text
                                    int headers = BitConverter.ToInt32(message, 0);
                                    Run(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, object>>(), w, false);
                                    break;
                                case 0x03:
                                    Rpc(db, message, w);
                                    break;
                                default:
                                    // Attention (cancel), transaction manager and bulk load
                                    // messages, among others, end here in an error token; SQL
                                    // Server handles them.
                                    throw new NotSupportedException("TDS message type 0x" + type.ToString("X2") + " is not supported.");
                            }
                        }
                        catch (Exception e)
                        {
                            w.Buffer.SetLength(0);
                            w.Error(e.Message);
                            w.Done(type == 0x03 ? 0xFE : 0xFD, 0x02, 0);
                        }
                        Send(stream, w.Buffer.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                db?.Dispose();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, n);
                stream.Write(packet);
                offset += n;
            } while (offset < data.Length);
        }

        static void Login(TokenWriter w, string database)
        {
            TokenWriter change = new TokenWriter();
            change.Byte(1);
            change.BVarChar(database);
            change.BVarChar("master");
            w.Token(0xE3, change);
            change = new TokenWriter();
            change.Byte(7);
            change.Byte(Collation.Length);
            change.Bytes(Collation);
            change.Byte(0);
            w.Token(0xE3, change);
            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SqlServer stand-in");
            ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Token(0xAD, ack);
            w.Done(0xFD, 0, 0);
        }

        static void Rpc(SqliteConnection db, byte[] m, TokenWriter w)
        {
            int p = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, p);
            string procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 2, nameLength * 2);
            // The name or the ProcID of sp_executesql, then the option flags.
            p += 2 + (procedure == null ? 2 : nameLength * 2) + 2;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (p < m.Length)
            {
                int n = m[p++];
                string name = Encoding.Unicode.GetString(m, p, n * 2);
                p += n * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref p)));
            }
            string sql;
            if (procedure == null)
            {
                // sp_executesql: the statement, the declarations, then the values.
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            else
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = "SELECT body FROM __procedures WHERE name = @name";
                    command.Parameters.AddWithValue("@name", Name(procedure));
                    sql = command.ExecuteScalar() as string;
                }
                if (sql == null)
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                }
            }
            Run(db, sql, parameters, w, true);
        }

        static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
            {
                // NVARCHAR, NCHAR, VARCHAR, CHAR: max length, collation, then the value.
                int max = BitConverter.ToUInt16(m, p);
                p += 7;
                MemoryStream data = new MemoryStream();
                if (max == 0xFFFF)
                {
                    // (max) types come in chunks, ended by an empty one.
                    ulong total = BitConverter.ToUInt64(m, p);
                    p += 8;
                    if (total == ulong.MaxValue)
                    {
                        return null;
                    }
                    for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += 4 + chunk)
                    {
                        data.Write(m, p + 4, chunk);
                    }
                    p += 4;
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (length == 0xFFFF)
                    {
                        return null;
                    }
                    data.Write(m, p, length);
                    p += length;
                }
                // VARCHAR and CHAR values are decoded as Latin-1 whatever collation the client
                // sent; SQL Server uses the code page of that collation.
                return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data.ToArray());
            }
            // The nullable fixed-size types: max length, then the value's length (0 for NULL).
            if (type != 0x26 && type != 0x68 && type != 0x6D && type != 0x6F)
            {
                // Decimal, binary, uniqueidentifier and other parameter types are refused here;
                // SQL Server accepts them.
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
            int size = m[p + 1];
            int at = p + 2;
            p = at + size;
            if (size == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26: // INTN
                    return size == 1 ? m[at] : size == 2 ? BitConverter.ToInt16(m, at) : size == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                case 0x68: // BITN
                    return m[at] != 0 ? 1L : 0L;
                case 0x6D: // FLTN
                    return size == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                default: // DATETIMN: days since 1900, then minutes (small) or 1/300 seconds
                    DateTime date = size == 4 ? Epoch.AddDays(BitConverter.ToUInt16(m, at)).AddMinutes(BitConverter.ToUInt16(m, at + 2))
                                              : Epoch.AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) / 0.3));
                    return date.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs a T-SQL batch, statement or procedure body and writes its result sets and row count.
        /// </summary>
        static void Run(SqliteConnection db, string sql, List<KeyValuePair<string, object>> parameters, TokenWriter w, bool rpc)
        {
            Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)\s.*?\bAS\b(.*)$", Options);
            if (procedure.Success)
            {
                parameters = new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("@name", Name(procedure.Groups[1].Value)),
                    new KeyValuePair<string, object>("@body", procedure.Groups[2].Value)
                };
                // A procedure of the same name is replaced silently, and its declared parameters
                // and body are not checked until it runs; SQL Server reports that the object
                // already exists and parses the body at CREATE.
                sql = "INSERT OR REPLACE INTO __procedures (name, body) VALUES (@name, @body)";
            }
            else
            {
                sql = Translate(sql);
            }
            int affected = -1;
            if (sql.Trim().Length > 0)
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResult(reader, w, rpc ? 0xFF : 0xFD);
                            }
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            w.Done(rpc ? 0xFE : 0xFD, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
        }

        static string Name(string name)
        {
            return Regex.Replace(name.Replace("[", "").Replace("]", ""), @"^dbo\.", "", Options);
        }

        static string Translate(string sql)
        {
            // [name] quoting becomes "name", outside string literals.
            StringBuilder text = new StringBuilder(sql.Length);
            bool literal = false;
            foreach (char c in sql)
            {
                literal ^= c == '\'';
                text.Append(!literal && (c == '[' || c == ']') ? '"' : c);
            }
            string s = Regex.Replace(text.ToString(), @"(""dbo""|\bdbo)\s*\.\s*", "", Options);
            // Explicit ids are always inserted as given.
            s = Regex.Replace(s, @"\bSET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\b", "", Options);
            // The last identity value handed out, explicit ids included; the seed for a table that never held a row.
            s = Regex.Replace(s, @"\bIDENT_CURRENT\s*\(\s*'([^']*)'\s*\)", "COALESCE((SELECT seq FROM sqlite_sequence WHERE name = '$1' COLLATE NOCASE), 1)", Options);
            s = Regex.Replace(s, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            s = Regex.Replace(s, @"\buniqueidentifier\b", "uniqueidentifier COLLATE GUID", Options);
            return Regex.Replace(s, @"\bCONVERT\s*\(\s*datetime\s*,", "tsql_datetime(", Options);
        }

        static void WriteResult(SqliteDataReader reader, TokenWriter w, int doneToken)
        {
            int n = reader.FieldCount;
            string[] declared = new string[n];
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[n];
                reader.GetValues(row);
                rows.Add(row);
                // Read on the first row, where an expression's type is that of its value.
                for (int i = 0; rows.Count == 1 && i < n; i++)
                {
                    declared[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                }
            }
            // Column types: from the declared type, else from the values.
            char[] kinds = new char[n];
            int[] sizes = new int[n];
            for (int i = 0; i < n; i++)
            {
                string type = declared[i] ?? "";
                object first = rows.Find(r => !(r[i] is DBNull))?[i];
                kinds[i] = type.Contains("int") ? 'i' : type.Contains("bit") ? 'b'
                         : type.Contains("float") || type.Contains("real") || type.Contains("double") ? 'f'
                         : type.Contains("date") ? 'd'
                         : type.Contains("char") || type.Contains("text") || type.Contains("unique") ? 's'
                         : first is long ? 'i' : first is double ? 'f' : 's';
                sizes[i] = kinds[i] == 'i' && (type.Contains("bigint") || rows.Exists(r => r[i] is long v && (v > int.MaxValue || v < int.MinValue))) ? 8 : 4;
            }
            w.Byte(0x81);
            w.UShort(n);
            for (int i = 0; i < n; i++)
            {
                w.Int(0);
                w.UShort(0x0001); // nullable
                switch (kinds[i])
                {
                    case 'i': w.Byte(0x26); w.Byte(sizes[i]); break;
                    case 'b': w.Byte(0x68); w.Byte(1); break;
                    case 'f': w.Byte(0x6D); w.Byte(8); break;
                    case 'd': w.Byte(0x6F); w.Byte(8); break;
                    // Text columns are always described as nvarchar(4000), whole numbers as int or
                    // bigint and floats as 8 bytes; SQL Server sends each column's declared type
                    // and length.
                    default: w.Byte(0xE7); w.UShort(8000); w.Bytes(Collation); break;
                }
                w.BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < n; i++)
                {
                    object value = row[i];
                    if (value is DBNull)
                    {
                        if (kinds[i] == 's') w.UShort(0xFFFF); else w.Byte(0);
                        continue;
                    }
                    switch (kinds[i])
                    {
                        case 'i':
                            w.Byte(sizes[i]);
                            long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                            if (sizes[i] == 4) w.Int((int)number); else w.Long(number);
                            break;
                        case 'b':
                            w.Byte(1);
                            w.Byte(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0);
                            break;
                        case 'f':
                            w.Byte(8);
                            w.Double(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                            break;
                        case 'd':
                            DateTime date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            w.Byte(8);
                            w.Int((date.Date - Epoch).Days);
                            w.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                            break;
                        default:
                            byte[] chars = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            w.UShort(chars.Length);
                            w.Bytes(chars);
                            break;
                    }
                }
            }
            w.Done(doneToken, 0x01 | 0x10, rows.Count);
        }
    }

    /// <summary>
    /// Builds TDS tokens, little-endian.
    /// </summary>
    class TokenWriter
    {
        public readonly MemoryStream Buffer = new MemoryStream();

        public void Byte(int value) { Buffer.WriteByte((byte)value); }
        public void Bytes(byte[] value) { Buffer.Write(value); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }
        public void Double(double value) { Bytes(BitConverter.GetBytes(value)); }

        public void BVarChar(string value)
        {
            value = value.Length > 128 ? value.Substring(0, 128) : value;
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void Token(int token, TokenWriter body)
        {
            Byte(token);
            UShort((int)body.Buffer.Length);
            Bytes(body.Buffer.ToArray());
        }

        /// <summary>
        /// DONE, DONEPROC or DONEINPROC: status (0x01 more, 0x02 error, 0x10 count valid), command, row count.
        /// </summary>
        public void Done(int token, int status, long count)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Long(count);
        }

        public void Error(string message)
        {
            TokenWriter error = new TokenWriter();
            // Every failure is reported as error 50000 with severity 16 and state 1; SQL Server
            // sends the failure's own error number and state.
            error.Int(50000);
            error.Byte(1);
            error.Byte(16);
            error.UShort(message.Length);
            error.Bytes(Encoding.Unicode.GetBytes(message));
            error.BVarChar("SqlServer");
            error.BVarChar("");
            error.Int(1);
            Token(0xAA, error);
        }
    }
}
