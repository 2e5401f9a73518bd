// SQL Server stand-in: not SQL Server, but a small TDS 7.4 listener on 127.0.0.1 that answers
// System.Data.SqlClient (PRELOGIN without encryption, LOGIN7 with any login, SQL batches, RPC sp_executesql)
// and keeps the data in a SQLite file through Microsoft.Data.Sqlite. The SQL goes to SQLite as it comes;
// only the [dbo]. prefix and IDENTITY(1,1) are mapped.
// Usage: SqlServer <port> <database file> [script.sql ...]   (the scripts run at start)
using Microsoft.Data.Sqlite;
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

namespace SqlServer
{
    public static class Program
    {
        const int PacketSize = 4096;
        static string connectionString;

        public static void Main(string[] args)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
            foreach (var script in args.Skip(2))
            {
                try
                {
                    using (var sqlite = Open())
                    using (var command = new SqliteCommand(MapSql(File.ReadAllText(script)), sqlite))
                        command.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Console.Error.WriteLine(script + ": " + ex.Message);
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static SqliteConnection Open()
        {
            var sqlite = new SqliteConnection(connectionString);
            sqlite.Open();
            return sqlite;
        }

        static string MapSql(string sql)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
        }

        // One client connection: read a whole message, answer it, until the client goes away.
        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var sqlite = Open())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        var data = ReadMessage(stream, out type);
                        byte[] response;
                        try
                        {
                            response = Answer(sqlite, type, data);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            // Every failure from SQLite or from parameter reading comes back as
                            // this one generic error, unlike SQL Server, which reports its own
                            // number and severity for each kind of error.
                            response = Error(ex.Message);
                        }
                        Send(stream, response);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                }
            }
        }

        static byte[] Answer(SqliteConnection sqlite, byte type, byte[] data)
        {
            switch (type)
            {
                case 0x12:
                    return PreLogin();
                case 0x10:
                    // Login name and password are never read, so every LOGIN7 is accepted, unlike
                    // SQL Server, which refuses a login it cannot authenticate.
                    return LoginAck();
                case 0x01:
                    var headers = (int)BitConverter.ToUInt32(data, 0);
                    return Execute(sqlite, Encoding.Unicode.GetString(data, headers, data.Length - headers), new List<(string, object)>(), false);
                case 0x03:
                    return Rpc(sqlite, data);
                default:
                    // Any other message type only gets a DONE and has no other effect, unlike SQL
                    // Server, which for example begins or commits a transaction on a transaction
                    // manager request.
                    return Tokens(w => Done(w, 0xFD, (ushort)(type == 0x06 ? 0x20 : 0), 0));
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        static byte[] PreLogin()
        {
            // Options (token, offset, length): VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS; then their data.
            return new byte[]
            {
                0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0
            };
        }

        static byte[] LoginAck()
        {
            return Tokens(w =>
            {
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "eHub"); BVarChar(t, "master"); });
                Token(w, 0xE3, t => { t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
                Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
                Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 0x04 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
                Done(w, 0xFD, 0, 0);
            });
        }

        // sp_executesql: after ALL_HEADERS, the procedure (id or name), option flags, then @stmt, @params and the values.
        static byte[] Rpc(SqliteConnection sqlite, byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            reader.BaseStream.Position = reader.ReadUInt32();
            var nameLength = reader.ReadUInt16();
            reader.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
            reader.ReadUInt16();
            var parameters = new List<(string, object)>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                parameters.Add((name, ReadValue(reader)));
            }
            // The procedure id or name is skipped, so every RPC runs its first parameter as SQL
            // with the values from the third onward, whereas SQL Server runs whichever procedure
            // the request names.
            return Execute(sqlite, (string)parameters[0].Item2, parameters.Skip(2), true);
        }

        static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    reader.ReadByte();
                    var length = reader.ReadByte();
                    var bytes = reader.ReadBytes(length);
                    if (length == 0)
                        return null;
                    if (type == 0x6D)
                        return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                case 0xE7: // NVARCHAR, in PLP chunks when its max length is 0xFFFF
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var size = reader.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var text = new MemoryStream();
                    for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                        text.Write(reader.ReadBytes((int)chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Other parameter types, such as datetime or varbinary, end the call with an
                    // error here, where SQL Server accepts them.
                    throw new NotSupportedException("SQL Server stand-in: parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        static byte[] Execute(SqliteConnection sqlite, string sql, IEnumerable<(string, object)> parameters, bool rpc)
        {
            using (var command = new SqliteCommand(MapSql(sql), sqlite))
            {
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Item1, parameter.Item2 ?? DBNull.Value);
                // Only the reader's current result set is sent back because NextResult is never
                // called, whereas SQL Server returns a result set for each SELECT in a batch.
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    long count = reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected;
                    return Tokens(w =>
                    {
                        if (reader.FieldCount > 0)
                            Result(w, reader, rows);
                        if (rpc)
                            Done(w, 0xFF, 0x11, count);
                        Done(w, (byte)(rpc ? 0xFE : 0xFD), (ushort)(rpc ? 0 : 0x10), count);
                    });
                }
            }
        }

        // COLMETADATA and ROW tokens; a column is INTN 8 when all its values are integers, FLTN 8 when all are numbers, else NVARCHAR.
        static void Result(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            var types = new char[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
                types[i] = values.All(v => v is long) ? 'i' : values.All(v => v is long || v is double) ? 'f' : 's';
                w.Write(0u);
                w.Write((ushort)0x0009);
                if (types[i] == 's')
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                else
                    w.Write(new byte[] { (byte)(types[i] == 'i' ? 0x26 : 0x6D), 8 });
                BVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    if (types[i] == 's')
                    {
                        var bytes = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                        if (bytes != null)
                            w.Write(bytes);
                    }
                    else if (row[i] is DBNull)
                        w.Write((byte)0);
                    else
                    {
                        w.Write((byte)8);
                        if (types[i] == 'i')
                            w.Write((long)row[i]);
                        else
                            w.Write(Convert.ToDouble(row[i]));
                    }
                }
            }
        }

        // ERROR token (number 50000, class 16) and a DONE with the error status: the client throws SqlException.
        static byte[] Error(string message)
        {
            return Tokens(w =>
            {
                Token(w, 0xAA, t =>
                {
                    t.Write(50000);
                    t.Write(new byte[] { 1, 16 });
                    t.Write((ushort)message.Length);
                    t.Write(Encoding.Unicode.GetBytes(message));
                    BVarChar(t, "SqlServer");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(w, 0xFD, 0x02, 0);
            });
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            var output = new MemoryStream();
            write(new BinaryWriter(output));
            return output.ToArray();
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            var body = Tokens(write);
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
