namespace MNRLauncher.Core;

/// <summary>RPCN speaks Protocol Buffers, but these messages are small and fixed, so the
/// handful of fields we use are read and written by hand instead of pulling in a library:
/// a varint is seven bits at a time, least significant first, the top bit saying "more
/// follows".</summary>
internal static class Protobuf
{
    /// <summary>The fields a message carries, each keyed by its field number.</summary>
    public static Dictionary<int, byte[]> Fields(byte[] b, int pos, int len)
    {
        // A repeated field number keeps only its last value; wire types 1 and 5 are skipped and
        // never stored.
        var fields = new Dictionary<int, byte[]>();
        var end = Math.Min(b.Length, pos + len);
        while (pos < end)
        {
            // The key packs the field number above a three-bit wire type, e.g. 0x12 is field 2,
            // type 2.
            var key = Varint(b, ref pos);
            var field = (int)(key >> 3);
            switch ((int)(key & 7))
            {
                case 0:
                    var s = pos;
                    Varint(b, ref pos);
                    // A varint field keeps its raw encoded bytes; callers decode them with the
                    // one-argument Varint.
                    fields[field] = b[s..pos];
                    break;
                case 2:
                    var n = (int)Varint(b, ref pos);
                    // A length running past the message ends parsing and returns what was read so
                    // far, rather than throwing.
                    if (pos + n > end) return fields;
                    fields[field] = b[pos..(pos + n)];
                    pos += n;
                    break;
                case 5:
                    pos += 4;
                    break;
                case 1:
                    pos += 8;
                    break;
                default:
                    // Wire types 3 and 4 (groups) and anything unknown stop parsing, since their
                    // length cannot be known.
                    return fields;
            }
        }
        return fields;
    }

    public static ulong Varint(byte[] b)
    {
        var pos = 0;
        return Varint(b, ref pos);
    }

    private static ulong Varint(byte[] b, ref int pos)
    {
        ulong v = 0; var shift = 0;
        // Running off the end returns the bits gathered so far instead of failing.
        while (pos < b.Length)
        {
            var x = b[pos++];
            v |= (ulong)(x & 0x7F) << shift;
            if ((x & 0x80) == 0) break;
            shift += 7;
        }
        return v;
    }

    private static void Raw(List<byte> o, ulong v)
    {
        // Example: 300 is written as 0xAC 0x02.
        for (; v >= 0x80; v >>= 7) o.Add((byte)(v | 0x80));
        o.Add((byte)v);
    }

    public static void Varint(List<byte> o, int field, ulong v)
    { if (v == 0) return; Raw(o, (ulong)field << 3); Raw(o, v); }

    public static void Bytes(List<byte> o, int field, byte[] v)
    { if (v.Length > 0) Message(o, field, v); }

    /// <summary>A length-delimited field, written even when <paramref name="v"/> is empty.</summary>
    public static void Message(List<byte> o, int field, byte[] v)
    {
        Raw(o, ((ulong)field << 3) | 2);
        Raw(o, (ulong)v.Length);
        o.AddRange(v);
    }
}
