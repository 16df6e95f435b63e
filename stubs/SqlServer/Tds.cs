// SQL Server stand-in: the TDS 7.4 protocol that SqlClient speaks. Replaces SQL Server's network side for one
// client connection: PRELOGIN (no encryption), LOGIN7 with Integrated Security (SSPI tokens relayed to
// NegotiateAuthentication), SQL batches, RPCs (sp_executesql with its parameters), and the answers as
// COLMETADATA/ROW/DONE tokens, or ERROR tokens so that SqlClient raises SqlException.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServer
{
    sealed class TdsSession
    {
        const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, Login7 = 0x10, Sspi = 0x11, Prelogin = 0x12;
        const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        readonly TcpClient client;
        readonly Catalog catalog;
        NetworkStream stream;
        int packetSize = 4096;
        byte packetId;
        SqlEngine engine;

        public TdsSession(TcpClient client, Catalog catalog)
        {
            this.client = client;
            this.catalog = catalog;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    stream = client.GetStream();
                    if (!Login())
                    {
                        return;
                    }
                    while (true)
                    {
                        (byte type, byte[] data) = ReadMessage();
                        if (data == null)
                        {
                            return;
                        }
                        if (type == SqlBatch)
                        {
                            // The ALL_HEADERS block is skipped without being read, so a
                            // transaction descriptor sent with the batch has no effect here,
                            // whereas SQL Server uses it to place the batch in the client's
                            // transaction.
                            int start = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
                            Execute(Encoding.Unicode.GetString(data, start, data.Length - start), null, false);
                        }
                        else if (type == Rpc)
                        {
                            ExecuteRpc(data);
                        }
                        else if (type == Attention)
                        {
                            Tokens w = new Tokens();
                            w.Done(TokenDone, DoneAttention, 0, 0);
                            Send(w.ToArray());
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                engine?.Dispose();
            }
        }

        (byte, byte[]) ReadMessage()
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                try
                {
                    stream.ReadExactly(header);
                    byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                    stream.ReadExactly(body);
                    payload.Write(body);
                }
                catch (EndOfStreamException)
                {
                    return (0, null);
                }
                if ((header[1] & 1) != 0)
                {
                    return (header[0], payload.ToArray());
                }
            }
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + length == payload.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = ++packetId;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < payload.Length);
        }

        bool Login()
        {
            (byte type, byte[] data) = ReadMessage();
            if (type != Prelogin)
            {
                return false;
            }
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then their data.
            byte[] prelogin =
            {
                0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                16, 0, 0x10, 0x00, 0, 0, 2, 0, 0
            };
            Send(prelogin);

            (type, data) = ReadMessage();
            if (type != Login7)
            {
                return false;
            }
            packetSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)), 512, 32767);
            bool integrated = (data[25] & 0x80) != 0;
            string database = LoginString(data, 68);
            int sspiOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(78));
            int sspiLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(80));
            if (sspiLength == 0xFFFF)
            {
                sspiLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(90));
            }

            string login = integrated ? Authenticate(data.AsSpan(sspiOffset, sspiLength).ToArray()) : null;
            Tokens w = new Tokens();
            try
            {
                // Only Integrated Security can succeed in this stub, and a name and password are
                // never checked; SQL Server in mixed mode also accepts SQL logins.
                if (login == null)
                {
                    throw new SqlError(18456, 14, integrated
                        ? "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication."
                        : "Login failed for user '" + LoginString(data, 40) + "'. Only Windows logins are accepted.");
                }
                // An empty database name falls back to master here, whereas SQL Server uses the
                // login's default database.
                engine = new SqlEngine(catalog, login, database.Length == 0 ? "master" : database);
            }
            catch (SqlError e)
            {
                w.Error(e);
                if (e.Number == 4060)
                {
                    w.Error(new SqlError(18456, 14, "Login failed for user '" + login + "'."));
                }
                w.Done(TokenDone, DoneError, 0, 0);
                Send(w.ToArray());
                Console.WriteLine("login refused: " + (login ?? "(not authenticated)") + ": " + e.Message);
                return false;
            }
            Console.WriteLine("login " + login + " to " + engine.Database);
            w.EnvChange(1, engine.Database, "master");
            w.EnvChangeCollation();
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(TokenDone, 0, 0, 0);
            Send(w.ToArray());
            return true;
        }

        static string LoginString(byte[] login, int field)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(field));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(field + 2));
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        // Relays the SSPI tokens until NegotiateAuthentication has authenticated the client; returns its name.
        string Authenticate(byte[] token)
        {
            using (NegotiateAuthentication authentication = catalog.NewAuthentication())
            {
                while (true)
                {
                    byte[] reply = authentication.GetOutgoingBlob(token, out NegotiateAuthenticationStatusCode status);
                    if (status == NegotiateAuthenticationStatusCode.Completed)
                    {
                        return authentication.RemoteIdentity.Name;
                    }
                    if (status != NegotiateAuthenticationStatusCode.ContinueNeeded)
                    {
                        Console.WriteLine("authentication failed: " + status);
                        return null;
                    }
                    Tokens w = new Tokens();
                    w.Sspi(reply);
                    Send(w.ToArray());
                    (byte type, byte[] data) = ReadMessage();
                    if (type != Sspi)
                    {
                        return null;
                    }
                    token = data;
                }
            }
        }

        // An RPC: sp_executesql runs its statement with the parameters that follow; any other procedure is
        // run as EXEC name @p1, @p2, ...
        void ExecuteRpc(byte[] data)
        {
            Reader r = new Reader(data, (int)BinaryPrimitives.ReadUInt32LittleEndian(data));
            ushort nameLength = r.UInt16();
            // Of the procedures that SqlClient names by ID, only ID 10 (sp_executesql) is
            // recognized here; any other ID becomes "?", while SQL Server runs each of its
            // well-known procedures such as sp_prepexec.
            string procedure = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UInt16();
            List<(string, object)> arguments = new List<(string, object)>();
            try
            {
                while (!r.End)
                {
                    string name = r.Chars(r.Byte());
                    // The status flags are skipped, so output parameters are treated as inputs and
                    // no RETURNVALUE token is ever sent; SQL Server returns their values to the
                    // client.
                    r.Byte();
                    arguments.Add((name, r.Value()));
                }
            }
            catch (NotSupportedException e)
            {
                Execute(null, null, true, new SqlError(8016, 16, e.Message));
                return;
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            string sql;
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = (string)arguments[0].Item2;
                // The declaration string in the second argument is never parsed, and values keep
                // the types they arrived with; SQL Server checks each parameter against the
                // declaration and converts it to the declared type.
                for (int i = 2; i < arguments.Count; i++)
                {
                    parameters[arguments[i].Item1.ToLowerInvariant()] = arguments[i].Item2;
                }
            }
            else
            {
                List<string> names = new List<string>();
                for (int i = 0; i < arguments.Count; i++)
                {
                    string name = arguments[i].Item1.Length > 0 ? arguments[i].Item1.ToLowerInvariant() : "@p" + i;
                    parameters[name] = arguments[i].Item2;
                    names.Add(name);
                }
                sql = "EXEC " + procedure + " " + string.Join(", ", names);
            }
            Execute(sql, parameters, true);
        }

        // Runs a batch and answers with each statement's tokens. A statement's DONE is written once it is
        // known whether more follow.
        void Execute(string sql, Dictionary<string, object> parameters, bool rpc, SqlError error = null)
        {
            Tokens w = new Tokens();
            byte doneToken = rpc ? TokenDoneInProc : TokenDone;
            Result pending = null;
            void WriteDone(Result result, ushort more)
            {
                ushort status = (ushort)(more | (result.Count >= 0 ? DoneCount : 0));
                w.Done(doneToken, status, result.Command, Math.Max(0, result.Count));
            }
            try
            {
                if (error != null)
                {
                    throw error;
                }
                engine.Execute(sql, parameters, result =>
                {
                    if (pending != null)
                    {
                        WriteDone(pending, DoneMore);
                    }
                    if (result.Columns != null)
                    {
                        w.ColumnMetadata(result.Columns, result.Rows);
                        foreach (object[] row in result.Rows)
                        {
                            w.Row(result.Columns, row);
                        }
                    }
                    pending = result;
                });
                if (rpc)
                {
                    if (pending != null)
                    {
                        WriteDone(pending, DoneMore);
                    }
                    // The return status is always 0 here, whereas SQL Server sends the value that
                    // the procedure returned.
                    w.ReturnStatus(0);
                    w.Done(TokenDoneProc, 0, 0, 0);
                }
                else
                {
                    WriteDone(pending ?? new Result(), 0);
                }
            }
            catch (SqlError e)
            {
                if (pending != null)
                {
                    WriteDone(pending, DoneMore);
                }
                w.Error(e);
                w.Done(rpc ? TokenDoneProc : TokenDone, DoneError, 0, 0);
            }
            Send(w.ToArray());
        }

        // Reads the parameters of an RPC request.
        sealed class Reader
        {
            readonly byte[] data;
            int position;

            public Reader(byte[] data, int position)
            {
                this.data = data;
                this.position = position;
            }

            public bool End => position >= data.Length;

            public byte Byte() => data[position++];

            public ushort UInt16()
            {
                position += 2;
                return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position - 2));
            }

            public uint UInt32()
            {
                position += 4;
                return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position - 4));
            }

            public byte[] Bytes(int count)
            {
                position += count;
                return data.AsSpan(position - count, count).ToArray();
            }

            public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

            // A parameter's TYPE_INFO and value, as a long, bool, double, decimal, DateTime, string, byte[] or null.
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x68: // BITN
                    case 0x6D: // FLTN
                    case 0x6E: // MONEYN
                    case 0x6F: // DATETIMN
                    case 0x24: // GUID
                    {
                        Byte();
                        byte[] v = Bytes(Byte());
                        if (v.Length == 0)
                        {
                            return null;
                        }
                        switch (type)
                        {
                            case 0x26:
                                return v.Length == 1 ? v[0] : v.Length == 2 ? BinaryPrimitives.ReadInt16LittleEndian(v)
                                    : v.Length == 4 ? (long)BinaryPrimitives.ReadInt32LittleEndian(v) : BinaryPrimitives.ReadInt64LittleEndian(v);
                            case 0x68:
                                return v[0] != 0;
                            case 0x6D:
                                return v.Length == 4 ? (double)BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                            case 0x6E:
                                return (v.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(v)
                                    : ((long)BinaryPrimitives.ReadInt32LittleEndian(v) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(4))) / 10000m;
                            case 0x6F:
                                return v.Length == 4
                                    ? Epoch.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(v)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(2)))
                                    : Epoch.AddDays(BinaryPrimitives.ReadInt32LittleEndian(v)).AddTicks(BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(4)) * 100000L / 3);
                            default:
                                return new Guid(v).ToString();
                        }
                    }
                    case 0x6A: // DECIMALN
                    case 0x6C: // NUMERICN
                    {
                        Byte();
                        Byte();
                        byte scale = Byte();
                        byte[] v = Bytes(Byte());
                        if (v.Length == 0)
                        {
                            return null;
                        }
                        decimal value = (decimal)new BigInteger(v.AsSpan(1), true);
                        for (int i = 0; i < scale; i++)
                        {
                            value /= 10;
                        }
                        return v[0] == 1 ? value : -value;
                    }
                    case 0x28: // DATEN
                    case 0x2A: // DATETIME2N
                    {
                        byte scale = type == 0x2A ? Byte() : (byte)0;
                        byte[] v = Bytes(Byte());
                        if (v.Length == 0)
                        {
                            return null;
                        }
                        int days = v[^3] | v[^2] << 8 | v[^1] << 16;
                        long time = 0;
                        for (int i = v.Length - 4; i >= 0; i--)
                        {
                            time = time << 8 | v[i];
                        }
                        for (int i = scale; i < 7; i++)
                        {
                            time *= 10;
                        }
                        return DateTime.MinValue.AddDays(days).AddTicks(time);
                    }
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                    case 0xA7: // BIGVARCHAR
                    case 0xAF: // BIGCHAR
                    case 0xA5: // BIGVARBINARY
                    case 0xAD: // BIGBINARY
                    {
                        ushort max = UInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        if (text)
                        {
                            Bytes(5);
                        }
                        byte[] v = max == 0xFFFF ? Plp() : Counted(UInt16(), 0xFFFF);
                        return v == null || !text ? v : type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
                    }
                    case 0x63: // NTEXT
                    case 0x23: // TEXT
                    case 0x22: // IMAGE
                    {
                        UInt32();
                        if (type != 0x22)
                        {
                            Bytes(5);
                        }
                        byte[] v = Counted(UInt32(), 0xFFFFFFFF);
                        return v == null || type == 0x22 ? v : type == 0x63 ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
                    }
                    default:
                        // Parameters of other types, such as time, datetimeoffset, sql_variant or
                        // table-valued parameters, end in error 8016 in this stub, though SQL
                        // Server accepts them.
                        throw new NotSupportedException("The parameter type 0x" + type.ToString("X2") + " is not supported.");
                }
            }

            byte[] Counted(uint length, uint nullLength) => length == nullLength ? null : Bytes((int)length);

            byte[] Plp()
            {
                position += 8;
                if (BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(position - 8)) == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream value = new MemoryStream();
                for (uint chunk = UInt32(); chunk != 0; chunk = UInt32())
                {
                    value.Write(Bytes((int)chunk));
                }
                return value.ToArray();
            }
        }

        // Writes the tokens of an answer.
        sealed class Tokens
        {
            readonly MemoryStream buffer = new MemoryStream();
            readonly BinaryWriter w;

            public Tokens()
            {
                w = new BinaryWriter(buffer, Encoding.Unicode);
            }

            public byte[] ToArray() => buffer.ToArray();

            void BVarChar(string s)
            {
                w.Write((byte)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }

            void UsVarChar(string s)
            {
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }

            // Writes a token whose body is preceded by its USHORT length.
            void Sized(byte token, Action body)
            {
                w.Write(token);
                long start = buffer.Position;
                w.Write((ushort)0);
                body();
                long end = buffer.Position;
                buffer.Position = start;
                w.Write((ushort)(end - start - 2));
                buffer.Position = end;
            }

            public void EnvChange(byte type, string value, string old) => Sized(0xE3, () =>
            {
                w.Write(type);
                BVarChar(value);
                BVarChar(old);
            });

            public void EnvChangeCollation() => Sized(0xE3, () =>
            {
                w.Write((byte)7);
                w.Write((byte)Collation.Length);
                w.Write(Collation);
                w.Write((byte)0);
            });

            /// <summary>
            /// The product name and version in LoginAck are fixed here, while SQL Server reports
            /// its own build.
            /// </summary>
            public void LoginAck() => Sized(0xAD, () =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar("Microsoft SQL Server");
                w.Write(new byte[] { 11, 0, 0x0B, 0xB8 });
            });

            public void Sspi(byte[] token)
            {
                w.Write((byte)0xED);
                w.Write((ushort)token.Length);
                w.Write(token);
            }

            public void Error(SqlError e) => Sized(0xAA, () =>
            {
                w.Write(e.Number);
                // The state is always 1, the procedure name is always empty and the line number is
                // always 1, while SQL Server fills these in from the failing statement.
                w.Write((byte)1);
                w.Write(e.Severity);
                UsVarChar(e.Message);
                BVarChar(Environment.MachineName);
                BVarChar("");
                w.Write(1);
            });

            public void Done(byte token, ushort status, ushort command, long count)
            {
                w.Write(token);
                w.Write(status);
                w.Write(command);
                w.Write(count);
            }

            public void ReturnStatus(int value)
            {
                w.Write((byte)0x79);
                w.Write(value);
            }

            // Strings and binaries longer than 8000 bytes, and ntext or (max) columns, go as PLP (max) values.
            static bool IsMax(Column column, List<object[]> rows, int index)
            {
                // The max form is chosen from the rows being sent rather than from a declared
                // column type, so the same column can be sent in either form from one result to
                // the next; SQL Server decides it from the column's definition.
                return column.Type == SqlType.NText || (column.Type == SqlType.VarBinary || column.Type == SqlType.NVarChar) &&
                    rows.Exists(r => r[index] is string s && s.Length > 4000 || r[index] is byte[] b && b.Length > 8000);
            }

            readonly List<bool> max = new List<bool>();

            public void ColumnMetadata(List<Column> columns, List<object[]> rows)
            {
                w.Write((byte)0x81);
                w.Write((ushort)columns.Count);
                max.Clear();
                for (int i = 0; i < columns.Count; i++)
                {
                    Column column = columns[i];
                    max.Add(IsMax(column, rows, i));
                    w.Write(0u);
                    // Every column is reported with user type 0 and the same flags, whatever its
                    // definition, unlike SQL Server, which reports each column's own nullability
                    // and updatability.
                    w.Write((ushort)0x0009);    // nullable, read/write unknown
                    switch (column.Type)
                    {
                        case SqlType.Int:
                        case SqlType.BigInt:
                        case SqlType.SmallInt:
                        case SqlType.TinyInt:
                            w.Write((byte)0x26);
                            w.Write((byte)Size(column.Type));
                            break;
                        case SqlType.Bit:
                            w.Write((byte)0x68);
                            w.Write((byte)1);
                            break;
                        case SqlType.Float:
                            w.Write((byte)0x6D);
                            w.Write((byte)8);
                            break;
                        case SqlType.DateTime:
                            w.Write((byte)0x6F);
                            w.Write((byte)8);
                            break;
                        case SqlType.VarBinary:
                            w.Write((byte)0xA5);
                            w.Write((ushort)(max[i] ? 0xFFFF : 8000));
                            break;
                        default:
                            w.Write((byte)0xE7);
                            w.Write((ushort)(max[i] ? 0xFFFF : 8000));
                            w.Write(Collation);
                            break;
                    }
                    BVarChar(column.Name);
                }
            }

            static int Size(SqlType type) => type == SqlType.BigInt ? 8 : type == SqlType.Int ? 4 : type == SqlType.SmallInt ? 2 : 1;

            public void Row(List<Column> columns, object[] row)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    object value = row[i];
                    switch (columns[i].Type)
                    {
                        case SqlType.Int:
                        case SqlType.BigInt:
                        case SqlType.SmallInt:
                        case SqlType.TinyInt:
                            int size = Size(columns[i].Type);
                            w.Write((byte)(value == null ? 0 : size));
                            if (value != null)
                            {
                                w.Write(BitConverter.GetBytes((long)value), 0, size);
                            }
                            break;
                        case SqlType.Bit:
                            w.Write((byte)(value == null ? 0 : 1));
                            if (value != null)
                            {
                                w.Write((bool)value);
                            }
                            break;
                        case SqlType.Float:
                            w.Write((byte)(value == null ? 0 : 8));
                            if (value != null)
                            {
                                w.Write((double)value);
                            }
                            break;
                        case SqlType.DateTime:
                            w.Write((byte)(value == null ? 0 : 8));
                            if (value != null)
                            {
                                DateTime t = (DateTime)value;
                                int days = (t.Date - Epoch).Days;
                                long ticks = (long)Math.Round(t.TimeOfDay.Ticks * 3 / 100000.0);
                                if (ticks >= 300L * 86400)
                                {
                                    days++;
                                    ticks = 0;
                                }
                                w.Write(days);
                                w.Write((uint)ticks);
                            }
                            break;
                        default:
                            byte[] bytes = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                            if (max[i])
                            {
                                w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                                if (bytes != null)
                                {
                                    if (bytes.Length > 0)
                                    {
                                        w.Write(bytes.Length);
                                        w.Write(bytes);
                                    }
                                    w.Write(0);
                                }
                            }
                            else
                            {
                                w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                                if (bytes != null)
                                {
                                    w.Write(bytes);
                                }
                            }
                            break;
                    }
                }
            }
        }
    }
}
