/*
 * Computes SHA3-256 as a sponge: Absorb buffers input, and each full 136-byte block is XORed into
 * the first 17 of the 25 state lanes and permuted by Keccak. Final pads the partial block,
 * permutes once more and reads 32 bytes out of the state. Final changes the state, so Clone first
 * to keep hashing after a digest.
 */
namespace MNRLauncher.Core;

/// <summary>SHA3-256 built on Keccak-f[1600].</summary>
internal sealed class Sha3
{
    private readonly ulong[] st = new ulong[25];
    private readonly byte[] buf = new byte[136];
    /// <summary>
    /// Count of bytes waiting in buf. A block is flushed as soon as it fills, so this never stays
    /// at 136.
    /// </summary>
    private int fill;

    /// <summary>An independent copy of the hashing state.</summary>
    public Sha3 Clone()
    {
        var c = new Sha3();
        Array.Copy(st, c.st, 25);
        // Only the first fill bytes matter, because later ones are overwritten by Absorb or
        // cleared by Final before use.
        Array.Copy(buf, c.buf, fill);
        c.fill = fill;
        return c;
    }

    public void Absorb(byte[] data)
    {
        foreach (var b in data)
        {
            buf[fill++] = b;
            if (fill == 136) { Block(); fill = 0; }
        }
    }

    /// <summary>Keccak padding with the SHA3 domain byte, a 32-byte output.</summary>
    public byte[] Final()
    {
        Array.Clear(buf, fill, 136 - fill);
        // When fill is 135, both pad bytes land on buf[135], which becomes 0x86. Empty input still
        // yields one padded block.
        buf[fill] ^= 0x06;
        buf[135] ^= 0x80;
        Block();

        var r = new byte[32];
        // Lanes 0 to 3, in BitConverter byte order, give 4 x 8 = 32 bytes.
        for (var i = 0; i < 4; i++) BitConverter.GetBytes(st[i]).CopyTo(r, i * 8);
        return r;
    }

    public static byte[] Hash256(byte[] data)
    {
        var s = new Sha3();
        s.Absorb(data);
        return s.Final();
    }

    private void Block()
    {
        for (var i = 0; i < 17; i++) st[i] ^= BitConverter.ToUInt64(buf, i * 8);
        Keccak(st);
    }

    private static readonly ulong[] RC =
    {
        0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808AUL, 0x8000000080008000UL,
        0x000000000000808BUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL,
        0x000000000000008AUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000AUL,
        0x000000008000808BUL, 0x800000000000008BUL, 0x8000000000008089UL, 0x8000000000008003UL,
        0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800AUL, 0x800000008000000AUL,
        0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL,
    };
    private static readonly int[] Rot =
    {
         0,  1, 62, 28, 27, 36, 44,  6, 55, 20,  3, 10, 43, 25, 39,
        41, 45, 15, 21,  8, 18,  2, 61, 56, 14,
    };

    private static void Keccak(ulong[] a)
    {
        var c = new ulong[5];
        var b = new ulong[25];
        for (var round = 0; round < 24; round++)
        {
            for (var x = 0; x < 5; x++)
                c[x] = a[x] ^ a[x + 5] ^ a[x + 10] ^ a[x + 15] ^ a[x + 20];
            for (var x = 0; x < 5; x++)
            {
                var d = c[(x + 4) % 5] ^ ((c[(x + 1) % 5] << 1) | (c[(x + 1) % 5] >> 63));
                for (var y = 0; y < 25; y += 5) a[y + x] ^= d;
            }

            for (var x = 0; x < 5; x++)
                for (var y = 0; y < 5; y++)
                {
                    var r = Rot[x + 5 * y];
                    var v = a[x + 5 * y];
                    // Each lane is rotated by Rot[x+5y] and moved to column y, row (2x+3y) mod 5.
                    // For example, x=1, y=0 lands at b[10].
                    b[y + 5 * ((2 * x + 3 * y) % 5)] = r == 0 ? v : (v << r) | (v >> (64 - r));
                }

            for (var y = 0; y < 25; y += 5)
                for (var x = 0; x < 5; x++)
                    a[y + x] = b[y + x] ^ (~b[y + (x + 1) % 5] & b[y + (x + 2) % 5]);

            // RC holds 24 values, one per round, and each is XORed into lane 0 only.
            a[0] ^= RC[round];
        }
    }
}
