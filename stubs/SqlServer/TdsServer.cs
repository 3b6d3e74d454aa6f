// Stands in for SQL Server's network side: the TDS that Microsoft.Data.SqlClient 7.1.2 speaks, and
// no more: pre-login without encryption, login, SQL batches, sp_executesql, typed result rows,
// errors and SqlBulkCopy. Every statement runs in the SQLite file through TSqlRunner.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS: char and varchar travel in code page 1252.</summary>
        internal static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const string collationName = "SQL_Latin1_General_CP1_CI_AS";
        /// <summary>The TYPE_INFO of nvarchar(4000).</summary>
        internal static readonly byte[] nvarchar = new byte[] { 0xE7, 0x40, 0x1F }.Concat(collation).ToArray();
        static readonly Encoding cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
        readonly string file;
        readonly TcpListener listener;

        public int Port { get; }

        /// <summary>Listens on 127.0.0.1 at the port (0: a free one) and serves each client in a thread.</summary>
        public TdsServer(string file, int port)
        {
            this.file = file;
            // Only the loopback address is listened on, so other machines cannot connect; SQL
            // Server can be set to accept connections on its other addresses too.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Session(TcpClient client)
        {
            using (client)
            using (TSqlRunner runner = new TSqlRunner(file))
            {
                NetworkStream stream = client.GetStream();
                string bulkTable = null;
                try
                {
                    while (true)
                    {
                        (byte type, byte[] message) = Read(stream);
                        Tokens answer = new Tokens();
                        try
                        {
                            switch (type)
                            {
                                case 0x12: // pre-login: encryption not supported
                                    // The client's pre-login options are not read, and no TLS
                                    // follows this answer, whereas SQL Server reads them and can
                                    // negotiate encryption.
                                    answer.Bytes(0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02);
                                    break;
                                case 0x10: // login
                                    // The login message itself is never read, so any user name and
                                    // password are accepted; SQL Server authenticates the login
                                    // and rejects a bad one.
                                    answer.Bytes(0xE3, 0x08, 0x00, 0x07, 0x05).Bytes(collation).Bytes(0x00);
                                    string name = "SQL Server stand-in";
                                    answer.Bytes(0xAD).UShort(10 + 2 * name.Length).Bytes(0x01, 0x74, 0x00, 0x00, 0x04).BVarChar(name).Bytes(16, 0, 0, 0);
                                    answer.Done(0, 0, null);
                                    break;
                                case 0x01: // SQL batch
                                    string sql = Encoding.Unicode.GetString(message, Skip(message), message.Length - Skip(message));
                                    Match bulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
                                    Match collations = Regex.Match(sql, @"sp_tablecollations_100\s+N'([^']*)'", RegexOptions.IgnoreCase);
                                    if (bulk.Success)
                                    {
                                        bulkTable = TableName(bulk.Groups[1].Value);
                                        answer.Done(0, 0, null);
                                    }
                                    else if (collations.Success) BulkCopyStart(answer, runner, TableName(collations.Groups[1].Value));
                                    else answer.Results(runner.Run(sql));
                                    break;
                                case 0x03: // RPC: sp_executesql
                                    (string statement, Dictionary<string, object> parameters) = ReadRpc(message);
                                    answer.Results(runner.Run(statement, parameters));
                                    break;
                                case 0x07: // bulk load rows
                                    answer.Done(0x10, 0, BulkLoad(message, runner, bulkTable));
                                    break;
                                case 0x06: // attention
                                    answer.Done(0x20, 0, null);
                                    break;
                                default:
                                    throw new TSqlException($"Message type 0x{type:X2} is not served.");
                            }
                        }
                        catch (Exception ex) when (ex is not IOException)
                        {
                            answer = new Tokens();
                            answer.Results(new List<Result> { new Result { Error = ex.Message } });
                        }
                        Write(stream, answer.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
            }
        }

        /// <summary>One message: its packets gathered up to the one marked last.</summary>
        static (byte type, byte[] message) Read(Stream stream)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        /// <summary>The answer in packets of 4096 bytes, the last one marked.</summary>
        static void Write(Stream stream, byte[] tokens)
        {
            // Packets are always 4096 bytes here, whatever packet size the client asked for at
            // login, whereas SQL Server answers the login with the size it agrees to.
            const int size = 4096 - 8;
            byte packet = 1;
            int at = 0;
            do
            {
                int length = Math.Min(size, tokens.Length - at);
                stream.Write(new byte[] { 0x04, (byte)(at + length == tokens.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                stream.Write(tokens, at, length);
                at += length;
            } while (at < tokens.Length);
        }

        /// <summary>Where the text of a batch or an RPC starts, after ALL_HEADERS.</summary>
        static int Skip(byte[] message) => BinaryPrimitives.ReadInt32LittleEndian(message);

        static string TableName(string name) => name.Split('.').Last().Trim('[', ']');

        /// <summary>sp_executesql's statement and its named parameters.</summary>
        static (string, Dictionary<string, object>) ReadRpc(byte[] message)
        {
            int at = Skip(message);
            if (BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(at)) != 0x000AFFFF)
                throw new TSqlException("Only sp_executesql is served.");
            at += 6;
            string statement = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // sp_executesql's second parameter, which declares the types of the others, is
            // skipped, so each parameter keeps the type its value arrived with; SQL Server types
            // the parameters by those declarations.
            for (int index = 0; at < message.Length; index++)
            {
                string name = ReadBVarChar(message, ref at);
                at++; // status
                object value = ReadValue(message, ref at, ReadType(message, ref at));
                if (index == 0) statement = (string)value;
                else if (index > 1) parameters[name] = value;
            }
            return (statement, parameters);
        }

        /// <summary>A name: its length in characters, then UTF-16.</summary>
        static string ReadBVarChar(byte[] m, ref int at)
        {
            int length = 2 * m[at];
            at += 1 + length;
            return Encoding.Unicode.GetString(m, at - length, length);
        }

        static (byte type, int length, byte scale) ReadType(byte[] m, ref int at)
        {
            byte type = m[at++];
            switch (type)
            {
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    at += 7;
                    return (type, BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at - 7)), 0);
                case 0x6A: case 0x6C:
                    at += 3;
                    return (type, m[at - 3], m[at - 1]);
                case 0x26:
                    return (type, m[at++], 0);
                default:
                    throw new TSqlException($"Type 0x{type:X2} is not served.");
            }
        }

        /// <summary>A value as a string, long, decimal or null.</summary>
        static object ReadValue(byte[] m, ref int at, (byte type, int length, byte scale) t)
        {
            byte[] bytes;
            if (t.type is 0xA7 or 0xAF or 0xE7 or 0xEF)
            {
                if (t.length == 0xFFFF)
                {
                    at += 8;
                    if (BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(at - 8)) == -1) return null;
                    MemoryStream chunks = new MemoryStream();
                    for (int n; (n = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(at))) != 0; at += n)
                        chunks.Write(m, at += 4, n);
                    at += 4;
                    bytes = chunks.ToArray();
                }
                else
                {
                    int n = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at));
                    at += 2;
                    if (n == 0xFFFF) return null;
                    bytes = m[at..(at += n)];
                }
                return (t.type is 0xE7 or 0xEF ? Encoding.Unicode : cp1252).GetString(bytes);
            }
            int size = m[at++];
            if (size == 0) return null;
            bytes = new byte[17];
            Array.Copy(m, at, bytes, 0, size);
            at += size;
            return t.type switch
            {
                0x6A or 0x6C => (object)new decimal(BitConverter.ToInt32(bytes, 1), BitConverter.ToInt32(bytes, 5), BitConverter.ToInt32(bytes, 9), bytes[0] == 0, t.scale),
                _ => size switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) },
            };
        }

        /// <summary>
        /// SqlBulkCopy's first batch: the transaction count, the table's columns, their collations
        /// and the (absent) column aliases.
        /// </summary>
        static void BulkCopyStart(Tokens answer, TSqlRunner runner, string table)
        {
            List<(string name, string type)> columns = runner.Columns(table);
            List<byte[]> types = columns.Select(c => DeclaredType(c.type)).ToList();
            answer.Results(new List<Result> { new Result { Names = { "" }, Rows = { new object[] { 0 } } } }, more: true);
            answer.Columns(columns.Select(c => c.name).ToList(), types).Done(0x01, 0xC1, 0);
            Result collations = new Result { Names = { "colid", "name", "tds_collation", "collation_name" } };
            for (int i = 0; i < columns.Count; i++)
                collations.Rows.Add(new object[] { i + 1, columns[i].name, null, types[i].Length > 5 ? collationName : null });
            answer.Results(new List<Result> { collations, new Result { Names = { "name", "alias" } } });
        }

        /// <summary>The TYPE_INFO of a column as its table declares it.</summary>
        static byte[] DeclaredType(string declared)
        {
            Match m = Regex.Match(declared.ToLowerInvariant(), @"^(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
            string type = m.Groups[1].Value;
            int length = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            switch (type)
            {
                case "char": case "varchar":
                    int max = length > 0 ? length : type == "varchar" ? 0xFFFF : 1;
                    return new byte[] { (byte)(type == "char" ? 0xAF : 0xA7), (byte)max, (byte)(max >> 8) }.Concat(collation).ToArray();
                case "decimal": case "numeric":
                    return new byte[] { 0x6A, 17, (byte)(length > 0 ? length : 18), byte.Parse(m.Groups[3].Success ? m.Groups[3].Value : "0") };
                default: // SQLite gives the text the column's affinity
                    return nvarchar;
            }
        }

        /// <summary>The rows of a bulk load, inserted into the table of the last insert bulk.</summary>
        static long BulkLoad(byte[] m, TSqlRunner runner, string table)
        {
            int count = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(1)), at = 3;
            List<(byte, int, byte)> types = new List<(byte, int, byte)>();
            List<string> names = new List<string>();
            for (int i = 0; i < count; i++)
            {
                at += 6;
                types.Add(ReadType(m, ref at));
                names.Add(ReadBVarChar(m, ref at));
            }
            List<object[]> rows = new List<object[]>();
            while (m[at++] == 0xD1)
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++) row[i] = ReadValue(m, ref at, types[i]);
                rows.Add(row);
            }
            runner.Insert(table, names, rows);
            return rows.Count;
        }
    }

    /// <summary>An answer's tokens.</summary>
    class Tokens
    {
        readonly MemoryStream bytes = new MemoryStream();

        public byte[] ToArray() => bytes.ToArray();

        public Tokens Bytes(params byte[] values)
        {
            bytes.Write(values);
            return this;
        }

        public Tokens UShort(int value) => Bytes((byte)value, (byte)(value >> 8));

        public Tokens BVarChar(string text) => Bytes((byte)text.Length).Bytes(Encoding.Unicode.GetBytes(text));

        public Tokens Done(int status, int command, long? count) =>
            Bytes(0xFD).UShort(status | (count != null ? 0x10 : 0)).UShort(command).Bytes(BitConverter.GetBytes(count ?? 0));

        public Tokens Columns(List<string> names, List<byte[]> types)
        {
            Bytes(0x81).UShort(names.Count);
            for (int i = 0; i < names.Count; i++) Bytes(0, 0, 0, 0, 0x09, 0x00).Bytes(types[i]).BVarChar(names[i]);
            return this;
        }

        /// <summary>
        /// Each result as a select's columns and rows or a count, or as an error; every column is
        /// typed from its values: int, bigint, float or nvarchar(4000).
        /// </summary>
        public Tokens Results(List<Result> results, bool more = false)
        {
            if (results.Count == 0) return Done(more ? 1 : 0, 0, null);
            foreach (Result result in results)
            {
                int status = more || result != results.Last() ? 0x01 : 0;
                if (result.Error != null)
                {
                    string server = Environment.MachineName;
                    // Every error goes out with the same fixed number, state and severity whatever
                    // caused it, where SQL Server gives each error its own number and severity.
                    Bytes(0xAA).UShort(14 + 2 * result.Error.Length + 2 * server.Length).Bytes(BitConverter.GetBytes(50000)).Bytes(1, 16)
                        .UShort(result.Error.Length).Bytes(Encoding.Unicode.GetBytes(result.Error)).BVarChar(server).Bytes(0).Bytes(BitConverter.GetBytes(1));
                    Done(status | 0x02, 0, null);
                    continue;
                }
                if (result.Names.Count == 0)
                {
                    Done(status, 0, result.Count);
                    continue;
                }
                List<byte[]> types = Enumerable.Range(0, result.Names.Count).Select(i =>
                {
                    object[] values = result.Rows.Select(r => r[i]).Where(v => v != null).ToArray();
                    // Because types come from the values, a column whose rows are all null, or a
                    // result with no rows, is sent as nvarchar; SQL Server sends each column's
                    // declared type regardless of its rows.
                    return values.Any(v => v is string) || values.Length == 0 ? TdsServer.nvarchar
                        : values.Any(v => v is double) ? new byte[] { 0x6D, 8 }
                        : values.Any(v => v is long) ? new byte[] { 0x26, 8 } : new byte[] { 0x26, 4 };
                }).ToList();
                Columns(result.Names, types);
                foreach (object[] row in result.Rows)
                {
                    Bytes(0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (types[i][0] == 0xE7)
                        {
                            byte[] text = row[i] == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                            if (text == null) UShort(0xFFFF);
                            else UShort(text.Length).Bytes(text);
                        }
                        else if (row[i] == null) Bytes(0);
                        else Bytes(types[i][1]).Bytes(types[i][0] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(row[i]))
                            : types[i][1] == 8 ? BitConverter.GetBytes(Convert.ToInt64(row[i])) : BitConverter.GetBytes(Convert.ToInt32(row[i])));
                    }
                }
                Done(status, 0xC1, result.Rows.Count);
            }
            return this;
        }
    }
}
