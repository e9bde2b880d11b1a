// Stand-in for SQL Server (not the real product): a TDS 7.4 server on a loopback port that runs the
// statements it is sent on SQLite (Mono.Data.Sqlite over Debian's libsqlite3) and answers in TDS,
// so that System.Data.SqlClient code runs as it is. A new database file gets the schema that ships
// with the main code (SQL/CreateTables.sql).
// Usage: mono SqlServer.exe [port (default 14330)] [database file (default ./thumbnails.db)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each connection runs on its own background thread, which loops through reading a message,
    /// answering it and sending the reply. Prelogin and login get fixed replies. Batches and
    /// sp_executesql calls run on one shared SQLite connection, and their rows and counts go back
    /// as TDS tokens. Unlike SQL Server, it has no encryption or authentication and reads only a
    /// few parameter types.
    /// </summary>
    [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class NewId : SqliteFunction
    {
        /// <summary>
        /// NEWID gives the GUID as text, not as a uniqueidentifier as in SQL Server.
        /// </summary>
        public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
    }

    public static class Program
    {
        private const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
        private static readonly object Sync = new object();
        private static SqliteConnection db;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string file = Path.GetFullPath(args.Length > 1 ? args[1] : "thumbnails.db");
            bool create = !File.Exists(file);
            SqliteFunction.RegisterFunction(typeof(NewId));
            db = new SqliteConnection("Data Source=" + file + ";BinaryGUID=False");
            db.Open();
            if (create)
                using (var cmd = db.CreateCommand())
                {
                    // SQLite takes varbinary without a size.
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CreateTables.sql")).Replace("(max)", "");
                    cmd.ExecuteNonQuery();
                }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on port {0}, database {1}", port, file);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var w = new TdsWriter();
                        switch (type)
                        {
                            case Prelogin: WritePrelogin(w); break;
                            case Login7: WriteLoginAck(w); break;
                            case SqlBatch: RunBatch(w, message); break;
                            case Rpc: RunRpc(w, message); break;
                            // An attention is only acknowledged. Each batch has already run to its
                            // end before the next message is read, so nothing is cancelled.
                            case Attention: w.Done(0xFD, 0x20, 0); break;
                            default: w.Done(0xFD, 0, 0); break;
                        }
                        Send(stream, w.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        private static byte[] ReadMessage(Stream s, out byte type)
        {
            var payload = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(s, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(s, length - 8);
                if (body == null) return null;
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return payload.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = s.Read(buffer, read, count - read)) <= 0) return null;
            return buffer;
        }

        private static void Send(Stream s, byte[] data)
        {
            // Packets hold at most 4096 bytes, whatever packet size the client asked for at login,
            // and no packet-size change is announced as SQL Server does.
            const int max = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += max)
            {
                int n = Math.Min(max, data.Length - offset);
                bool last = offset + n >= data.Length;
                byte[] header = { Reply, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 };
                s.Write(header, 0, 8);
                s.Write(data, offset, n);
                if (last) break;
            }
            s.Flush();
        }

        private static void WritePrelogin(TdsWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS; then the terminator and the data.
            byte[][] options = { new byte[] { 0x0F, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(tokens[i]).UInt16BE(offset).UInt16BE(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] o in options) w.Bytes(o);
        }

        /// <summary>
        /// The LOGIN7 packet is not read, so any user and password are accepted. The database is
        /// reported as thumbnails, whatever the client named.
        /// </summary>
        private static void WriteLoginAck(TdsWriter w)
        {
            w.EnvChange(1, TdsWriter.BVarChar("thumbnails"), TdsWriter.BVarChar("master"));
            w.EnvChange(7, new byte[] { 5 }.Concat(TdsWriter.Collation).ToArray(), new byte[] { 0 });
            byte[] name = TdsWriter.BVarChar("Microsoft SQL Server");
            w.Byte(0xAD).UInt16((ushort)(1 + 4 + name.Length + 4)).Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).Bytes(name).Bytes(new byte[] { 0x0F, 0, 0x07, 0xD0 });
            w.Done(0xFD, 0, 0);
        }

        private static void RunBatch(TdsWriter w, byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            Execute(w, sql, new List<KeyValuePair<string, object>>(), false);
        }

        private static void RunRpc(TdsWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            // The procedure's name or ID is read and dropped, so every RPC runs as sp_executesql,
            // whereas SQL Server would run the named procedure.
            ushort nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(nameLength * 2);   // sp_executesql (10)
            r.ReadUInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            // sp_executesql: the statement, the parameters' declarations, then their values.
            Execute(w, (string)parameters[0].Value, parameters.Skip(2).ToList(), true);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:     // nvarchar, nchar, varchar, char
                    {
                        ushort max = r.ReadUInt16();
                        r.ReadBytes(5);
                        byte[] data = max == 0xFFFF ? ReadPlp(r) : ReadUShortLength(r);
                        if (data == null) return DBNull.Value;
                        return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(data);
                    }
                case 0xA5: case 0xAD:                          // varbinary, binary
                    {
                        ushort max = r.ReadUInt16();
                        return (object)(max == 0xFFFF ? ReadPlp(r) : ReadUShortLength(r)) ?? DBNull.Value;
                    }
                case 0x26:                                     // int, bigint, smallint, tinyint
                    {
                        r.ReadByte();
                        switch (r.ReadByte())
                        {
                            case 0: return DBNull.Value;
                            case 1: return (long)r.ReadByte();
                            case 2: return (long)r.ReadInt16();
                            case 4: return (long)r.ReadInt32();
                            default: return r.ReadInt64();
                        }
                    }
                case 0x68:                                     // bit
                    r.ReadByte();
                    return r.ReadByte() == 0 ? (object)DBNull.Value : r.ReadByte() != 0;
                case 0x6D:                                     // float, real
                    {
                        r.ReadByte();
                        byte length = r.ReadByte();
                        return length == 0 ? DBNull.Value : length == 4 ? (object)(double)r.ReadSingle() : r.ReadDouble();
                    }
                case 0x24:                                     // uniqueidentifier
                    r.ReadByte();
                    return r.ReadByte() == 0 ? (object)DBNull.Value : new Guid(r.ReadBytes(16));
                case 0x6F:                                     // datetime, smalldatetime
                    {
                        r.ReadByte();
                        byte length = r.ReadByte();
                        if (length == 0) return DBNull.Value;
                        if (length == 4) return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                        return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                    }
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in");
            }
        }

        private static byte[] ReadUShortLength(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;) data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }

        private static void Execute(TdsWriter w, string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            long count;
            // All connections share one SQLite connection, so statements run one at a time. A
            // transaction begun by one client takes in the other clients' statements, unlike SQL
            // Server's separate sessions.
            lock (Sync)
            {
                try
                {
                    using (SqliteCommand cmd = db.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        foreach (var p in parameters)
                        {
                            object value = p.Value;
                            if (value is Guid) value = value.ToString();
                            else if (value is DateTime) value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            cmd.Parameters.AddWithValue(p.Key, value);
                        }
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                var rows = new List<object[]>();
                                while (reader.Read())
                                {
                                    object[] row = new object[reader.FieldCount];
                                    reader.GetValues(row);
                                    rows.Add(row);
                                }
                                WriteResults(w, reader, rows);
                                count = rows.Count;
                            }
                            else count = Math.Max(reader.RecordsAffected, 0);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure goes back as error 50000, class 16, with SQLite's message
                    // rather than SQL Server's own error number and text.
                    w.Error(e.Message);
                    w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                    return;
                }
            }
            if (rpc)
            {
                w.Done(0xFF, 0x11, count);
                w.Byte(0x79).Int32(0);
                w.Done(0xFE, 0, 0);
            }
            else w.Done(0xFD, 0x10, count);
        }

        private static void WriteResults(TdsWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            // Each column's type is that of its first value, or its declared type when all are null.
            Type[] types = new Type[reader.FieldCount];
            for (int i = 0; i < types.Length; i++)
            {
                object first = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull));
                types[i] = first != null ? first.GetType() : reader.GetFieldType(i);
                if (reader.GetDataTypeName(i).ToLowerInvariant().StartsWith("uniqueidentifier")) types[i] = typeof(Guid);
            }
            w.Byte(0x81).UInt16((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Int32(0).UInt16(0x0001);
                w.TypeInfo(types[i]);
                w.Bytes(TdsWriter.BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < types.Length; i++) w.Value(types[i], row[i]);
            }
        }
    }
}
