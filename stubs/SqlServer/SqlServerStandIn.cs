// Stand-in for SQL Server: a TDS server on 127.0.0.1 that runs what System.Data.SqlClient sends on
// SQLite and keeps the data in a SQLite file. It speaks as much TDS as this module's jobs need:
// pre-login (no encryption), login, SQL batches (`exec sp_help` answered from SQLite's own table
// list, every other statement run as written), transactions (begin, commit, rollback) and
// SqlBulkCopy's exchange (its first batch, then `insert bulk`, then the bulk-load message whose rows
// go into the table). Column types: int and nvarchar. Start: SqlServer PORT FILE (port 0: a free one).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public sealed class SqlServerStandIn : IDisposable
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    private readonly TcpListener listener;
    private readonly string connectionString;

    public SqlServerStandIn(int port, string file)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        using (var server = new SqlServerStandIn(int.Parse(args[0]), args[1]))
        {
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        listener.Stop();
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // stopped
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var db = new SqliteConnection(connectionString))
        {
            db.Open();
            NetworkStream stream = client.GetStream();
            string bulkTable = null;
            try
            {
                while (Read(stream, out byte type, out byte[] message))
                {
                    var answer = new Tds();
                    if (type == 0x12)
                    {
                        answer.PreLogin();
                    }
                    else if (type == 0x10)
                    {
                        // Every login is acknowledged without checking user, password or database,
                        // whereas SQL Server authenticates a login and can refuse it.
                        answer.LoginAck();
                    }
                    else if (type == 0x01)
                    {
                        Batch(db, message, answer, ref bulkTable);
                    }
                    else if (type == 0x07)
                    {
                        BulkLoad(db, message, bulkTable, answer);
                    }
                    else if (type == 0x0E)
                    {
                        Transaction(db, message, answer);
                    }
                    Send(stream, answer.ToArray());
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }
    }

    // one message: its packets up to the one marked last
    private static bool Read(Stream stream, out byte type, out byte[] message)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
            {
                type = 0;
                message = null;
                return false;
            }
            var packet = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(packet);
            body.Write(packet);
        }
        while ((header[1] & 1) == 0);
        type = header[0];
        message = body.ToArray();
        return true;
    }

    // a tabular result, in packets of 4096 bytes at most
    private static void Send(Stream stream, byte[] data)
    {
        byte id = 1;
        for (int offset = 0; offset < data.Length; offset += 4088)
        {
            int length = Math.Min(4088, data.Length - offset) + 8;
            bool last = offset + 4088 >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, id++, 0 });
            stream.Write(data, offset, length - 8);
        }
    }

    private static void Batch(SqliteConnection db, byte[] message, Tds answer, ref string bulkTable)
    {
        // the SQL text follows the ALL_HEADERS block, whose first four bytes give its length
        int headers = BitConverter.ToInt32(message, 0);
        string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim();
        Match m = Regex.Match(sql, @"^insert bulk (\[(?:[^\]]|\]\])*\]|\S+)", Options);
        if (m.Success)
        {
            bulkTable = m.Groups[1].Value;
            answer.Done(0, 0);
            return;
        }
        m = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.*) SET FMTONLY OFF", Options);
        if (m.Success)
        {
            // SqlBulkCopy's first batch: whether a transaction is open, the table's columns, and their collations (none)
            string table = m.Groups[1].Value;
            string name = table.StartsWith("[") ? table.Substring(1, table.Length - 2).Replace("]]", "]") : table;
            // @@trancount is answered as 1 or 0 from SQLite's autocommit flag, and every collation
            // as null. SQL Server gives the real nesting count and each column's collation.
            sql = "select " + (SQLitePCL.raw.sqlite3_get_autocommit(db.Handle) == 0 ? 1 : 0) + "; select * from " + table + " where 0; select cid + 1 as colid, name, null as tds_collation_100, null as collation_name from pragma_table_info('" + name.Replace("'", "''") + "')";
        }
        else if (Regex.IsMatch(sql, @"^exec\s+sp_help$", Options))
        {
            // Lists SQLite's tables and views with dbo as every owner, whereas SQL Server's
            // sp_help gives each object's own schema.
            sql = "select name as Name, 'dbo' as Owner, case type when 'table' then 'user table' else 'view' end as Object_type from sqlite_master where type in ('table', 'view') and name not like 'sqlite\\_%' escape '\\' order by name";
        }
        // Any other text runs as SQLite SQL, not T-SQL, so syntax that only T-SQL has fails here
        // where SQL Server would accept it.
        Run(db, sql, answer);
    }

    // runs the SQL on SQLite: each result as COLMETADATA, ROW and DONE tokens, then the rows it changed
    private static void Run(SqliteConnection db, string sql, Tds answer)
    {
        try
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        var ints = new bool[reader.FieldCount];
                        answer.Write((byte)0x81);
                        answer.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            ints[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
                            answer.Write(0);
                            answer.Write((ushort)0x0005);
                            // Columns whose SQLite type contains INT go out as a nullable 4-byte
                            // int, and all others as nvarchar. SQL Server sends each column's
                            // declared type.
                            answer.Write(ints[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                            answer.Text8(reader.GetName(i));
                        }
                        long rows = 0;
                        while (reader.Read())
                        {
                            answer.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                answer.Value(reader.IsDBNull(i) ? null : reader.GetValue(i), ints[i]);
                            }
                            rows++;
                        }
                        answer.Done(0x11, rows);
                    }
                    while (reader.NextResult());
                    answer.Done((ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), Math.Max(reader.RecordsAffected, 0));
                }
            }
        }
        catch (SqliteException e)
        {
            answer.Error(e.Message);
            answer.Done(0x02, 0);
        }
    }

    // a transaction manager request (begin 5, commit 7, rollback 8, after ALL_HEADERS), run on SQLite
    private static void Transaction(SqliteConnection db, byte[] message, Tds answer)
    {
        int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
        using (SqliteCommand command = db.CreateCommand())
        {
            command.CommandText = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
            command.ExecuteNonQuery();
        }
        answer.TransactionChange(request == 5 ? (byte)8 : (byte)(request + 2));
        answer.Done(0, 0);
    }

    // the bulk-load message: COLMETADATA, then a ROW token a row, into the table of `insert bulk`
    private static void BulkLoad(SqliteConnection db, byte[] message, string table, Tds answer)
    {
        var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        reader.ReadByte();
        var types = new byte[reader.ReadUInt16()];
        var names = new string[types.Length];
        for (int i = 0; i < types.Length; i++)
        {
            reader.ReadBytes(6);
            types[i] = reader.ReadByte();
            reader.ReadBytes(types[i] == 0x26 ? 1 : 7);
            names[i] = "[" + Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)).Replace("]", "]]") + "]";
        }
        using (SqliteCommand command = db.CreateCommand())
        {
            command.CommandText = "SAVEPOINT bulk";
            command.ExecuteNonQuery();
            command.CommandText = "insert into " + table + " (" + string.Join(", ", names) + ") values (" + string.Join(", ", names.Select((n, i) => "$p" + i)) + ")";
            long rows = 0;
            while (reader.ReadByte() == 0xD1)
            {
                command.Parameters.Clear();
                for (int i = 0; i < types.Length; i++)
                {
                    command.Parameters.AddWithValue("$p" + i, ReadValue(reader, types[i]));
                }
                command.ExecuteNonQuery();
                rows++;
            }
            command.Parameters.Clear();
            command.CommandText = "RELEASE bulk";
            command.ExecuteNonQuery();
            answer.Done(0x10, rows);
        }
    }

    private static object ReadValue(BinaryReader reader, byte type)
    {
        if (type == 0x26)
        {
            int length = reader.ReadByte();
            return length == 0 ? DBNull.Value : length == 8 ? reader.ReadInt64() : reader.ReadInt32();
        }
        int bytes = reader.ReadUInt16();
        return bytes == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(bytes));
    }

    // the tokens of a server's answer
    private sealed class Tds : BinaryWriter
    {
        public Tds() : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

        // B_VARCHAR: a length in characters of one byte, then UTF-16
        public void Text8(string s)
        {
            Write((byte)s.Length);
            Write(Encoding.Unicode.GetBytes(s));
        }

        public void Value(object value, bool isInt)
        {
            if (isInt)
            {
                Write((byte)(value == null ? 0 : 4));
                if (value != null)
                {
                    Write(Convert.ToInt32(value));
                }
                return;
            }
            string text = value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            Write((ushort)(text == null ? 0xFFFF : text.Length * 2));
            Write(Encoding.Unicode.GetBytes(text ?? ""));
        }

        public void Done(ushort status, long rows)
        {
            Write((byte)0xFD);
            Write(status);
            Write((ushort)0);
            Write(rows);
        }

        // options VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS, then their data
        public void PreLogin()
        {
            // Encryption is refused here, whereas SQL Server can negotiate encryption at this
            // step.
            Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
            Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        // LOGINACK for TDS 7.4 (big-endian), then DONE
        public void LoginAck()
        {
            var body = new Tds();
            body.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            body.Text8("SQL Server stand-in");
            body.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Token(0xAD, body);
            Done(0, 0);
        }

        // ENVCHANGE of a transaction begun (8: its descriptor as the new value), committed (9) or rolled back (10: as the old)
        public void TransactionChange(byte type)
        {
            var body = new Tds();
            // Every transaction gets this same descriptor, whereas SQL Server issues a distinct
            // descriptor for each transaction.
            byte[] descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            body.Write(type);
            body.Write(type == 8 ? descriptor : new byte[] { 0 });
            body.Write(type == 8 ? new byte[] { 0 } : descriptor);
            Token(0xE3, body);
        }

        public void Error(string message)
        {
            var body = new Tds();
            body.Write(50000);
            body.Write(new byte[] { 1, 16 });
            body.Write((ushort)message.Length);
            body.Write(Encoding.Unicode.GetBytes(message));
            body.Text8("SqlServerStandIn");
            body.Text8("");
            body.Write(1);
            Token(0xAA, body);
        }

        private void Token(byte token, Tds body)
        {
            byte[] bytes = body.ToArray();
            Write(token);
            Write((ushort)bytes.Length);
            Write(bytes);
        }
    }
}
