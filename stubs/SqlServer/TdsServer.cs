// Stand-in for SQL Server, used by the tests and the example program: not part of the product.
// This file is the server: it speaks TDS 7.4 (as much as System.Data.SqlClient uses, without
// TLS) on 127.0.0.1 and hands every statement on to SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A TDS server on 127.0.0.1 that keeps each database as a SQLite file &lt;name&gt;.db in the data
    /// folder and creates a missing one from &lt;name&gt;.sql in the schema folder.
    /// </summary>
    public sealed class TdsServer
    {
        private readonly string l_DataFolder;
        private readonly string l_SchemaFolder;
        private readonly object l_DatabaseLock = new object();
        private readonly List<TcpClient> l_Clients = new List<TcpClient>();
        private TcpListener l_Listener;
        private long l_LastTransaction;

        public TdsServer(string dataFolder, string schemaFolder)
        {
            l_DataFolder = Path.GetFullPath(dataFolder);
            l_SchemaFolder = schemaFolder;
            Directory.CreateDirectory(l_DataFolder);
        }

        /// <summary>The port listened on.</summary>
        public int Port { get; private set; }

        /// <summary>Creates master and the schema folder's missing databases and starts listening.</summary>
        /// <param name="port">the port, or 0 for a free one</param>
        /// <returns>the port listened on</returns>
        public int Start(int port)
        {
            EnsureDatabase("master", true);
            if (l_SchemaFolder != null && Directory.Exists(l_SchemaFolder))
            {
                foreach (string schema in Directory.GetFiles(l_SchemaFolder, "*.sql"))
                {
                    EnsureDatabase(Path.GetFileNameWithoutExtension(schema), false);
                }
            }
            // Listens on the loopback address only, so only clients on the same machine can
            // connect; SQL Server can also listen on the machine's other addresses.
            l_Listener = new TcpListener(IPAddress.Loopback, port);
            l_Listener.Start();
            Port = ((IPEndPoint)l_Listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "TDS listener" }.Start();
            return Port;
        }

        /// <summary>Stops listening and closes the open connections.</summary>
        public void Stop()
        {
            if (l_Listener != null)
            {
                l_Listener.Stop();
            }
            lock (l_Clients)
            {
                foreach (TcpClient client in l_Clients)
                {
                    client.Close();
                }
                l_Clients.Clear();
            }
        }

        /// <summary>
        /// The name of the database (names are case-insensitive). A missing one is made from its
        /// schema, or empty when create is set (CREATE DATABASE); else it does not exist.
        /// </summary>
        internal string EnsureDatabase(string name, bool create)
        {
            lock (l_DatabaseLock)
            {
                string existing = DatabaseFiles().Keys.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return existing;
                }
                string schema = l_SchemaFolder != null && Directory.Exists(l_SchemaFolder)
                    ? Directory.GetFiles(l_SchemaFolder, "*.sql").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (schema != null)
                {
                    name = Path.GetFileNameWithoutExtension(schema);
                }
                else if (!create)
                {
                    throw new ArgumentException("Database '" + name + "' does not exist.");
                }
                // Built under another name, so that no connection attaches it half made.
                string path = Path.Combine(l_DataFolder, name + ".db");
                File.Delete(path + ".new");
                using (var session = new SqliteSession(this))
                {
                    session.Open(name, path + ".new", new KeyValuePair<string, string>[0]);
                    session.Run("PRAGMA journal_mode=WAL");
                    if (schema != null)
                    {
                        foreach (string statement in SqlTranslator.Split(File.ReadAllText(schema)))
                        {
                            if (!Regex.IsMatch(statement, @"^\s*(SET|USE)\b", RegexOptions.IgnoreCase))
                            {
                                session.Execute(statement, new KeyValuePair<string, object>[0], false);
                            }
                        }
                    }
                }
                File.Move(path + ".new", path);
                return name;
            }
        }

        /// <summary>The databases of the data folder: name and file, by name.</summary>
        internal Dictionary<string, string> DatabaseFiles()
        {
            return Directory.GetFiles(l_DataFolder, "*.db").Where(f => f.EndsWith(".db")).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => f);
        }

        /// <summary>A new transaction descriptor.</summary>
        internal long NextTransaction()
        {
            return Interlocked.Increment(ref l_LastTransaction);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = l_Listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                lock (l_Clients)
                {
                    l_Clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "TDS connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                using (var connection = new TdsConnection(this, client.GetStream()))
                {
                    connection.Run();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // The client went away.
            }
            finally
            {
                client.Close();
                lock (l_Clients)
                {
                    l_Clients.Remove(client);
                }
            }
        }
    }

    /// <summary>One client connection: reads its requests and writes the answers in TDS.</summary>
    internal sealed class TdsConnection : IDisposable
    {
        // Packet types and tokens of MS-TDS.
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
        private const byte ColMetadata = 0x81, TabName = 0xA4, ColInfo = 0xA5, Error = 0xAA, LoginAck = 0xAD, Row = 0xD1,
            ReturnStatus = 0x79, EnvChange = 0xE3, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        // Chinese_PRC_CI_AS, the collation of the library's databases.
        private static readonly byte[] l_Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        // By WireType: the nullable and the fixed-length TDS type, and the size.
        private static readonly int[] l_NullableTypes = { 0x26, 0x26, 0x26, 0x26, 0x68, 0x6D, 0x6F };
        private static readonly byte[] l_FixedTypes = { 0x30, 0x34, 0x38, 0x7F, 0x32, 0x3E, 0x3D };
        private static readonly int[] l_Sizes = { 1, 2, 4, 8, 1, 8, 8 };
        private static readonly KeyValuePair<string, object>[] l_NoParameters = new KeyValuePair<string, object>[0];

        private readonly TdsServer l_Server;
        private readonly Stream l_Stream;
        private readonly MemoryStream l_Out = new MemoryStream();
        private readonly SqliteSession l_Sqlite;
        private int l_PacketSize = 4096;
        private string l_LoginDatabase;
        private bool l_Browse;
        private bool l_FormatOnly;
        private long l_Transaction;
        private long l_LastDone = -1;

        public TdsConnection(TdsServer server, Stream stream)
        {
            l_Server = server;
            l_Stream = stream;
            l_Sqlite = new SqliteSession(server);
        }

        /// <summary>Answers requests until the client closes the connection.</summary>
        public void Run()
        {
            byte type, status;
            byte[] message;
            while ((message = ReadMessage(out type, out status)) != null)
            {
                l_LastDone = -1;
                try
                {
                    if ((status & 0x08) != 0 && l_LoginDatabase != null)
                    {
                        // A pooled connection is used again: as new, in its login database.
                        if (l_Sqlite.InTransaction)
                        {
                            l_Sqlite.Rollback();
                        }
                        l_Browse = l_FormatOnly = false;
                        l_Sqlite.Open(l_LoginDatabase);
                    }
                    switch (type)
                    {
                        case PreLogin: AnswerPreLogin(); break;
                        case Login7: AnswerLogin(message); break;
                        case SqlBatch: AnswerBatch(message); break;
                        case Rpc: AnswerRpc(message); break;
                        case TransactionManager: AnswerTransaction(message); break;
                        // Any other packet type ends the connection here without an answer, such
                        // as the attention packet a client sends to cancel a running request. SQL
                        // Server answers an attention by cancelling the request and keeps the
                        // connection open.
                        default: return;
                    }
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    l_Out.SetLength(0);
                    WriteError(50000, ErrorMessage(ex));
                    WriteDone(type == Rpc ? DoneProc : Done, DoneError, 0, 0);
                }
                Send();
            }
        }

        public void Dispose()
        {
            l_Sqlite.Dispose();
        }

        // Reads the packets of one request; null when the connection is closed.
        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int received = l_Stream.Read(buffer, read, count - read);
                if (received == 0)
                {
                    return null;
                }
                read += received;
            }
            return buffer;
        }

        // Sends what was written as reply packets of the agreed size.
        private void Send()
        {
            byte[] data = l_Out.ToArray();
            l_Out.SetLength(0);
            int chunk = l_PacketSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                // The SPID field of every reply header is 0. SQL Server puts the session's SPID
                // there.
                var header = new byte[] { Reply, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                l_Stream.Write(header, 0, 8);
                l_Stream.Write(data, offset, length);
                if (last)
                {
                    break;
                }
            }
            l_Stream.Flush();
        }

        private void AnswerPreLogin()
        {
            // Options (token, offset, length) then their data: version 10.0.1600, encryption not
            // supported (the client then goes on without TLS), instance OK, thread id, MARS off.
            WriteBytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF,
                10, 0, 0x06, 0x40, 0, 0, 2, 0, 0, 0, 0, 0, 0);
        }

        private void AnswerLogin(byte[] login)
        {
            // Only the packet size and the database are read from the login. The user name and
            // password are never looked at, so every login is accepted, where SQL Server checks
            // them and refuses a wrong one.
            l_PacketSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(login, 8)));
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            try
            {
                l_Sqlite.Open(database.Length == 0 ? "master" : database);
            }
            catch (Exception ex)
            {
                WriteError(4060, "Cannot open database \"" + database + "\" requested by the login. " + ex.Message);
                WriteDone(Done, DoneError, 0, 0);
                return;
            }
            l_LoginDatabase = l_Sqlite.Database;
            WriteEnvChange(1, l_LoginDatabase, "master");
            WriteEnvChange(7, l_Collation, new byte[0]);
            l_Out.WriteByte(LoginAck);
            long start = BeginLength();
            WriteBytes(1, 0x74, 0x00, 0x00, 0x04);
            WriteBVarChar("Microsoft SQL Server");
            WriteBytes(10, 0, 1600 >> 8, 1600 & 0xFF);
            EndLength(start);
            WriteEnvChange(4, l_PacketSize.ToString(), "4096");
            WriteDone(Done, 0, 0, 0);
        }

        private void AnswerBatch(byte[] message)
        {
            int position = BitConverter.ToInt32(message, 0);
            RunStatements(Encoding.Unicode.GetString(message, position, message.Length - position), l_NoParameters, Done);
            if (l_LastDone < 0)
            {
                WriteDone(Done, 0, 0, 0);
            }
            else
            {
                // The batch's last DONE says that nothing more follows.
                l_Out.GetBuffer()[l_LastDone] &= unchecked((byte)~DoneMore);
            }
        }

        // An RPC, which SqlClient sends for a command with parameters: sp_executesql with the
        // statement, the parameter declarations and the values.
        private void AnswerRpc(byte[] message)
        {
            // The procedure's name (or 0xFFFF and its number), then 2 bytes of options.
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            // The procedure's name or number is skipped unread, so every RPC runs as
            // sp_executesql. Its first parameter is taken as the statement, and its second, the
            // declarations, is dropped. SQL Server runs the procedure that the RPC names.
            position += (nameLength == 0xFFFF ? 4 : 2 + 2 * nameLength) + 2;
            var parameters = new List<KeyValuePair<string, object>>();
            while (position < message.Length && message[position] != 0xFF && message[position] != 0xFE)
            {
                parameters.Add(ReadParameter(message, ref position));
            }
            // SET options given inside sp_executesql last until it ends.
            bool browse = l_Browse, formatOnly = l_FormatOnly;
            bool succeeded = RunStatements((string)parameters[0].Value, parameters.Skip(2).ToList(), DoneInProc);
            l_Browse = browse;
            l_FormatOnly = formatOnly;
            l_Out.WriteByte(ReturnStatus);
            WriteInt(0);
            WriteDone(DoneProc, succeeded ? 0 : DoneError, 0, 0);
        }

        // Transaction manager requests: begin (5), commit (7), rollback (8), with optional names.
        private void AnswerTransaction(byte[] message)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            byte[] descriptor = BitConverter.GetBytes(l_Transaction);
            try
            {
                switch (request)
                {
                    case 5:
                        l_Sqlite.Begin();
                        l_Transaction = l_Server.NextTransaction();
                        WriteEnvChange(8, BitConverter.GetBytes(l_Transaction), new byte[0]);
                        break;
                    case 7:
                        l_Sqlite.Commit();
                        WriteEnvChange(9, new byte[0], descriptor);
                        break;
                    case 8:
                        l_Sqlite.Rollback();
                        WriteEnvChange(10, new byte[0], descriptor);
                        break;
                    default:
                        // Only begin, commit and rollback are handled. Other transaction manager
                        // requests, such as saving a transaction or the distributed ones, give an
                        // error here, while SQL Server carries them out.
                        throw new NotSupportedException("Transaction manager request " + request + " is not supported.");
                }
                WriteDone(Done, 0, 0, 0);
            }
            catch (Exception ex)
            {
                WriteError(ErrorNumber(ex), ErrorMessage(ex));
                WriteDone(Done, DoneError, 0, 0);
            }
        }

        // Runs the statements of a batch, each answered by its result and a DONE (MORE set). After an
        // error only the SET statements still run (so that the SET FMTONLY OFF and SET
        // NO_BROWSETABLE OFF closing a KeyInfo batch apply). Returns whether all succeeded.
        private bool RunStatements(string batch, IList<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            bool succeeded = true;
            foreach (string statement in SqlTranslator.Split(batch))
            {
                Match set = Regex.Match(statement, @"^\s*SET\s+(\w+)\s*(\w*)", RegexOptions.IgnoreCase);
                Match use = Regex.Match(statement, @"^\s*USE\s+\[?([^\]\s;]+)\]?\s*$", RegexOptions.IgnoreCase);
                Match create = Regex.Match(statement, @"^\s*CREATE\s+DATABASE\s+\[?([^\]\s;]+)\]?\s*$", RegexOptions.IgnoreCase);
                if (set.Success)
                {
                    // Browse mode (CommandBehavior.KeyInfo) and FMTONLY (SchemaOnly); other SET options change nothing here.
                    bool on = set.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                    l_Browse = set.Groups[1].Value.Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase) ? on : l_Browse;
                    l_FormatOnly = set.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase) ? on : l_FormatOnly;
                    continue;
                }
                try
                {
                    // Once a statement has failed, every later statement of the batch except SET
                    // is skipped. SQL Server goes on with the next statement after many
                    // statement-level errors, such as a constraint violation, when XACT_ABORT is
                    // off.
                    if (!succeeded)
                    {
                        continue;
                    }
                    if (use.Success)
                    {
                        string old = l_Sqlite.Database;
                        l_Sqlite.Open(use.Groups[1].Value);
                        WriteEnvChange(1, l_Sqlite.Database, old);
                        WriteDone(doneToken, DoneMore, 0, 0);
                    }
                    else if (create.Success)
                    {
                        l_Server.EnsureDatabase(create.Groups[1].Value, true);
                        WriteDone(doneToken, DoneMore, 0, 0);
                    }
                    else if (!l_FormatOnly || Regex.IsMatch(statement, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
                    {
                        WriteResult(l_Sqlite.Execute(statement, parameters, l_Browse), doneToken);
                    }
                }
                catch (Exception ex)
                {
                    WriteError(ErrorNumber(ex), ErrorMessage(ex));
                    WriteDone(doneToken, DoneMore | DoneError, 0, 0);
                    succeeded = false;
                }
            }
            return succeeded;
        }

        private void WriteResult(StatementResult result, byte doneToken)
        {
            if (result.Columns == null)
            {
                int command = Array.IndexOf(new[] { "INSERT", "DELETE", "UPDATE" }, result.Verb);
                WriteDone(doneToken, DoneMore | (command < 0 ? 0 : DoneCount), command < 0 ? 0 : 0xC3 + command, result.RecordsAffected);
                return;
            }
            List<ResultColumn> columns = result.Columns;
            l_Out.WriteByte(ColMetadata);
            WriteShort(columns.Count);
            foreach (ResultColumn column in columns)
            {
                WriteInt(0);
                // Nullable; identity columns read-only, the others updatable.
                WriteShort((column.Nullable ? 0x01 : 0) | (column.Identity ? 0x10 : 0x08));
                WriteTypeInfo(column.Type, column.Nullable);
                WriteBVarChar(column.Name);
            }
            if (l_Browse)
            {
                WriteBrowseInfo(columns);
            }
            if (!l_FormatOnly)
            {
                foreach (object[] row in result.Rows)
                {
                    l_Out.WriteByte(Row);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        WriteValue(columns[i].Type, columns[i].Nullable, row[i]);
                    }
                }
            }
            WriteDone(doneToken, DoneMore | (l_FormatOnly ? 0 : DoneCount), 0xC1, l_FormatOnly ? 0 : result.Rows.Count);
        }

        // TABNAME (each base table as database, dbo, table) and COLINFO (each column's number,
        // table, and status: 0x04 expression, 0x08 key, 0x20 named otherwise than in its table).
        private void WriteBrowseInfo(List<ResultColumn> columns)
        {
            List<string> tables = columns.Where(c => c.BaseTable != null).Select(c => c.BaseDatabase + "\0" + c.BaseTable).Distinct().ToList();
            l_Out.WriteByte(TabName);
            long start = BeginLength();
            foreach (string table in tables)
            {
                string[] parts = table.Split('\0');
                l_Out.WriteByte(3);
                WriteUsVarChar(parts[0]);
                // Every table is given the schema dbo, whatever schema SQL Server would report for
                // it.
                WriteUsVarChar("dbo");
                WriteUsVarChar(parts[1]);
            }
            EndLength(start);
            l_Out.WriteByte(ColInfo);
            start = BeginLength();
            for (int i = 0; i < columns.Count; i++)
            {
                ResultColumn column = columns[i];
                bool renamed = column.BaseColumn != null && column.BaseColumn != column.Name;
                l_Out.WriteByte((byte)(i + 1));
                l_Out.WriteByte((byte)(tables.IndexOf(column.BaseDatabase + "\0" + column.BaseTable) + 1));
                l_Out.WriteByte((byte)((column.BaseTable == null ? 0x04 : 0) | (column.Key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                if (renamed)
                {
                    WriteBVarChar(column.BaseColumn);
                }
            }
            EndLength(start);
        }

        // TYPE_INFO: a fixed-length type (INT4, BIT, FLT8, DATETIME...) for a column without NULLs,
        // else its nullable form (INTN, BITN, FLTN, DATETIMN); NVARCHAR(max), VARBINARY(max).
        private void WriteTypeInfo(WireType type, bool nullable)
        {
            // Text and binary columns are always described as NVARCHAR(max) and VARBINARY(max) and
            // sent in PLP form, whatever length the column declares. SQL Server gives a declared
            // length such as nvarchar(50) and sends those values with a 2-byte length instead.
            if (type == WireType.NVarChar)
            {
                WriteBytes(0xE7, 0xFF, 0xFF);
                l_Out.Write(l_Collation, 0, 5);
            }
            else if (type == WireType.VarBinary)
            {
                WriteBytes(0xA5, 0xFF, 0xFF);
            }
            else if (nullable)
            {
                WriteBytes(l_NullableTypes[(int)type], l_Sizes[(int)type]);
            }
            else
            {
                l_Out.WriteByte(l_FixedTypes[(int)type]);
            }
        }

        private void WriteValue(WireType type, bool nullable, object value)
        {
            if (type == WireType.NVarChar || type == WireType.VarBinary)
            {
                // PLP: total length, one chunk, the terminator; NULL is length -1 alone.
                byte[] data = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                WriteLong(data == null ? -1 : data.Length);
                if (data != null && data.Length > 0)
                {
                    WriteInt(data.Length);
                    l_Out.Write(data, 0, data.Length);
                }
                if (data != null)
                {
                    WriteInt(0);
                }
                return;
            }
            if (value == null)
            {
                l_Out.WriteByte(0);
                return;
            }
            byte[] bytes;
            switch (type)
            {
                case WireType.TinyInt: bytes = new[] { (byte)(long)value }; break;
                case WireType.SmallInt: bytes = BitConverter.GetBytes((short)(long)value); break;
                case WireType.Int: bytes = BitConverter.GetBytes((int)(long)value); break;
                case WireType.BigInt: bytes = BitConverter.GetBytes((long)value); break;
                case WireType.Bit: bytes = new[] { (byte)((bool)value ? 1 : 0) }; break;
                case WireType.Float: bytes = BitConverter.GetBytes((double)value); break;
                default:
                    int days, ticks;
                    SqlDates.Split((DateTime)value, out days, out ticks);
                    bytes = BitConverter.GetBytes(((long)ticks << 32) | (uint)days);
                    break;
            }
            if (nullable)
            {
                l_Out.WriteByte((byte)bytes.Length);
            }
            l_Out.Write(bytes, 0, bytes.Length);
        }

        // An RPC parameter: name, status, TYPE_INFO and value, read as a .NET value (DBNull for NULL).
        // SqlClient sends this library's values as INTN, BITN, FLTN, DATETIMN, NVARCHAR or VARBINARY.
        private static KeyValuePair<string, object> ReadParameter(byte[] message, ref int position)
        {
            string name = Encoding.Unicode.GetString(message, position + 1, 2 * message[position]);
            position += 1 + 2 * message[position] + 1;
            byte type = message[position++];
            object value = DBNull.Value;
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN BITN FLTN DATETIMN: size; length
                    int length = message[position + 1];
                    position += 2;
                    if (length > 0)
                    {
                        value = FixedValue(type, message, position, length);
                    }
                    position += length;
                    break;
                case 0xE7: case 0xA5: // NVARCHAR (max length, collation), VARBINARY (max length)
                    bool plp = BitConverter.ToUInt16(message, position) == 0xFFFF;
                    position += type == 0xA5 ? 2 : 7;
                    byte[] data = plp ? ReadPlp(message, ref position) : ReadBytes(message, ref position);
                    value = data == null ? DBNull.Value : type == 0xE7 ? Encoding.Unicode.GetString(data) : (object)data;
                    break;
                default:
                    throw new NotSupportedException("Parameter " + name + " has the type 0x" + type.ToString("X2") + ", which the stand-in does not read.");
            }
            return new KeyValuePair<string, object>(name, value);
        }

        private static object FixedValue(byte type, byte[] message, int position, int length)
        {
            switch (type)
            {
                case 0x26:
                    return length == 1 ? message[position] : length == 2 ? BitConverter.ToInt16(message, position) : length == 4 ? BitConverter.ToInt32(message, position) : BitConverter.ToInt64(message, position);
                case 0x68:
                    return message[position] != 0;
                case 0x6D:
                    return BitConverter.ToDouble(message, position);
                default:
                    return SqlDates.FromParts(BitConverter.ToInt32(message, position), BitConverter.ToUInt32(message, position + 4));
            }
        }

        // A value after its 2-byte length; null when the length is 0xFFFF (NULL).
        private static byte[] ReadBytes(byte[] message, ref int position)
        {
            int length = BitConverter.ToUInt16(message, position);
            position += 2;
            if (length == 0xFFFF)
            {
                return null;
            }
            var data = new byte[length];
            Array.Copy(message, position, data, 0, length);
            position += length;
            return data;
        }

        // A PLP value: total length (all ones for NULL), then chunks up to a zero-length one.
        private static byte[] ReadPlp(byte[] message, ref int position)
        {
            ulong total = BitConverter.ToUInt64(message, position);
            position += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(message, position)) != 0; position += chunk)
            {
                position += 4;
                data.Write(message, position, chunk);
            }
            position += 4;
            return data.ToArray();
        }

        private static int ErrorNumber(Exception ex)
        {
            // Only a SQLite unique-constraint failure gets a SQL Server number, 2627. Every other
            // failure is reported as 50000, while SQL Server gives each kind of error its own
            // number.
            return ex.Message.Contains("UNIQUE constraint failed") ? 2627 : 50000;
        }

        private static string ErrorMessage(Exception ex)
        {
            return string.Join(" ", ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private void WriteError(int number, string message)
        {
            l_Out.WriteByte(Error);
            long start = BeginLength();
            WriteInt(number);
            // State 1 and severity 16 are the same for every error. The server name and the line
            // number written below are fixed too. SQL Server sends each error's own state,
            // severity and line, and its own server name.
            WriteBytes(1, 16);
            WriteShort(message.Length);
            WriteUnicode(message);
            WriteBVarChar("SqlServerStandIn");
            WriteBVarChar("");
            WriteInt(1);
            EndLength(start);
        }

        private void WriteDone(byte token, int status, int command, long count)
        {
            l_Out.WriteByte(token);
            l_LastDone = l_Out.Position;
            WriteShort(status);
            WriteShort(command);
            WriteLong(count);
        }

        private void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            l_Out.WriteByte(EnvChange);
            long start = BeginLength();
            l_Out.WriteByte(type);
            WriteBVarChar(newValue);
            WriteBVarChar(oldValue);
            EndLength(start);
        }

        private void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            l_Out.WriteByte(EnvChange);
            long start = BeginLength();
            WriteBytes(type, newValue.Length);
            l_Out.Write(newValue, 0, newValue.Length);
            l_Out.WriteByte((byte)oldValue.Length);
            l_Out.Write(oldValue, 0, oldValue.Length);
            EndLength(start);
        }

        // A token's 2-byte length, filled in by EndLength.
        private long BeginLength()
        {
            WriteShort(0);
            return l_Out.Position;
        }

        private void EndLength(long start)
        {
            long end = l_Out.Position;
            l_Out.Position = start - 2;
            WriteShort((int)(end - start));
            l_Out.Position = end;
        }

        private void WriteBVarChar(string text)
        {
            l_Out.WriteByte((byte)text.Length);
            WriteUnicode(text);
        }

        private void WriteUsVarChar(string text)
        {
            WriteShort(text.Length);
            WriteUnicode(text);
        }

        private void WriteUnicode(string text)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            l_Out.Write(bytes, 0, bytes.Length);
        }

        private void WriteBytes(params int[] bytes)
        {
            foreach (int b in bytes)
            {
                l_Out.WriteByte((byte)b);
            }
        }

        private void WriteShort(int value)
        {
            l_Out.Write(BitConverter.GetBytes((ushort)value), 0, 2);
        }

        private void WriteInt(int value)
        {
            l_Out.Write(BitConverter.GetBytes(value), 0, 4);
        }

        private void WriteLong(long value)
        {
            l_Out.Write(BitConverter.GetBytes(value), 0, 8);
        }
    }
}
