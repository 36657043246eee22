// Stand-in for SQL Server, for tests and local runs only: the TDS wire layer (packets, tokens, data types).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>The column types the stand-in sends.</summary>
public enum SqlType { Int, BigInt, Bit, Float, Decimal, NVarChar, Guid, DateTime, VarBinary }

/// <summary>One column of a result set.</summary>
public sealed record Column(string Name, SqlType Type);

/// <summary>A result set: columns and rows of values (null, int, long, bool, double, decimal, string, Guid, DateTime, byte[]).</summary>
public sealed class ResultSet(params Column[] columns)
{
    public Column[] Columns { get; } = columns;
    public List<object?[]> Rows { get; } = [];
    public ResultSet Add(params object?[] row) { Rows.Add(row); return this; }
}

/// <summary>A request read from the client: a SQL batch or an RPC (sp_executesql).</summary>
public sealed record TdsRequest(byte Type, bool ResetConnection, byte[] Payload);

/// <summary>Reads and writes TDS packets on one connection.</summary>
public sealed class TdsConnection(NetworkStream stream, Socket socket)
{
    private const int PacketSize = 4096;
    private readonly MemoryStream _out = new();
    private byte _packetId;

    /// <summary>Reads one whole message (packets up to EOM); null when the client has gone.</summary>
    public TdsRequest? Read()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        bool reset = false, first = true;
        while (true)
        {
            if (!ReadExactly(header)) return null;
            if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; first = false; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            if (!ReadExactly(body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return new TdsRequest(type, reset, payload.ToArray());
        }
    }

    /// <summary>True when the client has sent an attention (cancel); the packet is consumed.</summary>
    public bool AttentionPending()
    {
        if (socket.Available < 8) return false;
        var request = Read();
        return request is null || request.Type == 0x06;
    }

    private bool ReadExactly(byte[] buffer)
    {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>Sends what is buffered as packets of type 4; the last one ends the message when <paramref name="end"/>.</summary>
    public void Flush(bool end)
    {
        var data = _out.ToArray();
        _out.SetLength(0);
        var offset = 0;
        do
        {
            var chunk = Math.Min(PacketSize - 8, data.Length - offset);
            var last = offset + chunk >= data.Length;
            var packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last && end ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 52);
            packet[6] = ++_packetId;
            data.AsSpan(offset, chunk).CopyTo(packet.AsSpan(8));
            stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
        stream.Flush();
    }

    // ── token writing ──────────────────────────────────────────────────────────────────────

    public void Raw(ReadOnlySpan<byte> bytes) => _out.Write(bytes);
    private void U8(int v) => _out.WriteByte((byte)v);
    private void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _out.Write(b); }
    private void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _out.Write(b); }
    private void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _out.Write(b); }
    private void BVarChar(string s) { U8(s.Length); _out.Write(Encoding.Unicode.GetBytes(s)); }
    private void UsVarChar(string s) { U16(s.Length); _out.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>A token whose body is built separately because it starts with its own length.</summary>
    private void Sized(byte token, Action<TdsConnection> body)
    {
        var outer = _out.ToArray();
        _out.SetLength(0);
        body(this);
        var inner = _out.ToArray();
        _out.SetLength(0);
        _out.Write(outer);
        U8(token);
        U16(inner.Length);
        _out.Write(inner);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
        => Sized(0xE3, w => { w.U8(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChangeCollation()
        => Sized(0xE3, w => { w.U8(7); w.U8(Collation.Length); w.Raw(Collation); w.U8(0); });

    public void EnvChangeResetAck() => Sized(0xE3, w => { w.U8(18); w.U8(0); w.U8(0); });

    public void LoginAck(string program, int major, int minor, int build)
        => Sized(0xAD, w =>
        {
            w.U8(1);
            w.Raw([0x74, 0x00, 0x00, 0x04]);
            w.BVarChar(program);
            w.Raw([(byte)major, (byte)minor, (byte)(build >> 8), (byte)build]);
        });

    /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
    public void Message(bool error, int number, byte severity, string text, string server, byte state = 1)
        => Sized(error ? (byte)0xAA : (byte)0xAB, w =>
        {
            w.I32(number);
            w.U8(state);
            w.U8(severity);
            w.UsVarChar(text.Length > 4000 ? text[..4000] : text);
            w.BVarChar(server);
            w.BVarChar(string.Empty);
            w.I32(1);
        });

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, int status, long rows, int command = 0xC1)
    {
        U8(token);
        U16(status);
        U16(command);
        I64(rows);
    }

    public void ReturnStatus(int value) { U8(0x79); I32(value); }

    public void Result(ResultSet set)
    {
        U8(0x81);
        U16(set.Columns.Length);
        foreach (var column in set.Columns)
        {
            // Every column is flagged nullable whatever its values, unlike SQL Server, which
            // reports each column's real nullability.
            I32(0);
            U16(0x0001); // nullable
            switch (column.Type)
            {
                case SqlType.Int: U8(0x26); U8(4); break;
                case SqlType.BigInt: U8(0x26); U8(8); break;
                case SqlType.Bit: U8(0x68); U8(1); break;
                case SqlType.Float: U8(0x6D); U8(8); break;
                case SqlType.Decimal: U8(0x6C); U8(17); U8(38); U8(0); break;
                case SqlType.Guid: U8(0x24); U8(16); break;
                case SqlType.DateTime: U8(0x6F); U8(8); break;
                case SqlType.NVarChar: U8(0xE7); U16(8000); Raw(Collation); break;
                case SqlType.VarBinary: U8(0xA5); U16(8000); break;
            }
            BVarChar(column.Name);
        }
        foreach (var row in set.Rows)
        {
            U8(0xD1);
            for (var i = 0; i < set.Columns.Length; i++)
                Value(set.Columns[i].Type, row[i]);
        }
    }

    private void Value(SqlType type, object? value)
    {
        if (value is null or DBNull)
        {
            if (type is SqlType.NVarChar or SqlType.VarBinary) U16(0xFFFF); else U8(0);
            return;
        }
        switch (type)
        {
            case SqlType.Int: U8(4); I32(Convert.ToInt32(value)); break;
            case SqlType.BigInt: U8(8); I64(Convert.ToInt64(value)); break;
            case SqlType.Bit: U8(1); U8(Convert.ToBoolean(value) ? 1 : 0); break;
            case SqlType.Float: U8(8); I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value))); break;
            case SqlType.Guid: U8(16); Raw(((Guid)value).ToByteArray()); break;
            case SqlType.Decimal:
            {
                // Any fraction is dropped and every decimal goes out with precision 38 and scale
                // 0, unlike SQL Server, which sends the column's own precision and scale and keeps
                // the fraction.
                var d = decimal.Truncate(Convert.ToDecimal(value));
                U8(17);
                U8(d < 0 ? 0 : 1);
                var magnitude = (System.Numerics.BigInteger)Math.Abs(d);
                var bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                Raw(bytes);
                break;
            }
            case SqlType.DateTime:
            {
                var t = (DateTime)value;
                U8(8);
                I32((t.Date - new DateTime(1900, 1, 1)).Days);
                I32((int)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                break;
            }
            case SqlType.NVarChar:
            {
                var s = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                if (s.Length > 4000) s = s[..4000];
                U16(s.Length * 2);
                Raw(Encoding.Unicode.GetBytes(s));
                break;
            }
            case SqlType.VarBinary:
            {
                var b = (byte[])value;
                U16(b.Length);
                Raw(b);
                break;
            }
        }
    }
}

/// <summary>Reads the client's request bodies: LOGIN7, SQL batch and RPC parameters.</summary>
public sealed class TdsReader(byte[] data, int position = 0)
{
    public int Position { get; set; } = position;
    public bool AtEnd => Position >= data.Length;
    public byte U8() => data[Position++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Bytes(int n) { var b = data.AsSpan(Position, n).ToArray(); Position += n; return b; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>Skips ALL_HEADERS (TDS 7.2+) at the start of a batch or RPC.</summary>
    public void SkipAllHeaders()
    {
        var total = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position));
        Position += total;
    }

    /// <summary>Reads one RPC parameter: name, status, TYPE_INFO and value.</summary>
    public (string Name, object? Value) Parameter()
    {
        var name = Unicode(U8());
        U8(); // status flags
        var type = U8();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x24: case 0x6F: case 0x6E: // INTN BITN FLTN GUID DATETIMN MONEYN
            {
                U8();
                var len = U8();
                if (len == 0) return (name, null);
                var b = Bytes(len);
                return (name, type switch
                {
                    0x26 => len switch { 1 => (object)(int)b[0], 2 => (int)BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0,
                    0x6D => len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x24 => new Guid(b),
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0))),
                    _ => BitConverter.ToInt64(b) / 10000m,
                });
            }
            case 0x6A: case 0x6C: // DECIMALN NUMERICN
            {
                U8(); U8(); var scale = U8();
                var len = U8();
                if (len == 0) return (name, null);
                var sign = U8();
                var magnitude = new System.Numerics.BigInteger(Bytes(len - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                return (name, sign == 0 ? -value : value);
            }
            case 0x2A: // DATETIME2N
            {
                var scale = U8();
                var len = U8();
                if (len == 0) return (name, null);
                var b = Bytes(len);
                var timeLen = len - 3;
                long time = 0;
                for (var i = timeLen - 1; i >= 0; i--) time = (time << 8) | b[i];
                var days = b[timeLen] | (b[timeLen + 1] << 8) | (b[timeLen + 2] << 16);
                for (var i = scale; i < 7; i++) time *= 10;
                return (name, DateTime.MinValue.AddDays(days).AddTicks(time));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR (N)CHAR VARBINARY BINARY
            {
                var max = U16();
                if (type is not (0xA5 or 0xAD)) Bytes(5);
                byte[]? raw;
                if (max == 0xFFFF)
                {
                    var total = I64();
                    if (total == -1) raw = null;
                    else
                    {
                        var all = new MemoryStream();
                        for (int chunk; (chunk = I32()) != 0;) all.Write(Bytes(chunk));
                        raw = all.ToArray();
                    }
                }
                else
                {
                    var len = U16();
                    raw = len == 0xFFFF ? null : Bytes(len);
                }
                if (raw is null) return (name, null);
                return (name, type switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(raw),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(raw),
                    _ => raw,
                });
            }
            default:
                // Only the listed types are read and any other parameter type throws, whereas SQL
                // Server accepts all its parameter types.
                throw new NotSupportedException($"RPC parameter type 0x{type:X2} is not read by the stand-in.");
        }
    }
}
