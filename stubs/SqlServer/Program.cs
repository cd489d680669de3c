// Stand-in for a SQL Server holding BulkUploader's database, which these machines lack. It keeps its
// tables in memory, runs the CREATE TABLE and INSERT batches of the database script, serves the
// script's four procedures with its own code, and speaks TDS 7.4 without TLS on 127.0.0.1 to the
// real System.Data.SqlClient: login, RPC, the staging table batch, SqlBulkCopy and "select * from [x]".
// Usage: SqlServer [port] [script]   (1433 and sql/BulkUploader.sql when left out)
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

class Table
{
    public List<string> Columns = new List<string>();
    public List<bool> DefaultsToNow = new List<bool>();
    public List<string[]> Rows = new List<string[]>();

    /// <summary>
    /// Columns that valueOf leaves null stay null unless they are declared DEFAULT GETDATE();
    /// unlike SQL Server, no other default, identity value, type or NOT NULL check is applied, and
    /// every value is kept as a string.
    /// </summary>
    public void Insert(Func<string, string> valueOf)
    {
        Rows.Add(Columns.Select((c, i) => valueOf(c) ?? (DefaultsToNow[i] ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") : null)).ToArray());
    }
}

class SqlError : Exception
{
    public readonly int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

static class Program
{
    public const string Name = @"\[((?:[^\]]|\]\])+)\]";
    static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Procedures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string script = File.ReadAllText(args.Length > 1 ? args[1] : "sql/BulkUploader.sql");
        foreach (string batch in Regex.Split(Regex.Replace(script, "--.*", ""), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            // The bodies of the script's procedures are never run; only their names are kept, and
            // Call answers them with its own code.
            Match proc = Regex.Match(batch, @"^\s*CREATE PROCEDURE (?:\[dbo\]\.)?" + Name, RegexOptions.IgnoreCase);
            if (proc.Success) Procedures.Add(Unquote(proc.Groups[1].Value));
            else if (Regex.IsMatch(batch, @"^\s*(CREATE TABLE|INSERT INTO)", RegexOptions.IgnoreCase)) Execute(batch);
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:" + port + " with tables " + string.Join(", ", Tables.Keys));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
        }
    }

    public static string Unquote(string name) => name.Replace("]]", "]");

    static Table Find(string name) =>
        Tables.TryGetValue(name ?? "", out Table table) ? table : throw new SqlError(208, "Invalid object name '" + name + "'.");

    // Runs one SQL batch; returns the result sets it selects, each as its column names and rows.
    public static List<(List<string> Columns, List<string[]> Rows)> Execute(string sql)
    {
        var results = new List<(List<string>, List<string[]>)>();
        Match match;
        lock (Tables)
        {
            // A CREATE TABLE batch that contains Drop Table anywhere replaces an existing table of
            // that name, whatever condition guards the drop, instead of failing with 2714.
            if ((match = Regex.Match(sql, @"CREATE TABLE (?:\[dbo\]\.)?" + Name + @"\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                string name = Unquote(match.Groups[1].Value);
                if (Regex.IsMatch(sql, @"Drop Table", RegexOptions.IgnoreCase)) Tables.Remove(name);
                if (Tables.ContainsKey(name)) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
                Table table = new Table();
                foreach (Match column in Regex.Matches(match.Groups[2].Value, @"(?:^|,)\s*" + Name + @"([^,\[]*)"))
                {
                    table.Columns.Add(Unquote(column.Groups[1].Value));
                    table.DefaultsToNow.Add(column.Groups[2].Value.Contains("DEFAULT GETDATE()", StringComparison.OrdinalIgnoreCase));
                }
                Tables[name] = table;
                Console.WriteLine("create table [" + name + "] (" + string.Join(", ", table.Columns) + ")");
            }
            else if ((match = Regex.Match(sql, @"^\s*INSERT INTO (?:\[dbo\]\.)?" + Name + @"\s*\(([^)]*)\)\s*VALUES(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                Table table = Find(Unquote(match.Groups[1].Value));
                List<string> columns = Regex.Matches(match.Groups[2].Value, Name).Select(m => Unquote(m.Groups[1].Value)).ToList();
                List<string> values = null;
                foreach (Match token in Regex.Matches(match.Groups[3].Value, @"\(|\)|N?'((?:[^']|'')*)'|[^\s,()]+"))
                {
                    if (token.Value == "(") values = new List<string>();
                    else if (token.Value == ")") table.Insert(c => columns.IndexOf(c) < 0 ? null : values[columns.IndexOf(c)]);
                    else values.Add(token.Groups[1].Success ? token.Groups[1].Value.Replace("''", "'") : token.Value.ToUpper() == "NULL" ? null : token.Value);
                }
                Console.WriteLine("insert into [" + match.Groups[1].Value + "], " + table.Rows.Count + " rows");
            }
            else if ((match = Regex.Match(sql, @"select @@trancount; SET FMTONLY ON select \* from " + Name, RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(Unquote(match.Groups[1].Value));
                results.Add((new List<string> { "" }, new List<string[]> { new[] { "0" } }));
                results.Add((table.Columns, new List<string[]>()));
                results.Add((new List<string> { "colid", "name", "tds_collation", "collation_name" },
                    table.Columns.Select((c, i) => new[] { (i + 1).ToString(), c, null, "SQL_Latin1_General_CP1_CI_AS" }).ToList()));
                Console.WriteLine("bulk copy metadata of [" + match.Groups[1].Value + "]");
            }
            else if ((match = Regex.Match(sql, @"^\s*insert bulk " + Name, RegexOptions.IgnoreCase)).Success)
            {
                Find(Unquote(match.Groups[1].Value));
            }
            else if ((match = Regex.Match(sql, @"^\s*select \* from (?:\[dbo\]\.)?" + Name + @"\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(Unquote(match.Groups[1].Value));
                results.Add((table.Columns, table.Rows.ToList()));
                Console.WriteLine("select * from [" + match.Groups[1].Value + "], " + table.Rows.Count + " rows");
            }
            else
            {
                // Unlike SQL Server, which runs any valid T-SQL, only the statement shapes above
                // are served; anything else, a select with a WHERE clause included, fails with
                // error 102.
                throw new SqlError(102, "The stand-in serves no such statement: " + sql);
            }
        }
        return results;
    }

    // Runs one of the script's procedures; returns the result sets it selects.
    public static List<(List<string> Columns, List<string[]> Rows)> Call(string procedure, Dictionary<string, string> parameters)
    {
        var results = new List<(List<string>, List<string[]>)>();
        lock (Tables)
        {
            string name = parameters.GetValueOrDefault("@TableName");
            switch (Procedures.Contains(procedure) ? procedure.ToUpperInvariant() : "")
            {
                case "USP_BU_CONFIGURATION_GET":
                    Table configuration = Find("BU_Configuration");
                    int key = configuration.Columns.IndexOf("ConfigurationName"), value = configuration.Columns.IndexOf("ConfigurationValue");
                    results.Add((new List<string> { "ConfigurationValue" }, configuration.Rows
                        .Where(r => string.Equals(r[key], parameters["@ConfigurationName"], StringComparison.OrdinalIgnoreCase)).Select(r => new[] { r[value] }).ToList()));
                    break;
                case "USP_BU_UPLOADER_INSERT":
                    Find("BU_Uploader").Insert(c => parameters.GetValueOrDefault("@" + c));
                    break;
                case "USP_BU_DATAMASTER_INSERT":
                    Table staged = Find(name), master = Find("BU_DataMaster");
                    foreach (string[] row in staged.Rows)
                    {
                        string json = JsonSerializer.Serialize(staged.Columns.Select((c, i) => (c, v: row[i])).Where(p => p.v != null).ToDictionary(p => p.c, p => p.v), Json);
                        master.Insert(c => c == "TableName" ? name : c == "RowData" ? json : c == "HostName" ? parameters["@HostName"] : null);
                    }
                    break;
                case "USP_BU_DROPTEMPTABLEBULKINSERT":
                    if (!Tables.Remove(name)) throw new SqlError(3701, "Cannot drop the table '" + name + "', because it does not exist or you do not have permission.");
                    break;
                default:
                    throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
            }
        }
        Console.WriteLine("exec " + procedure + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
        return results;
    }

    public static void BulkInsert(string table, List<string[]> rows)
    {
        lock (Tables)
        {
            Find(table).Rows.AddRange(rows);
        }
        Console.WriteLine("bulk insert into [" + table + "], " + rows.Count + " rows");
    }
}

// One client connection: TDS messages in, token streams out.
class Session
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly Stream stream;
    string bulkTable;
    byte[] data;
    int pos;

    public Session(Stream stream) { this.stream = stream; }

    public void Run()
    {
        try
        {
            while (true)
            {
                byte type = ReadMessage();
                MemoryStream output = new MemoryStream();
                BinaryWriter w = new BinaryWriter(output, Encoding.Unicode);
                try
                {
                    Answer(type, w);
                }
                catch (Exception e) when (e is not IOException)
                {
                    output.SetLength(0);
                    int number = e is SqlError error ? error.Number : 50000;
                    w.Write((byte)0xAA);
                    w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                    // Every error goes out with state 1 and severity 16, and an exception that is
                    // not a SqlError carries number 50000.
                    w.Write(number); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)e.Message.Length); w.Write(Encoding.Unicode.GetBytes(e.Message));
                    w.Write((byte)0); w.Write((byte)0); w.Write(1);
                    Done(w, type == 3 ? 0xFE : 0xFD, 0x02, 0);
                    Console.WriteLine("error " + number + ": " + e.Message);
                }
                Send(output.ToArray());
            }
        }
        catch (IOException) { }
    }

    void Answer(byte type, BinaryWriter w)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: version, encryption NOT_SUP, instance OK, MARS off
                w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                break;
            case 0x10: // LOGIN7: any login
                // The current database is always reported as BulkUploader, whatever Initial
                // Catalog the login names.
                EnvChange(w, 1, "BulkUploader", "master");
                w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                // The packet size stays at 4096 whatever the login asks for, where SQL Server
                // takes the size the client requests.
                EnvChange(w, 4, PacketSize.ToString(), "4096");
                string program = "SqlServer stand-in";
                w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
                w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(w, program); w.Write(new byte[] { 16, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
                break;
            case 0x01: // SQL batch
                SkipHeaders();
                string sql = Encoding.Unicode.GetString(data, pos, data.Length - pos);
                Match bulk = Regex.Match(sql, @"^\s*insert bulk " + Program.Name, RegexOptions.IgnoreCase);
                var results = Program.Execute(sql);
                if (bulk.Success) bulkTable = Program.Unquote(bulk.Groups[1].Value);
                Results(w, results, 0xFD);
                Done(w, 0xFD, 0, 0);
                break;
            case 0x03: // RPC
                SkipHeaders();
                int length = U16();
                string procedure = length == 0xFFFF ? "#" + U16() : Text(length);
                pos += 2;
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (pos < data.Length)
                {
                    string name = Text(data[pos++]);
                    pos++;
                    parameters[name] = Value(TypeInfo());
                }
                Results(w, Program.Call(procedure, parameters), 0xFF);
                w.Write((byte)0x79); w.Write(0);
                Done(w, 0xFE, 0, 0);
                break;
            case 0x07: // bulk load: COLMETADATA, ROW tokens, DONE
                var types = new List<(byte, int)>();
                var rows = new List<string[]>();
                pos++;
                for (int n = U16(), i = 0; i < n; i++)
                {
                    pos += 6;
                    types.Add(TypeInfo());
                    Text(data[pos++]);
                }
                while (data[pos] == 0xD1)
                {
                    pos++;
                    rows.Add(types.Select(Value).ToArray());
                }
                Program.BulkInsert(bulkTable, rows);
                Done(w, 0xFD, 0x10, rows.Count);
                break;
            case 0x06: // attention
                // Attention is acknowledged at once and nothing is cancelled, since each message
                // has already been answered in full before the next one is read.
                Done(w, 0xFD, 0x20, 0);
                break;
            default:
                throw new SqlError(0, "Unsupported TDS message type " + type);
        }
    }

    // Each result set: COLMETADATA, ROW tokens, DONE(IN PROC) with its row count. A column named ""
    // is an INT (the bulk copy's @@trancount); every other one is NVARCHAR(MAX).
    void Results(BinaryWriter w, List<(List<string> Columns, List<string[]> Rows)> results, int doneToken)
    {
        foreach (var (columns, rows) in results)
        {
            w.Write((byte)0x81); w.Write((ushort)columns.Count);
            foreach (string column in columns)
            {
                w.Write(0); w.Write((ushort)0x0009);
                if (column == "") { w.Write((byte)0x26); w.Write((byte)4); }
                else { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); }
                BVarChar(w, column);
            }
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i] == "") { w.Write((byte)4); w.Write(int.Parse(row[i])); }
                    else if (row[i] == null) w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] bytes = Encoding.Unicode.GetBytes(row[i]);
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                    }
                }
            }
            Done(w, doneToken, 0x11, rows.Count);
        }
    }

    static void Done(BinaryWriter w, int token, int status, long count)
    {
        w.Write((byte)token); w.Write((ushort)status); w.Write((ushort)0); w.Write(count);
    }

    static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
        w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
    }

    // TYPE_INFO of the types this program sends: INTN, and NVARCHAR with its collation.
    (byte Type, int MaxLength) TypeInfo()
    {
        byte type = data[pos++];
        if (type == 0x26) return (type, data[pos++]);
        if (type != 0xE7) throw new SqlError(0, "Unsupported TDS type " + type);
        int maxLength = U16();
        pos += 5;
        return (type, maxLength);
    }

    string Value((byte Type, int MaxLength) info)
    {
        if (info.Type == 0x26)
        {
            int length = data[pos++];
            long value = length == 8 ? BitConverter.ToInt64(data, pos) : length == 4 ? BitConverter.ToInt32(data, pos) : length == 2 ? BitConverter.ToInt16(data, pos) : data[pos];
            pos += length;
            return length == 0 ? null : value.ToString();
        }
        if (info.MaxLength != 0xFFFF)
        {
            int length = U16();
            return length == 0xFFFF ? null : Text(length / 2);
        }
        ulong total = BitConverter.ToUInt64(data, pos);
        pos += 8;
        if (total == ulong.MaxValue) return null;
        StringBuilder text = new StringBuilder();
        for (int chunk = BitConverter.ToInt32(data, (pos += 4) - 4); chunk > 0; chunk = BitConverter.ToInt32(data, (pos += 4) - 4))
        {
            text.Append(Encoding.Unicode.GetString(data, pos, chunk));
            pos += chunk;
        }
        return text.ToString();
    }

    int U16() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }

    string Text(int chars) { pos += chars * 2; return Encoding.Unicode.GetString(data, pos - chars * 2, chars * 2); }

    void SkipHeaders() { pos = BitConverter.ToInt32(data, 0); }

    // Reads packets until the one marked end of message; returns the message type.
    byte ReadMessage()
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            message.Write(payload);
            if ((header[1] & 1) == 1) break;
        }
        data = message.ToArray();
        pos = 0;
        return header[0];
    }

    void Send(byte[] payload)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            stream.Write(payload, offset, length);
            offset += length;
        } while (offset < payload.Length);
    }
}
