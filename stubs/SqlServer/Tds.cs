// Stand-in for SQL Server: the TDS wire formats (tokens, TYPE_INFO, values) that SQL Server sends to
// and reads from System.Data.SqlClient, and the T-SQL column types they carry.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A T-SQL error as SQL Server reports it (ERROR token).</summary>
sealed class SqlError : Exception
{
    public readonly int Number; public readonly byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}

/// <summary>Little-endian writer of TDS token streams.</summary>
sealed class TdsWriter
{
    public readonly MemoryStream S = new();
    public void B(byte v) => S.WriteByte(v);
    public void Bytes(byte[] v) => S.Write(v);
    public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void I64(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, int status, long? count, int cmd = 0xC1) { B(token); U16(status | (count.HasValue ? 0x10 : 0)); U16(cmd); I64(count ?? 0); }

    public void Message(bool error, int number, string text, byte cls, string server)
    {
        var t = new TdsWriter();
        // The state and the line number are always 1 and the procedure name is empty here. SQL
        // Server sends the error's own state and the batch line where it was raised.
        t.I32(number); t.B(1); t.B(cls); t.UsVarChar(text); t.BVarChar(server); t.BVarChar(""); t.I32(1);
        B(error ? (byte)0xAA : (byte)0xAB); U16((int)t.S.Length); Bytes(t.S.ToArray());
    }

    public void EnvChange(byte type, string now, string before)
    {
        var t = new TdsWriter(); t.B(type); t.BVarChar(now); t.BVarChar(before);
        B(0xE3); U16((int)t.S.Length); Bytes(t.S.ToArray());
    }

    public void ColMetadata(List<Col> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            I32(0); U16((c.Nullable ? 1 : 0) | 0x08 | (c.Identity ? 0x10 : 0));
            c.Type.WriteInfo(this, c.Nullable); BVarChar(c.Name);
        }
    }

    public void Row(List<Col> cols, object[] row)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++) cols[i].Type.WriteValue(this, row[i], cols[i].Nullable);
    }
}

/// <summary>Little-endian reader over one TDS message.</summary>
sealed class TdsReader
{
    public readonly byte[] D; public int P;
    public TdsReader(byte[] d, int p = 0) { D = d; P = p; }
    public bool End => P >= D.Length;
    public byte B() => D[P++];
    public byte[] Bytes(int n) { var r = D.AsSpan(P, n).ToArray(); P += n; return r; }
    public int U16() { int v = D[P] | D[P + 1] << 8; P += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(D, P); P += 4; return v; }
    public long I64() { long v = BitConverter.ToInt64(D, P); P += 8; return v; }
    public string Chars(int n) { var s = Encoding.Unicode.GetString(D, P, n * 2); P += n * 2; return s; }
    public string BVarChar() => Chars(B());
}

/// <summary>A column of a table or a result: name, T-SQL type, nullability, identity.</summary>
sealed class Col
{
    public string Name; public SqlType Type; public bool Nullable = true; public bool Identity;
    public Col(string name, SqlType type) { Name = name; Type = type; }
}

/// <summary>
/// A T-SQL type (int, nvarchar(4000), decimal(28, 8), ...): its TDS form, value encoding and the
/// conversions SQL Server applies when a value is stored in it.
/// </summary>
sealed class SqlType
{
    public readonly string Name; public readonly int Len; public readonly byte Prec, Scale;
    /// <summary>
    /// Every character column and parameter is described with this one collation, whatever the
    /// database's collation. SQL Server sends each column's actual collation.
    /// </summary>
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Encoding Latin1 = Encoding.Latin1;
    static readonly DateTime Epoch = new(1900, 1, 1);

    public SqlType(string name, int len = 0, int prec = 0, int scale = 0)
    {
        Name = name.ToLowerInvariant(); Len = len; Prec = (byte)prec; Scale = (byte)scale;
        if (Name == "decimal" && prec == 0) Prec = 18;
        if (IsChar && len == 0) Len = 1;
        // Only the types this class names are known. Other T-SQL types such as nchar, money or
        // date give error 2715 in this stub, though SQL Server has them.
        if (!IsChar && !IsBinary && Name != "decimal" && FixedLen == 0)
            throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
    }

    public static readonly SqlType Int = new("int"), DateTime_ = new("datetime");
    public static SqlType NVarChar(int n) => new("nvarchar", n);

    public bool IsChar => Name is "char" or "varchar" or "nvarchar";
    public bool IsUnicode => Name[0] == 'n';
    public bool IsBinary => Name is "binary" or "varbinary";
    public bool IsMax => Len == -1;
    int FixedLen => Name switch
    {
        "tinyint" => 1, "smallint" => 2, "int" => 4, "bigint" => 8, "bit" => 1, "real" => 4, "float" => 8,
        "datetime" => 8, "uniqueidentifier" => 16, _ => 0
    };

    public override string ToString() => Name == "decimal" ? $"decimal({Prec},{Scale})"
        : IsChar || IsBinary ? $"{Name}({(IsMax ? "max" : Len.ToString())})" : Name;

    /// <summary>Parses a stored type text such as "nvarchar(max)" or "decimal(28,8)".</summary>
    public static SqlType Parse(string s)
    {
        int i = s.IndexOf('(');
        if (i < 0) return new SqlType(s);
        var a = s[(i + 1)..^1].Split(',');
        int n = a[0].Trim() == "max" ? -1 : int.Parse(a[0]);
        return s.StartsWith("decimal") ? new SqlType("decimal", 0, n, a.Length > 1 ? int.Parse(a[1]) : 0) : new SqlType(s[..i], n);
    }

    // INFORMATION_SCHEMA.COLUMNS figure.
    public object CharMaxLength => IsChar || IsBinary ? Len : null;

    byte TdsType => Name switch
    {
        "tinyint" or "smallint" or "int" or "bigint" => 0x26, "bit" => 0x68, "real" or "float" => 0x6D,
        "decimal" => 0x6A, "datetime" => 0x6F, "uniqueidentifier" => 0x24, "nvarchar" => 0xE7,
        "varchar" => 0xA7, "char" => 0xAF, "varbinary" => 0xA5, _ => 0xAD
    };
    int ByteLen => IsMax ? 0xFFFF : IsUnicode && IsChar ? Len * 2 : Len;
    int DecBytes => Prec <= 9 ? 5 : Prec <= 19 ? 9 : Prec <= 28 ? 13 : 17;

    /// <summary>The fixed-length TDS type SQL Server uses for a NOT NULL column of this type, or 0.</summary>
    byte FixedType => Name switch
    {
        "tinyint" => 0x30, "smallint" => 0x34, "int" => 0x38, "bigint" => 0x7F, "bit" => 0x32, "real" => 0x3B, "float" => 0x3E, "datetime" => 0x3D, _ => 0
    };
    static readonly Dictionary<byte, string> FixedNames = new() { [0x30] = "tinyint", [0x34] = "smallint", [0x38] = "int", [0x7F] = "bigint", [0x32] = "bit", [0x3B] = "real", [0x3E] = "float", [0x3D] = "datetime" };
    public bool Fixed { get; private set; }

    public void WriteInfo(TdsWriter w, bool nullable = true)
    {
        if (!nullable && FixedType != 0) { w.B(FixedType); return; }
        w.B(TdsType);
        if (Name == "decimal") { w.B(17); w.B(Prec); w.B(Scale); }
        else if (FixedLen > 0) w.B((byte)FixedLen);
        else { w.U16(ByteLen); if (IsChar) w.Bytes(Collation); }
    }

    /// <summary>Reads a TYPE_INFO (RPC parameter, bulk-load column).</summary>
    public static SqlType ReadInfo(TdsReader r)
    {
        byte t = r.B();
        if (FixedNames.TryGetValue(t, out var fixedName)) return new SqlType(fixedName) { Fixed = true };
        switch (t)
        {
            case 0x26: return new SqlType(r.B() switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" });
            case 0x68: r.B(); return new SqlType("bit");
            case 0x6D: return new SqlType(r.B() == 4 ? "real" : "float");
            case 0x6A: r.B(); int p = r.B(); return new SqlType("decimal", 0, p, r.B());
            case 0x6F: r.B(); return DateTime_;
            case 0x24: r.B(); return new SqlType("uniqueidentifier");
        }
        string name = t switch { 0xE7 => "nvarchar", 0xA7 => "varchar", 0xAF => "char", 0xA5 => "varbinary", 0xAD => "binary", _ => null }
            ?? throw new SqlError(8009, $"The incoming tabular data stream (TDS) has a data type 0x{t:X2} that this server does not support.");
        int len = r.U16();
        if (name is not ("varbinary" or "binary")) r.Bytes(5);
        return new SqlType(name, len == 0xFFFF ? -1 : name[0] == 'n' ? len / 2 : len);
    }

    public object ReadValue(TdsReader r)
    {
        byte[] raw;
        if (IsMax)
        {
            if (r.I64() == -1) return null;
            var ms = new MemoryStream();
            for (int n; (n = r.I32()) != 0;) ms.Write(r.Bytes(n));
            raw = ms.ToArray();
        }
        else if (IsChar || IsBinary)
        {
            int n = r.U16();
            if (n == 0xFFFF) return null;
            raw = r.Bytes(n);
        }
        else
        {
            int n = Fixed ? FixedLen : r.B();
            if (n == 0) return null;
            raw = r.Bytes(n);
        }
        if (IsChar) return IsUnicode ? Encoding.Unicode.GetString(raw) : Latin1.GetString(raw);
        if (IsBinary) return raw;
        switch (Name)
        {
            case "float": case "real": return raw.Length == 4 ? (double)BitConverter.ToSingle(raw) : BitConverter.ToDouble(raw);
            case "decimal":
                var m = new BigInteger(raw.AsSpan(1), isUnsigned: true);
                var d = (decimal)m / (decimal)BigInteger.Pow(10, Scale);
                return raw[0] == 1 ? d : -d;
            case "datetime":
                return Epoch.AddDays(BitConverter.ToInt32(raw)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(raw, 4) * 10 / 3.0));
            case "uniqueidentifier": return new Guid(raw);
            default:
                long v = raw.Length switch { 1 => raw[0], 2 => BitConverter.ToInt16(raw), 4 => BitConverter.ToInt32(raw), _ => BitConverter.ToInt64(raw) };
                return v;
        }
    }

    public void WriteValue(TdsWriter w, object v, bool nullable = true)
    {
        v = Coerce(v, true);
        if (!nullable && FixedType != 0 && v != null) { var t0 = new TdsWriter(); WriteValue(t0, v); w.Bytes(t0.S.ToArray()[1..]); return; }
        if (IsChar || IsBinary)
        {
            byte[] raw = v == null ? null : IsBinary ? (byte[])v : IsUnicode ? Encoding.Unicode.GetBytes((string)v) : Latin1.GetBytes((string)v);
            if (IsMax)
            {
                if (raw == null) { w.I64(-1); return; }
                w.I64(raw.Length);
                if (raw.Length > 0) { w.I32(raw.Length); w.Bytes(raw); }
                w.I32(0);
            }
            else if (raw == null) w.U16(0xFFFF);
            else { w.U16(raw.Length); w.Bytes(raw); }
            return;
        }
        if (v == null) { w.B(0); return; }
        switch (Name)
        {
            case "float": w.B(8); w.Bytes(BitConverter.GetBytes((double)v)); break;
            case "real": w.B(4); w.Bytes(BitConverter.GetBytes((float)(double)v)); break;
            case "decimal":
                var d = (decimal)v;
                var m = BigInteger.Abs(new BigInteger(d * (decimal)Math.Pow(10, Scale)));
                var mag = new byte[DecBytes - 1];
                m.TryWriteBytes(mag, out _, isUnsigned: true);
                w.B((byte)DecBytes); w.B((byte)(d < 0 ? 0 : 1)); w.Bytes(mag); break;
            case "datetime":
                var t = (DateTime)v;
                w.B(8); w.I32((t.Date - Epoch).Days); w.I32((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)); break;
            case "uniqueidentifier": w.B(16); w.Bytes(((Guid)v).ToByteArray()); break;
            default:
                long l = (long)v; w.B((byte)FixedLen);
                for (int i = 0; i < FixedLen; i++) w.B((byte)(l >> (8 * i)));
                break;
        }
    }

    /// <summary>
    /// Converts a value to this type's in-memory form (long, double, decimal, DateTime, Guid,
    /// string, byte[]) as SQL Server converts on assignment; errors as SQL Server numbers them.
    /// </summary>
    public object Coerce(object v, bool truncate = false)
    {
        if (v == null || v is DBNull) return null;
        var inv = CultureInfo.InvariantCulture;
        string src = v is string ? (v.ToString().Length > 0 && IsUnicodeString(v) ? "nvarchar" : "varchar") : v.GetType().Name;
        try
        {
            if (IsChar)
            {
                string s = v switch
                {
                    double d => d.ToString("R", inv), DateTime t => t.ToString("MMM d yyyy h:mmtt", inv),
                    byte[] => throw new FormatException(), _ => Convert.ToString(v, inv)
                };
                if (!IsMax && s.Length > Len)
                {
                    if (!truncate) throw new SqlError(8152, "String or binary data would be truncated.");
                    s = s[..Len];
                }
                return Name == "char" ? s.PadRight(Len) : s;
            }
            if (IsBinary)
            {
                var b = v as byte[] ?? throw new SqlError(257, $"Implicit conversion from data type {src} to {Name} is not allowed. Use the CONVERT function to run this query.");
                if (!IsMax && b.Length > Len && !truncate) throw new SqlError(8152, "String or binary data would be truncated.");
                return b;
            }
            if (v is string str) str = str.Trim(); else str = null;
            switch (Name)
            {
                case "float": case "real": return str != null ? double.Parse(str, NumberStyles.Float, inv) : Convert.ToDouble(v, inv);
                case "decimal":
                    var dec = Math.Round(str != null ? decimal.Parse(str, NumberStyles.Float, inv) : Convert.ToDecimal(v, inv), Scale);
                    if (Prec - Scale < 29 && Math.Abs(dec) >= (decimal)Math.Pow(10, Prec - Scale)) throw new OverflowException();
                    return dec;
                case "datetime":
                    // A DateTime is kept as given, not rounded to datetime's 1/300-second steps as
                    // SQL Server stores it; only WriteValue rounds it when sending.
                    if (v is DateTime dt) return dt;
                    // Only these few layouts parse here, while SQL Server also accepts many
                    // others, such as month names and dates without seconds.
                    return DateTime.ParseExact(str, new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyyMMdd HH:mm:ss" }, inv, DateTimeStyles.None);
                case "uniqueidentifier": return v is Guid g ? g : v is byte[] gb ? new Guid(gb) : Guid.Parse(str);
                case "bit":
                    if (str != null) return str.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : str.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : long.Parse(str, inv) != 0 ? 1L : 0L;
                    return Convert.ToDecimal(v, inv) != 0 ? 1L : 0L;
                default:
                    long l = str != null ? long.Parse(str, inv) : v is double dd ? (long)Math.Truncate(dd) : v is decimal de ? (long)decimal.Truncate(de) : Convert.ToInt64(v, inv);
                    long max = Name switch { "tinyint" => 255, "smallint" => short.MaxValue, "int" => int.MaxValue, _ => long.MaxValue };
                    long min = Name switch { "tinyint" => 0, "smallint" => short.MinValue, "int" => int.MinValue, _ => long.MinValue };
                    if (l > max || l < min) throw new OverflowException();
                    return l;
            }
        }
        catch (OverflowException) { throw new SqlError(8115, $"Arithmetic overflow error converting {src} to data type {Name}."); }
        catch (SqlError) { throw; }
        catch (Exception) when (v is string) { throw new SqlError(245, $"Conversion failed when converting the {src} value '{v}' to data type {Name}."); }
        catch (Exception) { throw new SqlError(8114, $"Error converting data type {src} to {Name}."); }
    }

    static bool IsUnicodeString(object v) => v.ToString().Any(c => c > 0xFF);

}
