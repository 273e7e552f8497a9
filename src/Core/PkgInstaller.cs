using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MNRLauncher.Core;

/// <summary>
/// Reads PS3 .pkg files (DLC, the game's updates, packaged mods) and puts their contents where
/// the console would, or into a mod folder.
///
/// A package is a 0xC0-byte big-endian header, metadata entries (id, size, data) and a data area.
/// In retail packages the whole data area (the item table, the item names and the item data) is
/// one AES-128-CTR stream under the PS3 package key, counting from the header's IV.
/// </summary>
public static class PkgInstaller
{
    /// <summary>The package's content id, such as <c>UP9000-BCUS98167_00-XXXX</c>. A file that is not a PS3 package throws InvalidDataException.</summary>
    public static string ContentId(string file)
    {
        using var p = new Package(file);
        return p.ContentId;
    }

    /// <summary>True when the package carries licensed content: its DRM type (metadata id 1) is network (1) or local (2), not free (3).</summary>
    public static bool IsDlc(string file)
    {
        using var p = new Package(file);
        return p.Drm() is 1 or 2;
    }

    /// <summary>
    /// Writes the package's folders and files to <c>hdd0/game/&lt;title id&gt;/</c>, the title id being
    /// the 9 characters after the content id's first '-'. With <paramref name="overwrite"/> files
    /// already there are replaced (an update replaces the base game's files); without it they are
    /// left as they are and not counted, so installing a package again adds 0 files. With
    /// <paramref name="verify"/> a package cut short is refused before anything is written.
    /// Entries whose path would leave the title folder are skipped. Returns the files written.
    /// </summary>
    public static (string ContentId, int Files) Install(string file, string hdd0, bool overwrite, bool verify)
    {
        using var p = new Package(file);
        var items = p.Items();
        if (verify) p.Verify(items);
        // UP9000-BCUS98167_00-XXXX: the region and publisher code, then the title id.
        int dash = p.ContentId.IndexOf('-');
        if (dash < 0 || p.ContentId.Length < dash + 10)
            throw new InvalidDataException($"{Path.GetFileName(file)}: content id \"{p.ContentId}\" names no title.");
        string root = Path.GetFullPath(Path.Combine(hdd0, "game", p.ContentId.Substring(dash + 1, 9)));
        int files = 0;
        foreach (var item in items)
        {
            string? target = Inside(root, item.Name);
            if (target == null) continue;
            if (item.Folder) { Directory.CreateDirectory(target); continue; }
            if (!overwrite && File.Exists(target)) continue;
            p.Extract(item, target);
            files++;
        }
        return (p.ContentId, files);
    }

    /// <summary>
    /// Makes a mod folder named after the package file whose <c>files/</c> holds the items under
    /// <c>USRDIR/</c> with that prefix stripped, since mods mirror the game's USRDIR. Everything
    /// else (PARAM.SFO, icons, EBOOT.BIN, .self/.sprx, licensed NPDRM/EDAT items, anything outside
    /// USRDIR) is left out and listed in Skipped by its path in the package.
    /// </summary>
    public static (string Name, int Files, List<string> Skipped) ExtractMod(string file, string modsDir)
    {
        using var p = new Package(file);
        var items = p.Items();
        // A half-unpacked mod would load as if whole, so a cut-short package is refused first.
        p.Verify(items);
        string dest = ModManager.Unique(Path.Combine(modsDir, ModManager.SafeName(Path.GetFileNameWithoutExtension(file))));
        string filesDir = Path.Combine(dest, "files");
        Directory.CreateDirectory(filesDir);
        File.WriteAllText(Path.Combine(dest, "mod.json"),
            System.Text.Json.JsonSerializer.Serialize(new ModInfo { Name = Path.GetFileNameWithoutExtension(file) }, ModManager.JsonOpts));
        var skipped = new List<string>();
        int files = 0;
        foreach (var item in items.Where(i => !i.Folder))
        {
            string name = item.Name.Replace('\\', '/');
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // Executables are the game's own code, which the launcher builds from the update, and
            // licensed items cannot be read without the buyer's license.
            bool usable = name.StartsWith("USRDIR/", StringComparison.OrdinalIgnoreCase) && !item.Licensed
                          && ext is not (".self" or ".sprx") && !name.Equals("USRDIR/EBOOT.BIN", StringComparison.OrdinalIgnoreCase);
            string? target = usable ? Inside(filesDir, name["USRDIR/".Length..]) : null;
            if (target == null) { skipped.Add(item.Name); continue; }
            p.Extract(item, target);
            files++;
        }
        return (Path.GetFileName(dest), files, skipped);
    }

    // The full path of name under root, or null when it is empty or would land outside root
    // ("../x", an absolute path); the separator keeps a sibling like "root2" from matching.
    private static string? Inside(string root, string name)
    {
        if (name.Trim('/', '\\').Length == 0) return null;
        string target = Path.GetFullPath(Path.Combine(root, name.TrimStart('/', '\\')));
        return target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? target : null;
    }

    private record Item(string Name, long Offset, long Size, uint Flags)
    {
        // The low byte of the flags is the entry's type: 4 and 0x12 are folders, 1 and 2 are
        // NPDRM and EDAT files licensed to the buyer.
        public bool Folder => (Flags & 0xFF) is 4 or 0x12;
        public bool Licensed => (Flags & 0xFF) is 1 or 2;
    }

    private sealed class Package : IDisposable
    {
        // The PS3 package key: public, the same for every retail package.
        private static readonly byte[] Ps3Key =
            [0x2E, 0x7B, 0x71, 0xD7, 0xC9, 0xC9, 0xA1, 0x4E, 0xA3, 0x22, 0x1F, 0x18, 0x88, 0x28, 0xB8, 0xF8];
        // Decrypted in 64 KB pieces so a multi-GB package never sits in memory.
        private const int Chunk = 1 << 16;

        private readonly string file;
        private readonly FileStream fs;
        private readonly byte[] head = new byte[0xC0];
        private readonly Aes aes = Aes.Create();

        public Package(string file)
        {
            this.file = file;
            fs = File.OpenRead(file);
            if (fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length || U32(0) != 0x7F504B47)
            {
                fs.Dispose();
                throw new InvalidDataException(Path.GetFileName(file) + " is not a PS3 package.");
            }
            aes.Key = Ps3Key;
        }

        private uint U32(int o) => BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(o));
        private long U64(int o) => (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(o));
        private long DataOffset => U64(0x20);
        private long DataSize => U64(0x28);

        public string ContentId => Encoding.ASCII.GetString(head, 0x30, 0x30).TrimEnd('\0');

        /// <summary>The DRM type from metadata entry 1; 0 when the package has none.</summary>
        public int Drm()
        {
            fs.Position = U32(0x08);
            var entry = new byte[8];
            for (uint i = 0, count = U32(0x0C); i < count; i++)
            {
                fs.ReadExactly(entry);
                uint id = BinaryPrimitives.ReadUInt32BigEndian(entry), size = BinaryPrimitives.ReadUInt32BigEndian(entry.AsSpan(4));
                if (id == 1) { fs.ReadExactly(entry, 0, 4); return (int)BinaryPrimitives.ReadUInt32BigEndian(entry); }
                fs.Position += size;
            }
            return 0;
        }

        /// <summary>The item table at the start of the data area: 32-byte entries, offsets relative to the data area.</summary>
        public List<Item> Items()
        {
            // Debug packages use another scheme (a SHA-1 keystream), which nothing here needs.
            if (BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4)) != 0x8000)
                throw new InvalidDataException(Path.GetFileName(file) + " is not a retail package.");
            long count = U32(0x14);
            // Checked first so a damaged count cannot ask for a huge table.
            if (count * 32 > DataSize) throw new InvalidDataException(Path.GetFileName(file) + " has a damaged item table.");
            var table = Read(0, count * 32);
            var items = new List<Item>();
            for (int i = 0; i < count; i++)
            {
                var e = table.AsSpan(i * 32);
                long nameAt = BinaryPrimitives.ReadUInt32BigEndian(e), nameSize = BinaryPrimitives.ReadUInt32BigEndian(e[4..]);
                var name = nameAt + nameSize <= DataSize ? Encoding.UTF8.GetString(Read(nameAt, nameSize)).TrimEnd('\0') : "";
                items.Add(new Item(name, (long)BinaryPrimitives.ReadUInt64BigEndian(e[8..]),
                                   (long)BinaryPrimitives.ReadUInt64BigEndian(e[16..]), BinaryPrimitives.ReadUInt32BigEndian(e[24..])));
            }
            return items;
        }

        /// <summary>Refuses a package cut short: one shorter than its header says, or with an item reaching past the data area.</summary>
        public void Verify(List<Item> items)
        {
            if (U64(0x18) > fs.Length || DataOffset + DataSize > fs.Length)
                throw new InvalidDataException($"{Path.GetFileName(file)} is incomplete ({fs.Length:N0} of {U64(0x18):N0} bytes); download it again.");
            // Unsigned sizes read as negative longs when huge, so those count as past the end too.
            var bad = items.FirstOrDefault(i => i.Offset < 0 || i.Size < 0 || i.Offset + i.Size > DataSize || i.Name.Length == 0);
            if (bad != null)
                throw new InvalidDataException($"{Path.GetFileName(file)} is damaged: item \"{bad.Name}\" lies past the end of its data.");
        }

        /// <summary>
        /// Writes an item's data to target through a temporary file, so a run stopped halfway never
        /// leaves a short file that a later run without overwrite would take as installed.
        /// </summary>
        public void Extract(Item item, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string part = target + ".part";
            using (var o = File.Create(part)) Copy(item.Offset, item.Size, o);
            File.Move(part, target, overwrite: true);
        }

        private byte[] Read(long offset, long length)
        {
            var m = new MemoryStream();
            Copy(offset, length, m);
            return m.ToArray();
        }

        // CTR mode: block n of the data area is XORed with AES(key, IV + n), the IV read as one
        // 128-bit big-endian number; a read starting mid-block skips that block's first bytes.
        private void Copy(long offset, long length, Stream to)
        {
            UInt128 iv = BinaryPrimitives.ReadUInt128BigEndian(head.AsSpan(0x70));
            byte[] buf = new byte[Chunk], counters = new byte[Chunk], stream = new byte[Chunk];
            while (length > 0)
            {
                long start = offset & ~15L;
                int skip = (int)(offset - start), n = (int)Math.Min(length + skip, Chunk), blocks = (n + 15) / 16;
                fs.Position = DataOffset + start;
                fs.ReadExactly(buf, 0, n);
                for (int b = 0; b < blocks; b++)
                    BinaryPrimitives.WriteUInt128BigEndian(counters.AsSpan(b * 16), iv + (UInt128)(start / 16 + b));
                aes.EncryptEcb(counters.AsSpan(0, blocks * 16), stream, PaddingMode.None);
                for (int i = skip; i < n; i++) buf[i] ^= stream[i];
                to.Write(buf, skip, n - skip);
                offset += n - skip;
                length -= n - skip;
            }
        }

        public void Dispose()
        {
            aes.Dispose();
            fs.Dispose();
        }
    }
}
