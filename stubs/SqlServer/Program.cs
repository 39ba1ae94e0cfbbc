// Stand-in for SQL Server: serves TDS 7.x on 127.0.0.1 over an in-memory SQLite database built from BlogWiki.sql.
//
//   mono SqlServer.exe [port] [schema.sql]        (port 1433 and ../BlogWiki.Poc.Common/BlogWiki.sql found upwards by default)
//
// At start the schema file is split into batches at GO lines. A CREATE PROCEDURE batch is kept (name, parameters, body);
// every other batch (CREATE TABLE ...) runs on SQLite, where dbo is an attached in-memory database so dbo.Table works.
// Clients (System.Data.SqlClient) get PRELOGIN without encryption, any login is accepted, and then:
//   SQL batch: a batch that is only a procedure's name (or EXEC name [args]) runs that procedure, as SQL Server does;
//              any other batch runs on SQLite as it is.
//   RPC:       a procedure by name with its parameters, or sp_executesql (statement, declarations, parameters).
// A procedure call binds the call's parameters by name (@Name), converted to the declared types, and runs the body's
// statements (separated by ';') on SQLite in one transaction. Results go back as TDS result sets, failures as TDS errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace BlogWiki.Poc.Stubs.SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 1433;
            string schema = null;
            foreach (string arg in args)
            {
                int n;
                if (int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out n)) port = n;
                else schema = arg;
            }
            schema = schema ?? FindSchema();
            if (schema == null || !File.Exists(schema))
            {
                Console.Error.WriteLine("SQL Server stand-in: schema file not found: " + (schema ?? "BlogWiki.Poc.Common/BlogWiki.sql"));
                return 2;
            }

            var db = new Database();
            try
            {
                db.Load(schema);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SQL Server stand-in: loading " + schema + " failed: " + e.Message);
                return 1;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("SQL Server stand-in: cannot listen on 127.0.0.1:" + port + ": " + e.Message);
                return 3;
            }
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0} ({1} procedures from {2})",
                port, db.ProcedureCount, Path.GetFullPath(schema));
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
            }
        }

        static string FindSchema()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "BlogWiki.Poc.Common", "BlogWiki.sql");
                    if (File.Exists(path)) return path;
                }
            return null;
        }
    }

    /// <summary>An error reported to the client as a TDS ERROR token, with SQL Server's number where there is one.</summary>
    sealed class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>What one statement gave: a result set (Columns set) or a count of rows changed.</summary>
    sealed class Result
    {
        public string[] Columns;
        public string[] DeclaredTypes;
        public List<object[]> Rows;
        public long Count;
        public ushort Command; // TDS CurCmd: 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE
    }

    sealed class Procedure
    {
        public string Name;
        public List<ProcParam> Params;
        public string Body;
    }

    sealed class ProcParam
    {
        public string Name, Type;
        public bool HasDefault;
        public object Default;
    }

    /// <summary>The in-memory SQLite database and the procedures kept from the schema.</summary>
    sealed class Database
    {
        readonly SqliteConnection conn;
        readonly Dictionary<string, Procedure> procs = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();

        public Database()
        {
            conn = new SqliteConnection("Data Source=:memory:");
            conn.Open();
            Execute("ATTACH DATABASE ':memory:' AS dbo", null);
        }

        public int ProcedureCount { get { return procs.Count; } }

        public void Load(string path)
        {
            string text = File.ReadAllText(path);
            foreach (string batch in Regex.Split(text, @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                string code = StripComments(batch).Trim();
                if (code.Length == 0) continue;
                Match m = Regex.Match(code, @"^CREATE\s+PROC(?:EDURE)?\s+([\w\.\[\]]+)\s*(.*?)(?<![@\w])AS\s+(.*)$",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var proc = new Procedure { Name = Key(m.Groups[1].Value), Params = ParseParams(m.Groups[2].Value), Body = m.Groups[3].Value };
                    // A later CREATE PROCEDURE with the same name replaces the kept one, where SQL
                    // Server fails with error 2714 because the object already exists.
                    procs[proc.Name] = proc;
                }
                else
                {
                    lock (gate) Execute(code, null);
                }
            }
        }

        /// <summary>A SQL batch: a procedure call when it is only a procedure's name or EXEC name [args], else SQL for SQLite.</summary>
        public List<Result> RunBatch(string text, IDictionary<string, object> vars)
        {
            string code = StripComments(text ?? "").Trim().TrimEnd(';').Trim();
            Match m = Regex.Match(code, @"^(EXEC(?:UTE)?\s+)?([\w\.\[\]]+)(?:\s+(.*))?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (m.Success)
            {
                bool exec = m.Groups[1].Success;
                string name = m.Groups[2].Value;
                bool known = procs.ContainsKey(Key(name));
                bool bare = !m.Groups[3].Success && !Regex.IsMatch(name, @"^(BEGIN|COMMIT|ROLLBACK|END|VACUUM|ANALYZE)$", RegexOptions.IgnoreCase);
                if (exec || known || bare)
                    return Call(name, ParseArgs(m.Groups[3].Success ? m.Groups[3].Value : "", vars));
            }
            lock (gate) return Execute(code, vars);
        }

        /// <summary>Runs a kept procedure: arguments named (@Name) or by position, converted to the declared types.</summary>
        public List<Result> Call(string name, List<KeyValuePair<string, object>> args)
        {
            Procedure proc;
            if (!procs.TryGetValue(Key(name), out proc))
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            string shortName = proc.Name.Substring(proc.Name.IndexOf('.') + 1);
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int position = 0;
            foreach (var arg in args)
            {
                ProcParam p;
                if (string.IsNullOrEmpty(arg.Key))
                {
                    if (position >= proc.Params.Count)
                        throw new SqlError(8144, "Procedure or function " + shortName + " has too many arguments specified.");
                    p = proc.Params[position++];
                }
                else
                {
                    string argName = arg.Key.StartsWith("@") ? arg.Key : "@" + arg.Key;
                    p = proc.Params.Find(x => string.Equals(x.Name, argName, StringComparison.OrdinalIgnoreCase));
                    if (p == null)
                        throw new SqlError(8145, argName + " is not a parameter for procedure " + shortName + ".");
                }
                bound[p.Name] = ConvertTo(arg.Value, p.Type);
            }
            foreach (ProcParam p in proc.Params)
            {
                if (bound.ContainsKey(p.Name)) continue;
                if (!p.HasDefault)
                    throw new SqlError(201, "Procedure or function '" + shortName + "' expects parameter '" + p.Name + "', which was not supplied.");
                bound[p.Name] = ConvertTo(p.Default, p.Type);
            }

            // All statements of the body run in one SQLite transaction, and any failure rolls back
            // all of them; SQL Server, outside an explicit transaction and without XACT_ABORT,
            // commits each statement on its own, so work done before a failing statement stays.
            lock (gate)
            {
                Execute("BEGIN", null);
                try
                {
                    List<Result> results = Execute(proc.Body, bound);
                    Execute("COMMIT", null);
                    return results;
                }
                catch
                {
                    Execute("ROLLBACK", null);
                    throw;
                }
            }
        }

        /// <summary>Runs each ';'-separated statement on SQLite with the @names it uses bound from vars. Callers hold the gate.</summary>
        List<Result> Execute(string sql, IDictionary<string, object> vars)
        {
            var results = new List<Result>();
            foreach (string statement in SplitStatements(StripComments(sql)))
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // The statement goes to SQLite as written, so only SQLite's dialect works:
                    // T-SQL forms such as DECLARE, SET NOCOUNT, IF or TOP fail here, where SQL
                    // Server runs them.
                    cmd.CommandText = statement;
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Match m in Regex.Matches(Regex.Replace(statement, @"'(?:[^']|'')*'", "''"), @"@\w+"))
                    {
                        if (!seen.Add(m.Value)) continue;
                        object value = null;
                        if (vars == null || !TryGet(vars, m.Value, out value))
                            throw new SqlError(137, "Must declare the scalar variable \"" + m.Value + "\".");
                        cmd.Parameters.Add(new SqliteParameter(m.Value, value ?? DBNull.Value));
                    }

                    var result = new Result { Command = CommandOf(statement) };
                    try
                    {
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                int n = reader.FieldCount;
                                result.Columns = new string[n];
                                result.DeclaredTypes = new string[n];
                                for (int i = 0; i < n; i++)
                                {
                                    result.Columns[i] = reader.GetName(i);
                                    try { result.DeclaredTypes[i] = reader.GetDataTypeName(i) ?? ""; } catch { result.DeclaredTypes[i] = ""; }
                                }
                                result.Rows = new List<object[]>();
                                while (reader.Read())
                                {
                                    var row = new object[n];
                                    reader.GetValues(row);
                                    result.Rows.Add(row);
                                }
                                result.Count = result.Rows.Count;
                                result.Command = 0xC1;
                            }
                            reader.Close();
                            if (result.Columns == null) result.Count = Math.Max(0, reader.RecordsAffected);
                        }
                    }
                    catch (SqliteException e)
                    {
                        // Every SQLite failure becomes number 50000 with SQLite's own message,
                        // where SQL Server gives each error its own number, such as 2627 for a
                        // duplicate key.
                        throw new SqlError(50000, e.Message.Replace("\r", " ").Replace("\n", " "));
                    }
                    results.Add(result);
                }
            }
            return results;
        }

        static bool TryGet(IDictionary<string, object> vars, string name, out object value)
        {
            foreach (var pair in vars)
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) { value = pair.Value; return true; }
            value = null;
            return false;
        }

        static ushort CommandOf(string statement)
        {
            string word = Regex.Match(statement, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
            switch (word)
            {
                case "SELECT": return 0xC1;
                case "INSERT": return 0xC3;
                case "DELETE": return 0xC4;
                case "UPDATE": return 0xC5;
                default: return 0;
            }
        }

        /// <summary>"up_X", "dbo.up_X" and "[dbo].[up_X]" all name dbo.up_X.</summary>
        static string Key(string name)
        {
            string[] parts = name.Replace("[", "").Replace("]", "").Split('.');
            string proc = parts[parts.Length - 1];
            string schema = parts.Length > 1 && parts[parts.Length - 2].Length > 0 ? parts[parts.Length - 2] : "dbo";
            return schema + "." + proc;
        }

        static List<ProcParam> ParseParams(string text)
        {
            var list = new List<ProcParam>();
            text = text.Trim();
            if (text.StartsWith("(") && text.EndsWith(")")) text = text.Substring(1, text.Length - 2);
            foreach (string item in SplitOutside(text, ','))
            {
                if (item.Trim().Length == 0) continue;
                Match m = Regex.Match(item.Trim(), @"^(@\w+)\s+(?:AS\s+)?(\w+(?:\s*\([^)]*\))?)\s*(?:=\s*(.*?))?\s*(?:\bOUT(?:PUT)?)?$",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!m.Success) throw new SqlError(102, "Incorrect syntax near '" + item.Trim() + "'.");
                var p = new ProcParam { Name = m.Groups[1].Value, Type = m.Groups[2].Value };
                if (m.Groups[3].Success && m.Groups[3].Value.Length > 0) { p.HasDefault = true; p.Default = Literal(m.Groups[3].Value, null); }
                list.Add(p);
            }
            return list;
        }

        /// <summary>The arguments of EXEC name a, @p = b, ...: literals or variables of the batch (sp_executesql's parameters).</summary>
        static List<KeyValuePair<string, object>> ParseArgs(string text, IDictionary<string, object> vars)
        {
            var list = new List<KeyValuePair<string, object>>();
            foreach (string item in SplitOutside(text, ','))
            {
                string s = item.Trim();
                if (s.Length == 0) continue;
                Match m = Regex.Match(s, @"^(?:(@\w+)\s*=\s*)?(.*?)(?:\s+OUT(?:PUT)?)?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (string.Equals(m.Groups[2].Value, "DEFAULT", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new KeyValuePair<string, object>(m.Groups[1].Success ? m.Groups[1].Value : null, Literal(m.Groups[2].Value, vars)));
            }
            return list;
        }

        static object Literal(string text, IDictionary<string, object> vars)
        {
            string s = text.Trim();
            if (s.StartsWith("@"))
            {
                object value;
                if (vars == null || !TryGet(vars, s, out value))
                    throw new SqlError(137, "Must declare the scalar variable \"" + s + "\".");
                return value;
            }
            if (s.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'') return s.Substring(1, s.Length - 2).Replace("''", "'");
            if (string.Equals(s, "NULL", StringComparison.OrdinalIgnoreCase)) return null;
            long l;
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw new SqlError(102, "Incorrect syntax near '" + s + "'.");
        }

        /// <summary>A value converted to a procedure parameter's declared type, as SQL Server converts it.</summary>
        static object ConvertTo(object value, string type)
        {
            if (value == null || value is DBNull) return null;
            Match m = Regex.Match(type, @"^(\w+)\s*(?:\(\s*(\w+)[^)]*\))?");
            string baseType = m.Groups[1].Value.ToLowerInvariant();
            string source = value is string ? "nvarchar" : value.GetType().Name;
            switch (baseType)
            {
                case "int": case "bigint": case "smallint": case "tinyint": case "bit":
                    {
                        long l;
                        // Only integer text converts here, and any other string fails with 245;
                        // for bit, SQL Server also converts the strings 'TRUE' and 'FALSE'.
                        if (value is string)
                        {
                            if (!long.TryParse(((string)value).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                                throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + value + "' to data type " + baseType + ".");
                        }
                        else if (value is byte[]) throw new SqlError(206, "Operand type clash: varbinary is incompatible with " + baseType);
                        else l = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        if (baseType == "bit") return l != 0 ? 1L : 0L;
                        if (baseType == "int" && (l < int.MinValue || l > int.MaxValue) || baseType == "smallint" && (l < short.MinValue || l > short.MaxValue)
                            || baseType == "tinyint" && (l < 0 || l > 255))
                            throw new SqlError(8115, "Arithmetic overflow error converting " + source + " to data type " + baseType + ".");
                        return l;
                    }
                // Decimal, numeric, money and smallmoney become double here, so digits beyond
                // double precision are lost, where SQL Server keeps them exact.
                case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney":
                    {
                        double d;
                        if (value is string)
                        {
                            if (!double.TryParse(((string)value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                                throw new SqlError(8114, "Error converting data type nvarchar to " + baseType + ".");
                            return d;
                        }
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    }
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "sysname":
                    {
                        string s = value as string ?? (value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                            : Convert.ToString(value, CultureInfo.InvariantCulture));
                        int size;
                        // A declared type with no length is not cut at all here, while SQL Server
                        // gives a parameter declared as nvarchar or varchar without a length the
                        // length 1.
                        if (m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out size) && s.Length > size) s = s.Substring(0, size);
                        return s;
                    }
                default:
                    return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : value;
            }
        }

        /// <summary>The text without -- and /* */ comments (quoted text kept as it is).</summary>
        static string StripComments(string sql)
        {
            var sb = new StringBuilder(sql.Length);
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    int j = sql.IndexOf(end, i + 1);
                    if (j < 0) j = sql.Length - 1;
                    sb.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    sb.Append('\n');
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = j < 0 ? sql.Length : j + 1;
                    sb.Append(' ');
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static List<string> SplitStatements(string sql)
        {
            var list = new List<string>();
            foreach (string s in SplitOutside(sql, ';'))
                if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }

        /// <summary>Splits at a separator outside quotes and parentheses.</summary>
        static List<string> SplitOutside(string text, char separator)
        {
            var list = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    int j = text.IndexOf(c == '[' ? ']' : c, i + 1);
                    i = j < 0 ? text.Length - 1 : j;
                }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == separator && depth == 0)
                {
                    list.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            list.Add(text.Substring(start));
            return list;
        }
    }

    /// <summary>One client connection: TDS messages in, token streams out.</summary>
    sealed class Session
    {
        const byte Tabular = 0x04;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Database db;
        int packetSize = 4096;
        uint tdsVersion = 0x74000004;

        public Session(TcpClient client, Database db)
        {
            this.client = client;
            this.db = db;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(out type)) != null)
                        Handle(type, message);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("SQL Server stand-in: " + e); }
        }

        void Handle(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12: Send(PreLoginReply()); break;
                case 0x10: Login(message); break;
                case 0x01: Batch(message); break;
                case 0x03: Rpc(message); break;
                case 0x06: // attention: requests run to the end before the next is read, so only acknowledge it
                    var attention = new Tokens();
                    attention.Done(0xFD, 0x0020, 0, 0);
                    Send(attention.ToArray());
                    break;
                default:
                    var t = new Tokens();
                    t.Error(8009, string.Format("The SQL Server stand-in does not take TDS messages of type 0x{0:X2}.", type), "");
                    t.Done(0xFD, 0x0002, 0, 0);
                    Send(t.ToArray());
                    break;
            }
        }

        static byte[] PreLoginReply()
        {
            // Options VERSION, ENCRYPTION (NOT_SUP: the client then sends a plain LOGIN7), INSTOPT, THREADID, MARS, terminator.
            byte[][] data =
            {
                new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, // 11.0.3128, as a SQL Server 2012 would say
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0, 0, 0, 0 },
                new byte[] { 0x00 },
            };
            var ms = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(data[i].Length >> 8)); ms.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] d in data) ms.Write(d, 0, d.Length);
            return ms.ToArray();
        }

        void Login(byte[] m)
        {
            // Neither the login name nor the password is read, and the database named in the login
            // is reported back as the current one without any check; SQL Server refuses a failed
            // login (error 18456) or a database that does not exist (error 4060).
            uint requested = BitConverter.ToUInt32(m, 4);
            if (requested == 0x74000004 || requested == 0x730B0003 || requested == 0x730A0003 || requested == 0x72090002 || requested == 0x71000001)
                tdsVersion = requested;
            int size = BitConverter.ToInt32(m, 8);
            string database = LoginString(m, 68);
            if (database.Length == 0) database = "master";

            var t = new Tokens();
            t.EnvChange(1, database, "master");
            t.EnvChangeCollation();
            t.EnvChange(2, "us_english", "");
            int newSize = size >= 512 && size <= 32767 ? size : packetSize;
            t.EnvChange(4, newSize.ToString(CultureInfo.InvariantCulture), packetSize.ToString(CultureInfo.InvariantCulture));
            t.LoginAck(tdsVersion);
            t.Done(0xFD, 0, 0, 0);
            Send(t.ToArray());
            packetSize = newSize;
        }

        static string LoginString(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2);
            return offset + length * 2 <= m.Length ? Encoding.Unicode.GetString(m, offset, length * 2) : "";
        }

        int SkipAllHeaders(byte[] m)
        {
            if (tdsVersion < 0x72000000 || m.Length < 4) return 0;
            int total = BitConverter.ToInt32(m, 0);
            return total >= 4 && total <= m.Length ? total : 0;
        }

        void Batch(byte[] m)
        {
            int start = SkipAllHeaders(m);
            string text = Encoding.Unicode.GetString(m, start, m.Length - start);
            var t = new Tokens();
            try
            {
                List<Result> results = db.RunBatch(text, null);
                for (int i = 0; i < results.Count; i++)
                    t.Result(results[i], 0xFD, i < results.Count - 1);
                if (results.Count == 0) t.Done(0xFD, 0, 0, 0);
            }
            catch (SqlError e)
            {
                t = new Tokens();
                t.Error(e.Number, e.Message, "");
                t.Done(0xFD, 0x0002, 0, 0);
            }
            Send(t.ToArray());
        }

        void Rpc(byte[] m)
        {
            var t = new Tokens();
            string proc = "";
            try
            {
                int p = SkipAllHeaders(m);
                int nameLength = BitConverter.ToUInt16(m, p); p += 2;
                if (nameLength == 0xFFFF)
                {
                    int id = BitConverter.ToUInt16(m, p); p += 2;
                    // Of the procedures SqlClient can send by id, only sp_executesql is taken;
                    // others that SQL Server runs, such as sp_prepare or sp_execute, end in error
                    // 2812 here.
                    proc = id == 10 ? "sp_executesql" : "#" + id;
                }
                else
                {
                    proc = Encoding.Unicode.GetString(m, p, nameLength * 2);
                    p += nameLength * 2;
                }
                p += 2; // option flags
                var args = new List<KeyValuePair<string, object>>();
                while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF && m[p] != 0xFE)
                {
                    int n = m[p++];
                    string name = Encoding.Unicode.GetString(m, p, n * 2);
                    p += n * 2 + 1; // name, status flags
                    args.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref p)));
                }

                List<Result> results;
                if (Regex.IsMatch(proc, @"^(\[?sys\]?\.)?\[?sp_executesql\]?$", RegexOptions.IgnoreCase))
                {
                    if (args.Count == 0 || !(args[0].Value is string))
                        throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                    var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Index 1, the declaration string of sp_executesql, is skipped, so the values
                    // keep the types they arrived with, where SQL Server converts them to the
                    // declared types.
                    for (int i = 2; i < args.Count; i++) vars[args[i].Key] = args[i].Value;
                    results = db.RunBatch((string)args[0].Value, vars);
                }
                else if (proc.StartsWith("#"))
                    throw new SqlError(2812, "The SQL Server stand-in does not take system procedure id " + proc.Substring(1) + ".");
                else
                    results = db.Call(proc, args);

                foreach (Result r in results) t.Result(r, 0xFF, true);
                // The return status is always 0 and no RETURNVALUE tokens are sent, so neither a
                // RETURN value nor OUTPUT parameters reach the client, unlike SQL Server, which
                // sends both.
                t.ReturnStatus(0);
                t.Done(0xFE, 0, 0, 0);
            }
            catch (SqlError e)
            {
                t = new Tokens();
                t.Error(e.Number, e.Message, proc);
                t.Done(0xFE, 0x0002, 0, 0);
            }
            Send(t.ToArray());
        }

        /// <summary>One RPC parameter value: TYPE_INFO then the value, for the types SqlClient sends for these callers.</summary>
        static object ReadValue(byte[] b, ref int p)
        {
            byte type = b[p++];
            switch (type)
            {
                case 0x30: case 0x32: return (long)b[p++];                                        // tinyint, bit
                case 0x34: { long v = BitConverter.ToInt16(b, p); p += 2; return v; }             // smallint
                case 0x38: { long v = BitConverter.ToInt32(b, p); p += 4; return v; }             // int
                case 0x7F: { long v = BitConverter.ToInt64(b, p); p += 8; return v; }             // bigint
                case 0x3B: { double v = BitConverter.ToSingle(b, p); p += 4; return v; }          // real
                case 0x3E: { double v = BitConverter.ToDouble(b, p); p += 8; return v; }          // float
                case 0x26: case 0x68:                                                             // INTN, BITN
                    {
                        p++;
                        int len = b[p++];
                        long v = len == 0 ? 0 : len == 1 ? b[p] : len == 2 ? BitConverter.ToInt16(b, p) : len == 4 ? BitConverter.ToInt32(b, p) : BitConverter.ToInt64(b, p);
                        p += len;
                        return len == 0 ? null : (object)v;
                    }
                case 0x6D:                                                                        // FLTN
                    {
                        p++;
                        int len = b[p++];
                        double v = len == 0 ? 0 : len == 4 ? BitConverter.ToSingle(b, p) : BitConverter.ToDouble(b, p);
                        p += len;
                        return len == 0 ? null : (object)v;
                    }
                case 0x6A: case 0x6C:                                                             // DECIMALN, NUMERICN
                    {
                        p += 2; // max length, precision
                        byte scale = b[p++];
                        int len = b[p++];
                        if (len == 0) return null;
                        var mag = new byte[16];
                        Buffer.BlockCopy(b, p + 1, mag, 0, Math.Min(16, len - 1));
                        var v = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), b[p] == 0, scale);
                        p += len;
                        return (double)v;
                    }
                case 0x6F:                                                                        // DATETIMN
                    {
                        p++;
                        int len = b[p++];
                        DateTime? v = null;
                        if (len == 8) v = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, p)).AddMilliseconds(BitConverter.ToUInt32(b, p + 4) * 10.0 / 3.0);
                        else if (len == 4) v = new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, p)).AddMinutes(BitConverter.ToUInt16(b, p + 2));
                        p += len;
                        return v;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:                                       // NVARCHAR, NCHAR, VARCHAR, CHAR
                    {
                        int max = BitConverter.ToUInt16(b, p);
                        p += 2 + 5; // max length, collation
                        byte[] data = max == 0xFFFF ? ReadPlp(b, ref p) : ReadUsBytes(b, ref p);
                        if (data == null) return null;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(28591).GetString(data);
                    }
                case 0xA5: case 0xAD:                                                             // VARBINARY, BINARY
                    {
                        int max = BitConverter.ToUInt16(b, p);
                        p += 2;
                        return max == 0xFFFF ? ReadPlp(b, ref p) : ReadUsBytes(b, ref p);
                    }
                // SQL Server also accepts other parameter types, such as uniqueidentifier,
                // datetime2 or date, which fail here with 8016.
                default:
                    throw new SqlError(8016, string.Format("The SQL Server stand-in does not take RPC parameters of TDS type 0x{0:X2}.", type));
            }
        }

        static byte[] ReadUsBytes(byte[] b, ref int p)
        {
            int len = BitConverter.ToUInt16(b, p);
            p += 2;
            if (len == 0xFFFF) return null;
            var data = new byte[len];
            Buffer.BlockCopy(b, p, data, 0, len);
            p += len;
            return data;
        }

        static byte[] ReadPlp(byte[] b, ref int p)
        {
            ulong total = BitConverter.ToUInt64(b, p);
            p += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = BitConverter.ToInt32(b, p);
                p += 4;
                if (chunk == 0) return ms.ToArray();
                ms.Write(b, p, chunk);
                p += chunk;
            }
        }

        byte[] ReadMessage(out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                if (length < 8) throw new IOException("bad TDS packet length " + length);
                var data = new byte[length - 8];
                if (!ReadExactly(data, data.Length)) return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        bool ReadExactly(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0) return false;
                done += n;
            }
            return true;
        }

        void Send(byte[] data)
        {
            int room = packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(room, data.Length - offset);
                bool last = offset + n >= data.Length;
                var packet = new byte[n + 8];
                packet[0] = Tabular;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[5] = 0x33; // SPID 51
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    /// <summary>A TDS token stream being written (little-endian, UCS-2 text).</summary>
    sealed class Tokens
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;

        public Tokens() { w = new BinaryWriter(ms); }

        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }

        static byte[] U(string s) { return Encoding.Unicode.GetBytes(s); }

        void BVarChar(string s)
        {
            if (s.Length > 255) s = s.Substring(0, 255);
            w.Write((byte)s.Length);
            w.Write(U(s));
        }

        public void EnvChange(byte kind, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            w.Write(kind);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeCollation()
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        }

        public void LoginAck(uint version)
        {
            const string name = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1); // SQL_TSQL
            w.Write(new[] { (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version });
            BVarChar(name);
            w.Write(new byte[] { 11, 0, 0x0C, 0x38 });
        }

        public void Error(int number, string message, string proc)
        {
            const string server = "BLOGWIKI-STANDIN";
            if (message.Length > 4000) message = message.Substring(0, 4000);
            if (proc.Length > 128) proc = proc.Substring(0, 128);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + proc.Length * 2 + 4));
            w.Write(number);
            w.Write((byte)1);  // state
            w.Write((byte)16); // class: an error the user can correct, SqlClient throws SqlException
            w.Write((ushort)message.Length);
            w.Write(U(message));
            BVarChar(server);
            BVarChar(proc);
            // Both the state written above and the line are always 1, where SQL Server reports the
            // error's own state and line.
            w.Write(1); // line
        }

        public void ReturnStatus(int value)
        {
            w.Write((byte)0x79);
            w.Write(value);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        /// <summary>A statement's result: COLMETADATA and ROWs when it has columns, then DONE (0xFD) or DONEINPROC (0xFF).</summary>
        public void Result(Result r, byte doneToken, bool more)
        {
            if (r.Columns != null)
            {
                int n = r.Columns.Length;
                var kinds = new char[n];
                for (int c = 0; c < n; c++) kinds[c] = KindOf(r, c);
                w.Write((byte)0x81);
                w.Write((ushort)n);
                for (int c = 0; c < n; c++)
                {
                    w.Write(0u);             // user type
                    w.Write((ushort)0x0001); // nullable
                    switch (kinds[c])
                    {
                        case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                        case 'l': w.Write((byte)0x26); w.Write((byte)8); break;
                        case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
                        case 's': w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                        default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break; // nvarchar(max)
                    }
                    BVarChar(r.Columns[c]);
                }
                foreach (object[] row in r.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int c = 0; c < n; c++)
                    {
                        object v = row[c] is DBNull ? null : row[c];
                        switch (kinds[c])
                        {
                            case 'i':
                                if (v == null) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); }
                                break;
                            case 'l':
                                if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                                break;
                            case 'f':
                                if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
                                break;
                            case 's':
                                if (v == null) w.Write((ushort)0xFFFF); else { byte[] s = U(Text(v)); w.Write((ushort)s.Length); w.Write(s); }
                                break;
                            default:
                                if (v == null) { w.Write(ulong.MaxValue); break; }
                                byte[] t = U(Text(v));
                                w.Write((ulong)t.Length);
                                if (t.Length > 0) { w.Write(t.Length); w.Write(t); }
                                w.Write(0); // PLP terminator
                                break;
                        }
                    }
                }
            }
            Done(doneToken, (ushort)(0x0010 | (more ? 0x0001 : 0)), r.Command, r.Count);
        }

        /// <summary>The column's TDS type from the values SQLite gave: i int, l bigint, f float, s nvarchar(4000), m nvarchar(max).</summary>
        static char KindOf(Result r, int c)
        {
            // Column types come from the values and not from the table, where SQL Server reports
            // each column's declared type; a datetime or bit column therefore arrives as text or
            // int, and a column with only nulls gets its type from the name SQLite declares.
            bool any = false, integral = true, numeric = true, fitsInt = true;
            int longest = 0;
            foreach (object[] row in r.Rows)
            {
                object v = row[c];
                if (v == null || v is DBNull) continue;
                any = true;
                if (v is long || v is int || v is short || v is byte || v is sbyte || v is bool || v is uint || v is ushort)
                {
                    long l = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    if (l < int.MinValue || l > int.MaxValue) fitsInt = false;
                }
                else if (v is double || v is float || v is decimal) integral = false;
                else { integral = numeric = false; longest = Math.Max(longest, Text(v).Length); }
            }
            if (!any)
            {
                string declared = (r.DeclaredTypes[c] ?? "").ToUpperInvariant();
                if (declared.Contains("INT")) return 'i';
                if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB")) return 'f';
                return 's';
            }
            if (integral) return fitsInt ? 'i' : 'l';
            if (numeric) return 'f';
            return longest <= 4000 ? 's' : 'm';
        }

        static string Text(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is byte[]) return "0x" + BitConverter.ToString((byte[])v).Replace("-", "");
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
