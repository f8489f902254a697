// Stand-in for SQL Server, which does not run on these machines: a small TDS 7.4 server that speaks
// the part of the wire protocol System.Data.SqlClient uses for this library's jobs (pre-login,
// login, SQL batches, RPCs, transactions) and hands every statement to SQLite through
// Microsoft.Data.Sqlite, which does all the SQL work. Any user and password are accepted.
// Run: dotnet run --project stubs/SqlServer -- PORT DBFILE
using System;
using System.Collections.Concurrent;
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

namespace SqlServer
{
    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex CreateProcedure = new Regex(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\w+).*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TcpListener listener;
        private readonly string dbFile;
        private readonly ConcurrentDictionary<string, string> procedures =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public TdsServer(int port, string dbFile)
        {
            this.dbFile = dbFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The port listened on, also when the system picked it.</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection("Data Source=" + dbFile))
            {
                db.Open();
                Stream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        var r = new BinaryReader(new MemoryStream(ReadMessage(stream, out type)));
                        var reply = new MemoryStream();
                        try
                        {
                            Handle(db, type, r, new BinaryWriter(reply));
                        }
                        catch (Exception e)
                        {
                            // On any failure this stub discards whatever the request had already
                            // written. It sends one ERROR carrying the exception's text, always
                            // with number 50000, state 1 and class 16, whereas SQL Server sends a
                            // number specific to each error.
                            reply.SetLength(0);
                            WriteError(new BinaryWriter(reply), e.Message);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private void Handle(SqliteConnection db, byte type, BinaryReader r, BinaryWriter w)
        {
            if (type == 0x01 || type == 0x03 || type == 0x0E)
            {
                r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            }
            switch (type)
            {
                case 0x12: // pre-login: VERSION, then ENCRYPTION = 2 (not supported)
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    break;
                case 0x10: // login: LOGINACK, collation ENVCHANGE, DONE
                    const string name = "SQL Server stand-in";
                    w.Write((byte)0xAD);
                    w.Write((ushort)(10 + 2 * name.Length));
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    WriteBVarChar(w, name);
                    w.Write(new byte[] { 16, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                    w.Write(Collation);
                    w.Write((byte)0);
                    WriteDone(w, 0, -1);
                    break;
                case 0x01: // SQL batch
                    Run(db, ReadChars(r, (int)(r.BaseStream.Length - r.BaseStream.Position) / 2), new SqliteParameter[0], w);
                    break;
                case 0x03:
                    Rpc(db, r, w);
                    break;
                case 0x0E: // transaction manager: 5 begin, 7 commit, 8 rollback; the one transaction has id 1
                    short request = r.ReadInt16();
                    string statement = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
                    using (var command = new SqliteCommand(statement ?? throw new NotSupportedException("transaction request " + request), db))
                    {
                        command.ExecuteNonQuery();
                    }
                    w.Write(request == 5
                        ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 }
                        : new byte[] { 0xE3, 11, 0, (byte)(request == 7 ? 9 : 10), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
                    WriteDone(w, 0, -1);
                    break;
            }
        }

        /// <summary>
        /// An RPC: sp_executesql (id 10: statement, declarations, then the named parameters), or a
        /// procedure kept by CREATE PROCEDURE, by name.
        /// </summary>
        private void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
        {
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : ReadChars(r, nameLength);
            if (procedure == null && r.ReadUInt16() != 10)
            {
                throw new NotSupportedException("only sp_executesql is served");
            }
            r.ReadUInt16(); // option flags
            var parameters = new List<SqliteParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = ReadChars(r, r.ReadByte());
                r.ReadByte(); // status
                parameters.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
            }
            string sql;
            if (procedure == null)
            {
                sql = (string)parameters[0].Value;
                // The declaration string, the second RPC parameter, is dropped unread, so each
                // parameter goes to SQLite with only the type its value has. SQL Server uses those
                // declarations to type the parameters.
                parameters.RemoveRange(0, 2);
            }
            else if (!procedures.TryGetValue(procedure, out sql))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
            }
            Run(db, sql, parameters, w);
        }

        private void Run(SqliteConnection db, string sql, IEnumerable<SqliteParameter> parameters, BinaryWriter w)
        {
            Match match = CreateProcedure.Match(sql);
            if (match.Success)
            {
                // This stub keeps a procedure only in this server's memory, as the text after AS,
                // with its parameter declarations dropped. A second CREATE with the same name
                // silently replaces the first, whereas SQL Server stores procedures in the
                // database and refuses a name that already exists.
                procedures[match.Groups[1].Value] = match.Groups[2].Value;
                WriteDone(w, 0, -1);
                return;
            }
            using (var command = new SqliteCommand(sql, db))
            {
                command.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResult(reader, w);
                        }
                    }
                    while (reader.NextResult());
                    WriteDone(w, 0, reader.RecordsAffected);
                }
            }
        }

        /// <summary>
        /// COLMETADATA, ROWs and DONE for one result set. A column's type follows its values: int
        /// when every integer fits, else bigint; float; nvarchar for text and for nulls only;
        /// varbinary for blobs.
        /// </summary>
        private static void WriteResult(SqliteDataReader reader, BinaryWriter w)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            var types = new byte[reader.FieldCount];
            var sizes = new byte[reader.FieldCount];
            for (int i = 0; i < types.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => v != DBNull.Value).ToList();
                // Unlike SQL Server, which reports each column's declared type, this stub infers
                // the type from the values returned. A result with no rows, or a column holding
                // only nulls, goes out as nvarchar, and an int column holding 3000000000 goes out
                // as bigint.
                types[i] = values.Count == 0 || values.Any(v => v is string) ? (byte)0xE7
                    : values.Any(v => v is byte[]) ? (byte)0xA5
                    : values.Any(v => v is double) ? (byte)0x6D : (byte)0x26;
                sizes[i] = (byte)(types[i] == 0x6D ? 8 : types[i] != 0x26 ? 0 : values.All(v => (long)v == (int)(long)v) ? 4 : 8);
                w.Write(0); // user type
                w.Write((ushort)1); // flags: nullable
                w.Write(types[i]);
                if (sizes[i] > 0)
                {
                    w.Write(sizes[i]);
                }
                else
                {
                    // Every variable-length column is announced with a maximum of 8000 bytes,
                    // whereas SQL Server announces the declared size, such as 100 bytes for
                    // nvarchar(50).
                    w.Write((ushort)8000);
                    if (types[i] == 0xE7)
                    {
                        w.Write(Collation);
                    }
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    if (value == DBNull.Value)
                    {
                        w.Write(sizes[i] > 0 ? new byte[1] : new byte[] { 0xFF, 0xFF });
                    }
                    else if (sizes[i] > 0)
                    {
                        w.Write(sizes[i]);
                        w.Write(types[i] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(value)) : BitConverter.GetBytes((long)value), 0, sizes[i]);
                    }
                    else
                    {
                        byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)bytes.Length);
                        w.Write(bytes);
                    }
                }
            }
            WriteDone(w, 0x01, rows.Count);
        }

        /// <summary>A parameter's TYPE_INFO and value: INTN, FLTN, BITN or NVARCHAR; null when NULL.</summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                r.ReadBytes(7); // max length, collation
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            r.ReadByte(); // max length
            byte size = r.ReadByte();
            if (size == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26:
                    return size == 1 ? r.ReadByte() : size == 2 ? r.ReadInt16() : size == 4 ? r.ReadInt32() : r.ReadInt64();
                case 0x6D:
                    return size == 4 ? r.ReadSingle() : r.ReadDouble();
                case 0x68:
                    return r.ReadBoolean();
            }
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }

        private static string ReadChars(BinaryReader r, int count)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(2 * count));
        }

        private static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>DONE: status (0x01 more follows, 0x02 error, 0x10 with a count), command, row count.</summary>
        private static void WriteDone(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)(count >= 0 ? status | 0x10 : status));
            w.Write((ushort)0);
            w.Write(Math.Max(count, 0));
        }

        /// <summary>ERROR (number, state, class 16, message, server, procedure, line), then DONE with the error bit.</summary>
        private static void WriteError(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });
            w.Write(1);
            WriteDone(w, 0x02, -1);
        }

        /// <summary>Reads one message, which may span packets; a packet's status bit 0x01 ends it.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>Sends a reply (type 0x04) in packets of at most 4096 bytes.</summary>
        private static void Send(Stream stream, byte[] data)
        {
            int at = 0;
            for (byte id = 1; ; id++)
            {
                int length = Math.Min(4088, data.Length - at);
                bool last = at + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 });
                stream.Write(data, at, length);
                at += length;
                if (last)
                {
                    return;
                }
            }
        }
    }
}
