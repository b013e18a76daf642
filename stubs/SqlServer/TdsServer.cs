// Stand-in for SQL Server: the part of the TDS protocol (7.x, no encryption) that SqlClient uses
// for the project's calls: PRELOGIN, LOGIN7, SQL batches, RPC by procedure name and through
// sp_executesql, attention; results as column metadata and rows, counts, OUTPUT values,
// return status and errors. The SQL itself runs in SqlEngine.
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
    public class TdsServer
    {
        internal const int PacketSize = 4096;
        private readonly SqlEngine engine;
        private readonly TcpListener listener;
        public readonly IPEndPoint EndPoint;

        public TdsServer(SqlEngine engine, IPAddress address, int port)
        {
            this.engine = engine;
            listener = new TcpListener(address, port);
            listener.Start();
            EndPoint = (IPEndPoint)listener.LocalEndpoint;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null) return;
                        var reply = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            // The LOGIN7 body is never read: any login name and password are
                            // accepted and the session always reports master, unlike SQL Server,
                            // which authenticates the login and switches to the database the
                            // client asked for.
                            case 0x10: Login(reply); break;
                            case 0x01: Batch(message, reply); break;
                            case 0x03: Rpc(message, reply); break;
                            // Attention is only acknowledged, because each request has already run
                            // to the end before the next message is read, so nothing is cancelled;
                            // SQL Server stops the running request instead.
                            case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                            default: return;
                        }
                        reply.Send(stream);
                    }
                }
                catch (IOException) { }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(stream, header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0) return false;
            return true;
        }

        private static void PreLogin(TdsWriter reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT (instance matches), MARS (off).
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte(tokens[i]);
                reply.BigEndian16(offset);
                reply.BigEndian16(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options) reply.Bytes(option);
        }

        private static void Login(TdsWriter reply)
        {
            reply.EnvChange(1, "bazaryab", "master");
            reply.EnvChange(2, "us_english", "");
            reply.EnvChange(4, PacketSize.ToString(), "4096");
            reply.Byte(0xE3);
            reply.UInt16(3 + TdsWriter.Collation.Length);
            reply.Byte(7);
            reply.Byte((byte)TdsWriter.Collation.Length);
            reply.Bytes(TdsWriter.Collation);
            reply.Byte(0);
            string program = "SQL Server stand-in";
            reply.Byte(0xAD);
            reply.UInt16(1 + 4 + 1 + program.Length * 2 + 4);
            reply.Byte(1);
            reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.BVarChar(program);
            reply.Bytes(new byte[] { 15, 0, 0, 0 });
            reply.Done(0xFD, 0, 0, 0);
        }

        private void Batch(byte[] message, TdsWriter reply)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            try
            {
                List<Result> results;
                lock (engine.Gate)
                    results = engine.ExecuteBatch(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                foreach (Result result in results)
                    reply.Result(result, 0xFD);
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFD, 0x02, 0, 0);
            }
        }

        private class Parameter
        {
            public string Name;
            public bool Output;
            public bool Default;
            public object Value;
        }

        private void Rpc(byte[] message, TdsWriter reply)
        {
            try
            {
                var reader = new TdsReader(message, BitConverter.ToInt32(message, 0));
                int nameLength = reader.UInt16();
                // Of the procedure IDs only 10 is recognised, and any other ID gives an empty
                // name, unlike SQL Server, which runs each of its special procedures by its ID.
                string procedure = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "") : reader.Chars(nameLength);
                reader.UInt16();
                var parameters = new List<Parameter>();
                while (reader.More)
                {
                    var parameter = new Parameter { Name = reader.Chars(reader.Byte()) };
                    byte flags = reader.Byte();
                    parameter.Output = (flags & 0x01) != 0;
                    parameter.Default = (flags & 0x02) != 0;
                    parameter.Value = reader.TypedValue();
                    parameters.Add(parameter);
                }
                var results = new List<Result>();
                var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                int status = 0;
                lock (engine.Gate)
                {
                    if (procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (Parameter p in parameters.Skip(2).Where(p => !p.Default)) vars[p.Name] = p.Value;
                        foreach (Match declared in Regex.Matches(Convert.ToString(parameters[1].Value), @"@\w+"))
                            if (!vars.ContainsKey(declared.Value))
                                throw new InvalidOperationException("The parameterized query expects the parameter '" + declared.Value + "', which was not supplied.");
                        results = engine.ExecuteBatch(Convert.ToString(parameters[0].Value), vars);
                    }
                    else
                    {
                        foreach (Parameter p in parameters) vars[p.Name] = p.Value;
                        status = engine.ExecuteProcedure(procedure.Split('.').Last().Trim('[', ']'), vars, results);
                    }
                }
                foreach (Result result in results)
                    reply.Result(result, 0xFF);
                reply.Byte(0x79);
                reply.Int32(status);
                for (int i = 0; i < parameters.Count; i++)
                    if (parameters[i].Output)
                        reply.ReturnValue(i, parameters[i].Name, vars.TryGetValue(parameters[i].Name, out object value) ? value : null);
                reply.Done(0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFE, 0x02, 0, 0);
            }
        }
    }

    /// <summary>Reads the values of an RPC request.</summary>
    internal class TdsReader
    {
        private readonly byte[] data;
        private int pos;

        public TdsReader(byte[] data, int pos) { this.data = data; this.pos = pos; }

        public bool More { get { return pos < data.Length; } }
        public byte Byte() { return data[pos++]; }
        public int UInt16() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }
        public int Int32() { pos += 4; return BitConverter.ToInt32(data, pos - 4); }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(data, pos, b, 0, n); pos += n; return b; }
        public string Chars(int n) { pos += n * 2; return Encoding.Unicode.GetString(data, pos - n * 2, n * 2); }

        /// <summary>TYPE_INFO followed by the value; NULL comes back as DBNull.</summary>
        public object TypedValue()
        {
            byte type = Byte();
            int length;
            switch (type)
            {
                case 0x26: // INTN
                    Byte();
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    byte[] n = Bytes(length);
                    return length == 1 ? n[0] : length == 2 ? BitConverter.ToInt16(n, 0) : length == 4 ? BitConverter.ToInt32(n, 0) : (object)BitConverter.ToInt64(n, 0);
                case 0x68: // BITN
                    Byte();
                    return Byte() == 0 ? DBNull.Value : (object)(Byte() != 0);
                case 0x6D: // FLTN
                    Byte();
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    return length == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: // MONEYN
                    Byte();
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    if (length == 4) return Int32() / 10000m;
                    long high = Int32();
                    return ((high << 32) | (uint)Int32()) / 10000m;
                case 0x6F: // DATETIMN
                    Byte();
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    if (length == 4) return new DateTime(1900, 1, 1).AddDays(UInt16()).AddMinutes(UInt16());
                    return new DateTime(1900, 1, 1).AddDays(Int32()).AddMilliseconds(Math.Round((uint)Int32() * 10 / 3.0));
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    Byte();
                    Byte();
                    int scale = Byte();
                    length = Byte();
                    if (length == 0) return DBNull.Value;
                    bool positive = Byte() == 1;
                    byte[] magnitude = new byte[16];
                    Array.Copy(Bytes(length - 1), magnitude, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, (byte)scale);
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                    bool max = UInt16() == 0xFFFF;
                    if (type != 0xA5 && type != 0xAD) Bytes(5);
                    byte[] bytes;
                    if (max) bytes = Plp();
                    else
                    {
                        length = UInt16();
                        bytes = length == 0xFFFF ? null : Bytes(length);
                    }
                    return Decode(type, bytes);
                case 0x22: // IMAGE
                case 0x23: // TEXT
                case 0x63: // NTEXT
                    Int32();
                    if (type != 0x22) Bytes(5);
                    length = Int32();
                    return Decode(type, length == -1 ? null : Bytes(length));
                default:
                    throw new SqlError(8016, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        private byte[] Plp()
        {
            pos += 8;
            if (BitConverter.ToUInt64(data, pos - 8) == ulong.MaxValue) return null;
            var buffer = new MemoryStream();
            for (int chunk = Int32(); chunk > 0; chunk = Int32())
                buffer.Write(Bytes(chunk), 0, chunk);
            return buffer.ToArray();
        }

        private static object Decode(byte type, byte[] bytes)
        {
            if (bytes == null) return DBNull.Value;
            if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode.GetString(bytes);
            if (type == 0xA7 || type == 0xAF || type == 0x23) return Encoding.GetEncoding(1252).GetString(bytes);
            return bytes;
        }
    }

    /// <summary>Builds a reply's tokens and sends them as packets.</summary>
    internal class TdsWriter
    {
        /// <summary>Latin1_General_CI_AS, the collation of every text column and of the login.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream buffer = new MemoryStream();

        public void Byte(byte b) { buffer.WriteByte(b); }
        public void Bytes(byte[] b) { buffer.Write(b, 0, b.Length); }
        public void UInt16(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int32(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void BigEndian16(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void USVarChar(string s) { UInt16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string value, string old)
        {
            Byte(0xE3);
            UInt16(3 + (value.Length + old.Length) * 2);
            Byte(type);
            BVarChar(value);
            BVarChar(old);
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(count));
        }

        /// <summary>Any failure goes back as an error token, as SQL Server answers every request.</summary>
        public void Error(Exception e)
        {
            var message = new TdsWriter();
            message.Int32(e is SqlError ? ((SqlError)e).Number : 50000);
            message.Byte(1);
            message.Byte(16);
            message.USVarChar(e.Message);
            message.BVarChar("stand-in");
            message.BVarChar("");
            message.Int32(1);
            Byte(0xAA);
            UInt16((int)message.buffer.Length);
            Bytes(message.buffer.ToArray());
        }

        public void Result(Result result, byte doneToken)
        {
            if (result.Columns != null)
            {
                var types = new byte[result.Columns.Length];
                Byte(0x81);
                UInt16(result.Columns.Length);
                for (int c = 0; c < result.Columns.Length; c++)
                {
                    object sample = result.Rows.Select(r => r[c]).FirstOrDefault(v => !(v is DBNull));
                    // Each column's type comes from its first non-null value, so a column that is
                    // empty or holds only nulls goes out as NVARCHAR(MAX), whereas SQL Server
                    // describes columns by their declared types.
                    types[c] = TypeOf(sample);
                    Int32(0);
                    UInt16(0x0001);
                    TypeInfo(types[c]);
                    BVarChar(result.Columns[c]);
                }
                foreach (object[] row in result.Rows)
                {
                    Byte(0xD1);
                    for (int c = 0; c < row.Length; c++)
                        Value(types[c], row[c]);
                }
            }
            Done(doneToken, (ushort)(0x01 | (result.Count >= 0 ? 0x10 : 0)), result.CurCmd, Math.Max(result.Count, 0));
        }

        public void ReturnValue(int ordinal, string name, object value)
        {
            byte type = TypeOf(value is DBNull ? null : value);
            Byte(0xAC);
            UInt16(ordinal);
            BVarChar(name);
            Byte(0x01);
            Int32(0);
            UInt16(0x0001);
            TypeInfo(type);
            Value(type, value);
        }

        private static byte TypeOf(object value)
        {
            if (value is int || value is short || value is byte) return 0x38;
            if (value is long) return 0x26;
            if (value is bool) return 0x68;
            if (value is double || value is float) return 0x6D;
            if (value is decimal) return 0x6A;
            if (value is DateTime) return 0x6F;
            if (value is byte[]) return 0xA5;
            return 0xE7;
        }

        private void TypeInfo(byte type)
        {
            Byte(type == 0x38 ? (byte)0x26 : type);
            switch (type)
            {
                case 0x38: Byte(4); break;
                case 0x26: Byte(8); break;
                case 0x68: Byte(1); break;
                case 0x6D: Byte(8); break;
                case 0x6F: Byte(8); break;
                // Decimals are always described as precision 38, scale 4, and Value rounds each
                // one to four places, where SQL Server sends the column's own precision and scale.
                case 0x6A: Byte(17); Byte(38); Byte(DecimalScale); break;
                case 0xA5: UInt16(0xFFFF); break;
                default: UInt16(0xFFFF); Bytes(Collation); break;
            }
        }

        private const byte DecimalScale = 4;

        private void Value(byte type, object value)
        {
            bool isNull = value == null || value is DBNull;
            bool plp = type == 0xE7 || type == 0xA5;
            if (isNull)
            {
                if (plp) Bytes(BitConverter.GetBytes(ulong.MaxValue));
                else Byte(0);
                return;
            }
            var data = new TdsWriter();
            switch (type)
            {
                case 0x38: data.Int32(Convert.ToInt32(value)); break;
                case 0x26: data.Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); break;
                case 0x68: data.Byte((byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
                case 0x6D: data.Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); break;
                case 0x6F:
                    DateTime date = Convert.ToDateTime(value);
                    data.Int32((date.Date - new DateTime(1900, 1, 1)).Days);
                    data.Int32((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case 0x6A:
                    decimal d = Math.Round(Convert.ToDecimal(value), DecimalScale);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * 10000m));
                    data.Byte((byte)(d < 0 ? 0 : 1));
                    data.Int32(bits[0]); data.Int32(bits[1]); data.Int32(bits[2]); data.Int32(0);
                    break;
                default:
                    data.Bytes(type == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                    break;
            }
            byte[] bytes = data.buffer.ToArray();
            if (!plp)
            {
                Byte((byte)bytes.Length);
                Bytes(bytes);
                return;
            }
            Bytes(BitConverter.GetBytes((ulong)bytes.Length));
            if (bytes.Length > 0) { Int32(bytes.Length); Bytes(bytes); }
            Int32(0);
        }

        public void Send(Stream stream)
        {
            byte[] data = buffer.ToArray();
            int offset = 0;
            byte packet = 1;
            do
            {
                int size = Math.Min(TdsServer.PacketSize - 8, data.Length - offset);
                bool last = offset + size >= data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
            stream.Flush();
        }
    }
}
