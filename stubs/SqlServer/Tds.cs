// Stands in for: Microsoft SQL Server's TDS 7.4 wire format (MS-TDS) -- packets, TYPE_INFO and values,
// as far as System.Data.SqlClient uses them for stored procedure calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TDS TYPE_INFO: read from RPC parameters or declared by a data file's column.</summary>
    public sealed class TdsType
    {
        public byte Id, Precision, Scale;
        public int MaxLen;
        public byte[] Collation;

        // Polish_CI_AS (LCID 0x415, code page 1250), the collation this server announces.
        public static readonly byte[] DefaultCollation = { 0x15, 0x04, 0x90, 0x01, 0x00 };

        public bool IsText => Id == 0xE7 || Id == 0xA7 || Id == 0xEF || Id == 0xAF;
        public bool IsBinary => Id == 0xA5 || Id == 0xAD;
        public bool IsPlp => Id == 0xF1 || ((IsText || IsBinary) && MaxLen == 0xFFFF);

        /// <summary>Data file type names: nvarchar, nvarchar(max), varchar, int, bigint, bit, decimal(p,s), uniqueidentifier, datetime, xml.</summary>
        public static TdsType Parse(string spec)
        {
            string s = spec.Trim().ToLowerInvariant().Replace(" ", "");
            string[] args = s.Contains("(") ? s.Substring(s.IndexOf('(') + 1).TrimEnd(')').Split(',') : new string[0];
            switch (s.Split('(')[0])
            {
                // Any length other than max is ignored, so nvarchar(50) is announced with MaxLen
                // 8000 bytes, where SQL Server would announce the declared size.
                case "nvarchar": return new TdsType { Id = 0xE7, MaxLen = args.Length > 0 && args[0] == "max" ? 0xFFFF : 8000, Collation = DefaultCollation };
                case "varchar": return new TdsType { Id = 0xA7, MaxLen = args.Length > 0 && args[0] == "max" ? 0xFFFF : 8000, Collation = DefaultCollation };
                case "int": return new TdsType { Id = 0x26, MaxLen = 4 };
                case "bigint": return new TdsType { Id = 0x26, MaxLen = 8 };
                case "bit": return new TdsType { Id = 0x68, MaxLen = 1 };
                case "decimal": case "numeric":
                    return new TdsType { Id = 0x6A, MaxLen = 17, Precision = args.Length > 0 ? byte.Parse(args[0]) : (byte)18, Scale = args.Length > 1 ? byte.Parse(args[1]) : (byte)2 };
                case "uniqueidentifier": return new TdsType { Id = 0x24, MaxLen = 16 };
                case "datetime": return new TdsType { Id = 0x6F, MaxLen = 8 };
                case "xml": return new TdsType { Id = 0xF1 };
                default: throw new NotSupportedException("Unknown column type " + spec);
            }
        }

        /// <summary>
        /// Varchar text is always encoded and decoded with code page 1250, whatever collation a
        /// parameter carries, while SQL Server uses the code page of that collation.
        /// </summary>
        public static Encoding AnsiEncoding => Encoding.GetEncoding(1250);
    }

    /// <summary>Reads little-endian TDS data from one message.</summary>
    public sealed class TdsReader
    {
        private readonly byte[] buf;
        public int Pos;
        public TdsReader(byte[] buf) { this.buf = buf; }
        public bool AtEnd => Pos >= buf.Length;
        public byte Peek => buf[Pos];
        public byte U8() => buf[Pos++];
        public ushort U16() { Pos += 2; return BitConverter.ToUInt16(buf, Pos - 2); }
        public int I32() { Pos += 4; return BitConverter.ToInt32(buf, Pos - 4); }
        public long I64() { Pos += 8; return BitConverter.ToInt64(buf, Pos - 8); }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(buf, Pos, b, 0, n); Pos += n; return b; }
        public string Chars(int n) { Pos += n * 2; return Encoding.Unicode.GetString(buf, Pos - n * 2, n * 2); }
        public string BVarChar() => Chars(U8());
        public string UsVarChar() => Chars(U16());

        public TdsType Type()
        {
            var t = new TdsType { Id = U8() };
            switch (t.Id)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: t.MaxLen = U8(); break;
                case 0x6A: case 0x6C: t.MaxLen = U8(); t.Precision = U8(); t.Scale = U8(); break;
                // An XML parameter's schema names are read past and dropped, so typed XML is
                // treated as untyped.
                case 0xF1: if (U8() == 1) { BVarChar(); BVarChar(); UsVarChar(); } break;
                default:
                    if (t.IsText) { t.MaxLen = U16(); t.Collation = Bytes(5); }
                    else if (t.IsBinary) t.MaxLen = U16();
                    else throw new NotSupportedException($"TDS type 0x{t.Id:X2} not supported");
                    break;
            }
            return t;
        }

        private byte[] Plp()
        {
            if (I64() == -1) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) != 0;) ms.Write(Bytes(n), 0, n);
            return ms.ToArray();
        }

        public object Value(TdsType t)
        {
            if (t.IsPlp || t.IsText || t.IsBinary)
            {
                byte[] b;
                if (t.IsPlp) b = Plp();
                else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                if (b == null) return null;
                if (t.IsBinary) return b;
                string s = t.Id == 0xA7 || t.Id == 0xAF ? TdsType.AnsiEncoding.GetString(b) : Encoding.Unicode.GetString(b);
                return t.Id == 0xF1 ? s.TrimStart('\uFEFF') : s;
            }
            int len = U8();
            if (len == 0) return null;
            switch (t.Id)
            {
                case 0x26: return len == 1 ? U8() : len == 2 ? (short)U16() : len == 4 ? I32() : (object)I64();
                case 0x68: return U8() != 0;
                case 0x6D: return len == 4 ? BitConverter.ToSingle(Bytes(4), 0) : (object)BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: return len == 4 ? I32() / 10000m : (((long)I32() << 32) | (uint)I32()) / 10000m;
                case 0x24: return new Guid(Bytes(16));
                case 0x6F:
                    if (len == 4) { int d = U16(), m = U16(); return new DateTime(1900, 1, 1).AddDays(d).AddMinutes(m); }
                    int days = I32(); uint ticks = (uint)I32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                case 0x6A: case 0x6C:
                    bool positive = U8() == 1;
                    var m12 = new byte[16]; Array.Copy(Bytes(len - 1), m12, len - 1);
                    return new decimal(BitConverter.ToInt32(m12, 0), BitConverter.ToInt32(m12, 4), BitConverter.ToInt32(m12, 8), !positive, t.Scale);
                default: throw new NotSupportedException($"TDS type 0x{t.Id:X2} not supported");
            }
        }
    }

    /// <summary>Builds a TDS token stream.</summary>
    public sealed class TdsWriter
    {
        private readonly MemoryStream ms = new MemoryStream();
        private readonly BinaryWriter w;
        public TdsWriter() { w = new BinaryWriter(ms); }
        public byte[] ToArray() => ms.ToArray();
        public TdsWriter U8(int v) { w.Write((byte)v); return this; }
        public TdsWriter U16(int v) { w.Write((ushort)v); return this; }
        public TdsWriter I32(int v) { w.Write(v); return this; }
        public TdsWriter I64(long v) { w.Write(v); return this; }
        public TdsWriter Bytes(byte[] b) { w.Write(b); return this; }
        public TdsWriter BVarChar(string s) { U8(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
        public TdsWriter UsVarChar(string s) { U16(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token with a USHORT length prefix (LOGINACK, ENVCHANGE, ERROR, INFO).</summary>
        public TdsWriter Sized(int token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter(); body(inner);
            var b = inner.ToArray();
            return U8(token).U16(b.Length).Bytes(b);
        }

        public TdsWriter Done(int token, int status, long rows = 0) => U8(token).U16(status).U16(0).I64(rows);

        public TdsWriter Error(int number, string message, int cls = 16, int state = 1, string proc = "") =>
            Sized(0xAA, t => t.I32(number).U8(state).U8(cls).UsVarChar(message).BVarChar("SQLSTANDIN").BVarChar(proc).I32(1));

        public TdsWriter Type(TdsType t)
        {
            U8(t.Id);
            switch (t.Id)
            {
                case 0x6A: case 0x6C: return U8(t.MaxLen).U8(t.Precision).U8(t.Scale);
                case 0xF1: return U8(0);
                default:
                    if (t.IsText) return U16(t.MaxLen).Bytes(t.Collation ?? TdsType.DefaultCollation);
                    return t.IsBinary ? U16(t.MaxLen) : U8(t.MaxLen);
            }
        }

        public TdsWriter Value(TdsType t, object v)
        {
            if (v is DBNull) v = null;
            if (t.IsPlp || t.IsText || t.IsBinary)
            {
                byte[] b = v == null ? null : t.IsBinary ? (byte[])v
                    : t.Id == 0xA7 || t.Id == 0xAF ? TdsType.AnsiEncoding.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))
                    : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                if (!t.IsPlp) return b == null ? U16(0xFFFF) : U16(b.Length).Bytes(b);
                if (b == null) return I64(-1);
                I64(b.Length);
                if (b.Length > 0) I32(b.Length).Bytes(b);
                return I32(0);
            }
            if (v == null) return U8(0);
            switch (t.Id)
            {
                case 0x26:
                    long l = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    U8(t.MaxLen);
                    return t.MaxLen == 1 ? U8((byte)l) : t.MaxLen == 2 ? U16((ushort)l) : t.MaxLen == 4 ? I32((int)l) : I64(l);
                case 0x68: return U8(1).U8(Convert.ToBoolean(v, CultureInfo.InvariantCulture) ? 1 : 0);
                case 0x6D: return U8(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                case 0x24: return U8(16).Bytes((v as Guid? ?? Guid.Parse(v.ToString())).ToByteArray());
                case 0x6F:
                    var dt = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                    return U8(8).I32((dt.Date - new DateTime(1900, 1, 1)).Days).I32((int)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                case 0x6A: case 0x6C:
                    decimal d = decimal.Truncate(Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), t.Scale) * (decimal)Math.Pow(10, t.Scale));
                    int[] bits = decimal.GetBits(d);
                    return U8(17).U8(d < 0 ? 0 : 1).I32(bits[0]).I32(bits[1]).I32(bits[2]).I32(0);
                default: throw new NotSupportedException($"TDS type 0x{t.Id:X2} not supported");
            }
        }
    }

    /// <summary>TDS packets on a socket: a message is one or more packets, the last flagged end-of-message.</summary>
    public static class TdsPackets
    {
        public static byte[] Read(NetworkStream s, out byte type)
        {
            type = 0;
            var ms = new MemoryStream();
            var head = new byte[8];
            while (true)
            {
                if (!Fill(s, head)) return null;
                type = head[0];
                var body = new byte[((head[2] << 8) | head[3]) - 8];
                if (!Fill(s, body)) return null;
                ms.Write(body, 0, body.Length);
                if ((head[1] & 1) != 0) return ms.ToArray();
            }
        }

        private static bool Fill(NetworkStream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        public static void Write(NetworkStream s, byte type, byte[] data, int packetSize)
        {
            int max = packetSize - 8, id = 1, off = 0;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var p = new byte[n + 8];
                p[0] = type; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[5] = 0x33; p[6] = (byte)id++;
                Array.Copy(data, off, p, 8, n);
                s.Write(p, 0, p.Length);
                off += n;
            } while (off < data.Length);
        }
    }
}
