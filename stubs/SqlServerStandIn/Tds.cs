// Stand-in for SQL Server (see README): the TDS 7.4 side, as System.Data.SqlClient under Mono
// speaks it. PRELOGIN without encryption, LOGIN7 with SQL logins, SQL batches, RPC
// sp_executesql with typed parameters, transaction manager requests and attention; results go
// back as COLMETADATA / ROW / DONE tokens, errors and PRINT messages as ERROR / INFO tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsListener : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Engine _engine;
        private Thread _thread;
        private volatile bool _stopping;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TdsListener(Engine engine, int port)
        {
            _engine = engine;
            _listener = new TcpListener(IPAddress.Loopback, port);
            // A test stops and restarts a server on the same port.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(() =>
            {
                while (!_stopping)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch { break; }
                    new Thread(() => new TdsSession(client, _engine).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            _listener.Stop();
        }
    }

    internal sealed class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;

        // SQL_Latin1_General_CP1_CI_AS, the collation every string column is sent with.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Engine _engine;
        private readonly Session _session;
        private int _packetSize = 4096;

        public TdsSession(TcpClient client, Engine engine)
        {
            _client = client;
            _stream = client.GetStream();
            _engine = engine;
            _session = new Session(engine);
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null)
                        break;
                    switch (type)
                    {
                        case PreLogin: Send(PreLoginResponse()); break;
                        case Login7: HandleLogin(message); break;
                        case SqlBatch: HandleBatch(message); break;
                        case Rpc: HandleRpc(message); break;
                        case TransactionManager: HandleTransaction(message); break;
                        case Attention: Send(Done(0xFD, 0x20, 0)); break;
                        default: Send(ErrorAndDone(new SqlError(4002, "The incoming tabular data stream (TDS) protocol stream is incorrect."))); break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                _session.Close();
                _client.Close();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadExactly(body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] payload, byte type = TabularResult)
        {
            int max = _packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(max, payload.Length - offset);
                bool last = offset + chunk >= payload.Length;
                var packet = new byte[chunk + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                _stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
            _stream.Flush();
        }

        // ── PRELOGIN / LOGIN7 ───────────────────────────────────────────────

        private static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (NOT_SUP: no TLS at all), INSTOPT, THREADID, MARS (off).
            byte[][] values =
            {
                new byte[] { 16, 0, 0x10, 0x00, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                new byte[] { 0, 0, 0, 0 },
                new byte[] { 0x00 }
            };
            var w = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                w.WriteByte((byte)i);
                w.WriteByte((byte)(offset >> 8));
                w.WriteByte((byte)offset);
                w.WriteByte(0);
                w.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            w.WriteByte(0xFF);
            foreach (byte[] v in values)
                w.Write(v, 0, v.Length);
            return w.ToArray();
        }

        private void HandleLogin(byte[] m)
        {
            int packetSize = BitConverter.ToInt32(m, 8);
            string user = LoginString(m, 40);
            string password = LoginPassword(m, 44);
            string database = LoginString(m, 68);
            var tokens = new MemoryStream();
            try
            {
                _session.Login(user, password, database);
            }
            catch (SqlError e)
            {
                Send(ErrorAndDone(e));
                return;
            }
            if (packetSize >= 512 && packetSize <= 32767)
                _packetSize = packetSize;
            Write(tokens, EnvChange(1, _session.Database.Name, "master"));
            Write(tokens, EnvChange(7, Collation, new byte[0]));
            Write(tokens, Info(0xAB, 5701, 2, 0, "Changed database context to '" + _session.Database.Name + "'."));
            Write(tokens, LoginAck());
            Write(tokens, EnvChange(4, _packetSize.ToString(), "4096"));
            Write(tokens, Done(0xFD, 0, 0));
            Send(tokens.ToArray());
        }

        private static string LoginString(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at);
            int length = BitConverter.ToUInt16(m, at + 2);
            return Encoding.Unicode.GetString(m, offset, length * 2);
        }

        private static string LoginPassword(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at);
            int length = BitConverter.ToUInt16(m, at + 2) * 2;
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // LOGIN7 obscures the password: each byte nibble-swapped, then XOR 0xA5.
                int b = m[offset + i] ^ 0xA5;
                bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            return Encoding.Unicode.GetString(bytes);
        }

        private byte[] LoginAck()
        {
            var body = new MemoryStream();
            body.WriteByte(1); // SQL_TSQL
            body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4); // TDS 7.4, big-endian on the wire
            WriteBVarChar(body, "Microsoft SQL Server");
            // The server version bytes are fixed here, while SQL Server reports the version of the
            // build that is actually running.
            body.Write(new byte[] { 16, 0, 0x10, 0x00 }, 0, 4);
            return Token(0xAD, body.ToArray());
        }

        // ── Requests ────────────────────────────────────────────────────────

        private static int SkipAllHeaders(byte[] m)
        {
            // ALL_HEADERS starts with its own total length (DWORD).
            return m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;
        }

        private void HandleBatch(byte[] m)
        {
            int start = SkipAllHeaders(m);
            string sql = Encoding.Unicode.GetString(m, start, m.Length - start);
            Respond(sql, null, false);
        }

        private void HandleRpc(byte[] m)
        {
            var r = new Reader(m, SkipAllHeaders(m));
            int nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? ProcName(r.UShort()) : r.Chars(nameLength);
            r.UShort(); // option flags
            var values = new List<KeyValuePair<string, object>>();
            while (!r.End)
            {
                string name = r.Chars(r.Byte());
                r.Byte(); // status flags
                values.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
            }
            // Only sp_executesql is served, whether the client names it or sends procedure id 10;
            // SQL Server runs any stored procedure, but here every other name gets error 2812.
            if (!Names.Equal(procedure, "sp_executesql") || values.Count == 0)
            {
                Send(ErrorAndDone(new SqlError(2812, "Could not find stored procedure '" + procedure + "'.")));
                return;
            }
            // The first two RPC values are the statement text and the parameter declaration
            // string. The declaration is never parsed, so parameter types are taken from the wire
            // and never checked against it, which SQL Server does.
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            Respond((string)values[0].Value, parameters, true);
        }

        private static string ProcName(int id) => id == 10 ? "sp_executesql" : "proc#" + id;

        private void HandleTransaction(byte[] m)
        {
            var r = new Reader(m, SkipAllHeaders(m));
            int request = r.UShort();
            var tokens = new MemoryStream();
            byte[] descriptor = BitConverter.GetBytes((long)_session.TransactionId);
            try
            {
                // Only begin (5), commit (7) and rollback (8) are handled; SQL Server also
                // supports other transaction manager requests. A begin request also carries an
                // isolation level and a transaction name, and this code reads neither.
                switch (request)
                {
                    case 5:
                        _session.BeginTransaction();
                        descriptor = BitConverter.GetBytes((long)_session.TransactionId);
                        Write(tokens, EnvChange(8, descriptor, new byte[0]));
                        break;
                    case 7:
                        _session.Commit();
                        Write(tokens, EnvChange(9, new byte[0], descriptor));
                        break;
                    case 8:
                        _session.Rollback();
                        Write(tokens, EnvChange(10, new byte[0], descriptor));
                        break;
                    default:
                        throw new SqlError(3902, "The transaction request is not supported.");
                }
                Write(tokens, Done(0xFD, 0, 0));
                Send(tokens.ToArray());
            }
            catch (SqlError e)
            {
                Send(ErrorAndDone(e));
            }
        }

        /// <summary>Runs a batch and sends all it produced; an RPC ends with RETURNSTATUS and DONEPROC.</summary>
        private void Respond(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            var output = new Output();
            SqlError failure = null;
            try
            {
                _session.Execute(sql, parameters, output);
            }
            catch (SqlError e)
            {
                failure = e;
            }
            var tokens = new MemoryStream();
            byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
            foreach (object item in output.Items)
            {
                if (item is ResultSet rs)
                {
                    WriteResultSet(tokens, rs);
                    Write(tokens, Done(doneToken, 0x11, rs.Rows.Count));
                }
                else if (item is Message msg)
                    Write(tokens, Info(msg.Class > 10 ? (byte)0xAA : (byte)0xAB, msg.Number, msg.State, msg.Class, msg.Text));
                else if (item is RowCount rc)
                    Write(tokens, Done(doneToken, (ushort)(rc.Counted ? 0x11 : 0x01), rc.Count));
            }
            if (failure != null)
                Write(tokens, Info(0xAA, failure.Number, failure.State, failure.Class, failure.Message));
            if (rpc)
            {
                Write(tokens, Token(0x79, BitConverter.GetBytes(failure == null ? 0 : 1), false));
                Write(tokens, Done(0xFE, (ushort)(failure == null ? 0 : 0x02), 0));
            }
            else
                Write(tokens, Done(0xFD, (ushort)(failure == null ? 0 : 0x02), 0));
            Send(tokens.ToArray());
        }

        // ── Tokens ──────────────────────────────────────────────────────────

        private static void Write(MemoryStream s, byte[] token) => s.Write(token, 0, token.Length);

        private static byte[] Token(byte type, byte[] body, bool withLength = true)
        {
            var s = new MemoryStream();
            s.WriteByte(type);
            if (withLength)
            {
                s.WriteByte((byte)body.Length);
                s.WriteByte((byte)(body.Length >> 8));
            }
            s.Write(body, 0, body.Length);
            return s.ToArray();
        }

        private static byte[] Done(byte type, ushort status, long count)
        {
            var s = new MemoryStream();
            s.WriteByte(type);
            s.Write(BitConverter.GetBytes(status), 0, 2);
            // Every DONE token carries the same current-command value. SQL Server instead reports
            // the command that produced each DONE.
            s.Write(BitConverter.GetBytes((ushort)0xC1), 0, 2);
            s.Write(BitConverter.GetBytes(count), 0, 8);
            return s.ToArray();
        }

        private static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new MemoryStream();
            body.WriteByte(type);
            WriteBVarChar(body, newValue);
            WriteBVarChar(body, oldValue);
            return Token(0xE3, body.ToArray());
        }

        private static byte[] EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new MemoryStream();
            body.WriteByte(type);
            body.WriteByte((byte)newValue.Length);
            body.Write(newValue, 0, newValue.Length);
            body.WriteByte((byte)oldValue.Length);
            body.Write(oldValue, 0, oldValue.Length);
            return Token(0xE3, body.ToArray());
        }

        private byte[] Info(byte token, int number, byte state, byte cls, string text)
        {
            var body = new MemoryStream();
            body.Write(BitConverter.GetBytes(number), 0, 4);
            body.WriteByte(state);
            body.WriteByte(cls);
            byte[] msg = Encoding.Unicode.GetBytes(text);
            body.Write(BitConverter.GetBytes((ushort)text.Length), 0, 2);
            body.Write(msg, 0, msg.Length);
            WriteBVarChar(body, _engine.State.ServerName);
            WriteBVarChar(body, "");
            // The procedure name is always empty and the line number is always 1, while SQL Server
            // reports where the message actually arose.
            body.Write(BitConverter.GetBytes(1), 0, 4);
            return Token(token, body.ToArray());
        }

        private byte[] ErrorAndDone(SqlError e)
        {
            var s = new MemoryStream();
            Write(s, Info(0xAA, e.Number, e.State, e.Class, e.Message));
            Write(s, Done(0xFD, 0x02, 0));
            return s.ToArray();
        }

        private static void WriteBVarChar(Stream s, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value ?? "");
            s.WriteByte((byte)(bytes.Length / 2));
            s.Write(bytes, 0, bytes.Length);
        }

        private static void WriteResultSet(MemoryStream s, ResultSet rs)
        {
            s.WriteByte(0x81);
            s.Write(BitConverter.GetBytes((ushort)rs.Columns.Count), 0, 2);
            foreach (ResultColumn c in rs.Columns)
            {
                s.Write(BitConverter.GetBytes(0), 0, 4);                 // user type
                // Every column is described as nullable whatever its real nullability, and every
                // string or binary column goes out as a MAX type. SQL Server sends each column's
                // declared nullability, type and length.
                s.Write(BitConverter.GetBytes((ushort)0x0009), 0, 2);    // nullable, updateable unknown
                WriteTypeInfo(s, c.Type);
                WriteBVarChar(s, c.Name);
            }
            foreach (object[] row in rs.Rows)
            {
                s.WriteByte(0xD1);
                for (int i = 0; i < rs.Columns.Count; i++)
                    WriteValue(s, rs.Columns[i].Type, row[i]);
            }
        }

        /// <summary>The wire type a column goes out as: the seven kinds the program reads.</summary>
        private static char Wire(SqlType t)
        {
            if (t.IsString) return 'S';
            if (t.IsBinary) return 'B';
            // Narrower types are widened on the wire. smallint and tinyint go as 4-byte INTN,
            // date, datetime2 and smalldatetime go as 8-byte DATETIMN, and every other non-string,
            // non-binary type goes as 8-byte FLTN. SQL Server describes each of these with its own
            // wire type and length.
            switch (t.Name)
            {
                case "int": case "smallint": case "tinyint": return 'I';
                case "bigint": return 'L';
                case "bit": return 'b';
                case "datetime": case "datetime2": case "date": case "smalldatetime": return 'D';
                default: return 'F';
            }
        }

        private static void WriteTypeInfo(MemoryStream s, SqlType t)
        {
            switch (Wire(t))
            {
                case 'S':
                    s.WriteByte(0xE7);
                    s.Write(BitConverter.GetBytes((ushort)0xFFFF), 0, 2);
                    s.Write(Collation, 0, Collation.Length);
                    break;
                case 'B':
                    s.WriteByte(0xA5);
                    s.Write(BitConverter.GetBytes((ushort)0xFFFF), 0, 2);
                    break;
                case 'I': s.WriteByte(0x26); s.WriteByte(4); break;
                case 'L': s.WriteByte(0x26); s.WriteByte(8); break;
                case 'b': s.WriteByte(0x68); s.WriteByte(1); break;
                case 'D': s.WriteByte(0x6F); s.WriteByte(8); break;
                default: s.WriteByte(0x6D); s.WriteByte(8); break;
            }
        }

        private static void WriteValue(MemoryStream s, SqlType t, object v)
        {
            char wire = Wire(t);
            if (wire == 'S' || wire == 'B')
            {
                // Strings and binaries go as PLP (MAX) so no length ever needs checking.
                if (v == null)
                {
                    s.Write(BitConverter.GetBytes(ulong.MaxValue), 0, 8);
                    return;
                }
                byte[] bytes = wire == 'S' ? Encoding.Unicode.GetBytes(Values.ToText(v)) : (byte[])v;
                s.Write(BitConverter.GetBytes((ulong)bytes.Length), 0, 8);
                if (bytes.Length > 0)
                {
                    s.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    s.Write(bytes, 0, bytes.Length);
                }
                s.Write(BitConverter.GetBytes(0), 0, 4);
                return;
            }
            if (v == null)
            {
                s.WriteByte(0);
                return;
            }
            switch (wire)
            {
                case 'I': s.WriteByte(4); s.Write(BitConverter.GetBytes(Convert.ToInt32(v)), 0, 4); break;
                case 'L': s.WriteByte(8); s.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, 8); break;
                case 'b': s.WriteByte(1); s.WriteByte((byte)(Values.ToBool(v) ? 1 : 0)); break;
                case 'D':
                    DateTime d = Convert.ToDateTime(v);
                    TimeSpan since = d - new DateTime(1900, 1, 1);
                    s.WriteByte(8);
                    s.Write(BitConverter.GetBytes(since.Days), 0, 4);
                    s.Write(BitConverter.GetBytes((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 0.3)), 0, 4);
                    break;
                default: s.WriteByte(8); s.Write(BitConverter.GetBytes(Convert.ToDouble(v)), 0, 8); break;
            }
        }

        /// <summary>Reads RPC parameter values in the types SqlClient sends.</summary>
        private sealed class Reader
        {
            private readonly byte[] _m;
            private int _at;

            public Reader(byte[] m, int at)
            {
                _m = m;
                _at = at;
            }

            public bool End => _at >= _m.Length;
            public byte Byte() => _m[_at++];

            public int UShort()
            {
                int v = BitConverter.ToUInt16(_m, _at);
                _at += 2;
                return v;
            }

            private byte[] Bytes(int n)
            {
                var b = new byte[n];
                Buffer.BlockCopy(_m, _at, b, 0, n);
                _at += n;
                return b;
            }

            public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

            public object TypedValue()
            {
                byte type = Byte();
                // Only these six parameter types are read. Any other type fails the whole RPC with
                // error 8016, while SQL Server accepts the full set of TDS parameter types.
                switch (type)
                {
                    case 0x26: // INTN
                    {
                        Byte();
                        int len = Byte();
                        if (len == 0) return null;
                        byte[] b = Bytes(len);
                        return len == 8 ? (object)BitConverter.ToInt64(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : len == 2 ? (int)BitConverter.ToInt16(b, 0) : (int)b[0];
                    }
                    case 0x68: // BITN
                    {
                        Byte();
                        return Byte() == 0 ? null : (object)(Byte() != 0);
                    }
                    case 0x6D: // FLTN
                    {
                        Byte();
                        int len = Byte();
                        if (len == 0) return null;
                        byte[] b = Bytes(len);
                        return len == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
                    }
                    case 0x6F: // DATETIMN
                    {
                        Byte();
                        int len = Byte();
                        if (len == 0) return null;
                        byte[] b = Bytes(len);
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3);
                    }
                    case 0xE7: // NVARCHAR
                    {
                        int max = UShort();
                        Bytes(5);
                        byte[] b = max == 0xFFFF ? Plp() : ShortValue();
                        if (b == null) return null;
                        return Encoding.Unicode.GetString(b);
                    }
                    case 0xA5: // BIGVARBINARY
                    {
                        int max = UShort();
                        return max == 0xFFFF ? Plp() : ShortValue();
                    }
                    default:
                        throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
                }
            }

            private byte[] ShortValue()
            {
                int len = UShort();
                return len == 0xFFFF ? null : Bytes(len);
            }

            private byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(_m, _at);
                _at += 8;
                if (total == ulong.MaxValue) return null;
                var data = new MemoryStream();
                while (true)
                {
                    int chunk = BitConverter.ToInt32(_m, _at);
                    _at += 4;
                    if (chunk == 0) break;
                    data.Write(_m, _at, chunk);
                    _at += chunk;
                }
                return data.ToArray();
            }
        }
    }
}
