/*
 * Turns a downloaded creation package (data.bin plus preview pictures) into the file set the game
 * loads from its creations folders, and records each install in a JSON index keyed by the remote
 * creation's id. Parse splits the CTH container into body and CMD, and ParseCmd reads the local id
 * and name from the CMD; Install uses these to name and write the files. Each method that needs
 * the index reads it from disk and writes it back whole. The maintenance methods work from the
 * entries in that index, while Check scans the game folders directly after first running two of
 * those maintenance methods.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
namespace MNRLauncher.Core;
/// <summary>
/// Puts an online creation into the game's own creations folders and keeps an
/// index of what it installed.
///
/// A creation is written as NAME.SAV (or NAME.TRK for a track) + NAME.CMD +
/// NAME.PNG + NAME_SMALL.PNG, where NAME is its eight-hex id, an underscore and
/// its name.
/// </summary>
public static class CreationInstaller
{
    /// <summary>
    /// Body is the QCMP data written as .SAV or .TRK, Cmd is the raw metadata block, and LocalId
    /// and Name come from ParseCmd.
    /// </summary>
    public record Parsed(byte[] Body, byte[] Cmd, uint LocalId, string Name);

    // One creation that's been installed, and whether its CMD had the remix bit patched.
    public record Entry(string Type, string Stem, bool RemixPatched = false);

    // Flag byte in the CMD and its remix bit.
    private const int RemixByte = 0x8C;
    private const byte RemixBit = 0x80;
    /// <summary>
    /// Width and height in pixels of every _SMALL.PNG that WriteSmall produces; FixSmallThumbnails
    /// compares only the width against it.
    /// </summary>
    public const int SmallSize = 128;

    /// <summary>
    /// Install writes under DataDir\LOCAL\&lt;folder&gt;, and Check scans the LOCAL, UPLOAD and
    /// DOWNLOAD subfolders here.
    /// </summary>
    public static string DataDir => Path.Combine(Paths.CreationsDir, "1", "DATA");
    private static string IndexFile => Path.Combine(Paths.LauncherData, "installed.json");

    /// <summary>
    /// Example: with a body length of 0x100 and a CMD length of 0x80, the body is bytes 12..267 and
    /// the CMD is bytes 268..395, so the file must be at least 396 bytes long.
    /// </summary>
    public static Parsed Parse(byte[] d)
    {   // 12 byte header: CTH, then the body's length and the CMD's length; body and CMD follow
        if (d.Length < 12 || d[0] != 'C' || d[1] != 'T' || d[2] != 'H') throw new InvalidDataException("Not a creation file (no CTH header).");
        uint bodyLen = BE(d, 4), cmdLen = BE(d, 8);
        // The sum is done in long so that two large uint lengths can't wrap around and pass the
        // check; passing it also keeps the int casts below in range.
        if ((long)12 + bodyLen + cmdLen > d.Length) throw new InvalidDataException("The creation file is cut short.");
        var body = d.AsSpan(12, (int)bodyLen).ToArray();
        var cmd = d.AsSpan(12 + (int)bodyLen, (int)cmdLen).ToArray();
        if (body.Length < 4 || Encoding.ASCII.GetString(body, 0, 4) != "QCMP") throw new InvalidDataException("Unexpected creation data (no QCMP).");
        var (id, name) = ParseCmd(cmd);
        return new Parsed(body, cmd, id, name);
    }

    /// <summary>
    /// Needs at least 100 bytes because the id is read from bytes 96..99.
    /// </summary>
    public static (uint Id, string Name) ParseCmd(byte[] c)
    {   // the CMD starts with the magic bfdb1acd
        if (c.Length < 100 || c[0] != 0xbf || c[1] != 0xdb || c[2] != 0x1a || c[3] != 0xcd) throw new InvalidDataException("Unexpected creation metadata.");
        // If no NUL is found, all 26 bytes are used; Latin1 maps each byte to one char, so bytes
        // 'A','B',0 at offset 44 give end 46 and the name "AB".
        int end = Array.IndexOf(c, (byte)0, 44, 26);   // name: NUL-terminated, at most 26 bytes from offset 44
        if (end < 0) end = 44 + 26;
        return (BE(c, 96), Encoding.Latin1.GetString(c, 44, end - 44));
    }

    /// <summary>
    /// Reads four bytes most significant first, so 00 00 01 02 gives 258.
    /// </summary>
    private static uint BE(byte[] d, int o) => (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    /// <summary>
    /// Maps the online type name to the game's folder name, where KART becomes VEHICLE; any other
    /// type throws.
    /// </summary>
    public static string Folder(string apiType) => apiType switch { "CHARACTER" => "CHARACTER", "KART" => "VEHICLE", "TRACK" => "TRACK", _ => throw new InvalidDataException($"Unknown creation type {apiType}.") };

    /// <summary>
    /// Replaces each character Windows forbids in file names with '_' and trims the result; a name
    /// that ends up empty becomes "Creation".
    /// </summary>
    private static string FileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return cleaned.Length != 0 ? cleaned : "Creation";
    }

    /// <summary>
    /// A missing file, unreadable file or bad JSON all give an empty index, so the next SaveIndex
    /// overwrites whatever was there.
    /// </summary>
    private static Dictionary<string, Entry> LoadIndex()
    {
        try
        {
            if (File.Exists(IndexFile))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexFile)) ?? new Dictionary<string, Entry>();
        }
        catch { }
        return new Dictionary<string, Entry>();
    }

    private static void SaveIndex(Dictionary<string, Entry> ix)
    {
        Directory.CreateDirectory(Paths.LauncherData);
        File.WriteAllText(IndexFile, JsonSerializer.Serialize(ix, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Install a downloaded creation for the game to load. Returns the path of its
    // files without the extension.
    public static string Installed(RemoteCreation c) => LoadIndex().TryGetValue(c.Id.ToString(), out var e) && File.Exists(e.Stem + ".CMD") ? e.Stem : null;

    /// <summary>
    /// Parsing comes first, so a bad download throws before any file or index entry is touched.
    /// </summary>
    public static string Install(RemoteCreation c, string downloadDir)
    {
        var p = Parse(File.ReadAllBytes(Path.Combine(downloadDir, "data.bin")));
        var folder = Path.Combine(DataDir, "LOCAL", Folder(c.Type));
        Directory.CreateDirectory(folder);
        var index = LoadIndex();
        var previous = index.TryGetValue(c.Id.ToString(), out var old) ? old.Stem : null;
        // Any CMD in the target folder starting with the same eight-hex id blocks the install,
        // unless its path without ".CMD" equals this creation's previous stem (ignoring case).
        foreach (var file in Directory.GetFiles(folder, $"{p.LocalId:X8}_*.CMD"))
            if (!string.Equals(file[..^4], previous, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"“{Path.GetFileNameWithoutExtension(file)}” already uses this creation's id ({p.LocalId:X8}); installing would replace it.");
        // Deletes the earlier files and index entry, which is why the index is loaded again before
        // the new entry is added.
        Remove(c);  // reinstalling a creation replaces its files
        // Prefers the name from the CMD and falls back to the online name; a LocalId of 0x1A2B
        // gives a prefix of "00001A2B_".
        var name = $"{p.LocalId:X8}_{FileName(p.Name.Length > 0 ? p.Name : c.Name)}";
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path + (c.Type == "TRACK" ? ".TRK" : ".SAV"), p.Body);
        File.WriteAllBytes(path + ".CMD", p.Cmd);
        var big = Path.Combine(downloadDir, "preview.png");
        var small = Path.Combine(downloadDir, "preview_small.png");
        if (File.Exists(big)) File.Copy(big, path + ".PNG", true);
        // The small picture is made from preview.png if it exists, otherwise from
        // preview_small.png; with neither, no picture files are written.
        if (File.Exists(big) || File.Exists(small)) WriteSmall(File.Exists(big) ? big : small, path + "_SMALL.PNG");
        var indexOut = LoadIndex();
        indexOut[c.Id.ToString()] = new Entry(c.Type, path, false);
        SaveIndex(indexOut);
        return path;
    }

    /// <summary>
    /// For each entry marked RemixPatched, clears bit 0x80 of byte 0x8C in its CMD if it is set
    /// (0xC1 becomes 0x41). The entry is then marked unpatched even if the CMD is gone. The count
    /// is of entries, not of files rewritten. An exception skips the entry and leaves it marked.
    /// ToList lets entries be replaced during the loop.
    /// </summary>
    public static int UndoRemixPatches()
    {
        var index = LoadIndex();
        var changed = 0;
        foreach (var (id, e) in index.ToList())
        {
            if (!e.RemixPatched) continue;
            var cmd = e.Stem + ".CMD";
            try
            {
                if (File.Exists(cmd))
                {
                    var b = File.ReadAllBytes(cmd);
                    if (b.Length > RemixByte && (b[RemixByte] & RemixBit) != 0)
                    {
                        b[RemixByte] &= unchecked((byte)~RemixBit);
                        File.WriteAllBytes(cmd, b);
                    }
                }
                index[id] = e with { RemixPatched = false };
                changed++;
            }
            catch { }
        }
        if (changed > 0) SaveIndex(index);
        return changed;
    }

    // Installs recorded in installed.json under a numeric key whose files are still there.
    public static List<(int Id, string Stem)> OldInstalls() => LoadIndex().Where(kv => int.TryParse(kv.Key, out _) && File.Exists(kv.Value.Stem + ".CMD")).Select(kv => (int.Parse(kv.Key), kv.Value.Stem)).ToList();

    // Delete one of the old installs' files and forget it.
    public static void ForgetOldInstall(string key, string stem)
    {
        // Deletes whichever of the six possible files exist, including .STAT, which Install never
        // writes; the key is dropped even if no file existed.
        foreach (var x in new[] { ".SAV", ".TRK", ".CMD", ".PNG", "_SMALL.PNG", ".STAT" })
            if (File.Exists(stem + x)) File.Delete(stem + x);
        var ix = LoadIndex();
        ix.Remove(key);
        SaveIndex(ix);
    }

    // Write a 128x128 small picture from a larger one.
    public static void WriteSmallFrom(string big, string small) => WriteSmall(big, small);

    /// <summary>
    /// OnLoad decodes the whole file at EndInit. Each axis is scaled on its own to 128, so a
    /// 256x128 picture gets factors 0.5 and 1.0 and is stretched to square. File.Create overwrites
    /// any existing output.
    /// </summary>
    static void WriteSmall(string from, string to)
    {
        var src = new BitmapImage(); src.BeginInit(); src.CacheOption = BitmapCacheOption.OnLoad; src.UriSource = new Uri(from); src.EndInit();
        BitmapSource s = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        if (s.PixelWidth != SmallSize || s.PixelHeight != SmallSize) s = new TransformedBitmap(s, new System.Windows.Media.ScaleTransform((double)SmallSize / s.PixelWidth, (double)SmallSize / s.PixelHeight));
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(s));
        using var f = File.Create(to);
        enc.Save(f);
    }

    // Remake installed small pictures that aren't 128 pixels wide from the large one.
    public static int FixSmallThumbnails()
    {
        // Only entries with both the small and the large picture are looked at. A small picture
        // 128 wide but of another height is left as is, and any decoding or writing error skips
        // that entry.
        var changed = 0;
        foreach (var e in LoadIndex().Values)
        {
            var small = e.Stem + "_SMALL.PNG"; var big = e.Stem + ".PNG";
            if (!File.Exists(small) || !File.Exists(big)) continue;
            try
            {
                var f = BitmapDecoder.Create(new Uri(small), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                if (f.PixelWidth == SmallSize) continue;
                WriteSmall(big, small); changed++;
            }
            catch { }
        }
        return changed;
    }

    // Rename installs whose files aren't named after the id and name in their CMD.
    // An install is left alone if a creation already has the name it should have.
    public static int FixCutNames()
    {
        // The expected stem is rebuilt from the CMD's id and name in the same folder. An entry is
        // skipped if it already matches (ignoring case) or if a CMD with the target name exists,
        // so no install overwrites another. Files are moved before the index entry is updated.
        var index = LoadIndex();
        var changed = 0;
        foreach (var (id, e) in index.ToList())
        {
            try
            {
                if (!File.Exists(e.Stem + ".CMD")) continue;
                var (localId, name) = ParseCmd(File.ReadAllBytes(e.Stem + ".CMD"));
                var should = Path.Combine(Path.GetDirectoryName(e.Stem), $"{localId:X8}_{FileName(name)}");
                if (string.Equals(should, e.Stem, StringComparison.OrdinalIgnoreCase) || File.Exists(should + ".CMD")) continue;
                foreach (var ext in new[] { ".SAV", ".TRK", ".CMD", ".PNG", "_SMALL.PNG", ".STAT" })
                    if (File.Exists(e.Stem + ext)) File.Move(e.Stem + ext, should + ext);
                index[id] = e with { Stem = should };
                changed++;
            }
            catch { }
        }
        if (changed > 0) SaveIndex(index);
        return changed;
    }

    // Look over the creations in the game's folders and report names that don't
    // start with an id, ids that don't match the CMD, missing files, checksums that
    // don't match and creations sharing an id.
    public static List<string> Check()
    {
        // The fixers run first, so the folder scan below sees the renamed files and remade
        // pictures; an exception from either is ignored.
        var found = new List<string>();
        var renamed = 0; var remade = 0; var inspected = 0;
        try { renamed = FixCutNames(); } catch { }
        try { remade = FixSmallThumbnails(); } catch { }
        if (renamed > 0) found.Add($"Renamed {renamed} download(s) to their full names.");
        if (remade > 0) found.Add($"Remade {remade} small menu picture(s).");
        // Duplicate ids are collected per folder, so the same id in two different folders is not
        // reported.
        foreach (var source in new[] { "LOCAL", "UPLOAD", "DOWNLOAD" })
            foreach (var kind in new[] { "CHARACTER", "VEHICLE", "TRACK" })
            {
                var dir = Path.Combine(DataDir, source, kind);
                if (!Directory.Exists(dir)) continue;
                var byId = new Dictionary<uint, List<string>>();
                foreach (var cmd in Directory.GetFiles(dir, "*.CMD"))
                {
                    inspected++;
                    var stem = cmd[..^4];
                    var name = Path.GetFileName(stem);
                    var where = $"{source}\\{kind}\\{name}";
                    // The name must be eight hex digits, an underscore and at least one more
                    // character; "00001A2B_Kart" passes, while "Kart" is reported and skips the
                    // remaining checks.
                    if (name.Length < 10 || name[8] != '_' || !uint.TryParse(name[..8], System.Globalization.NumberStyles.HexNumber, null, out var idFromName)) { found.Add($"{where}: the name doesn't start with an id, so the game can't find it."); continue; }
                    try { var cmdId = ParseCmd(File.ReadAllBytes(cmd)).Id; if (cmdId != idFromName) found.Add($"{where}: named {idFromName:X8} but its .CMD says {cmdId:X8}."); }
                    catch { found.Add($"{where}: its .CMD (the creation's info) is damaged."); }
                    // Tracks under UPLOAD are exempt from the missing-body check.
                    if (!(source == "UPLOAD" && kind == "TRACK")) {
                        if (!File.Exists(stem + (kind == "TRACK" ? ".TRK" : ".SAV"))) found.Add($"{where}: the creation itself ({(kind == "TRACK" ? ".TRK" : ".SAV")}) is missing.");
                    }
                    if (!File.Exists(stem + ".PNG")) found.Add($"{where}: no picture (.PNG); it shows blank in the menus.");
                    var body = stem + (kind == "TRACK" ? ".TRK" : ".SAV");
                    // Checksums are only checked outside LOCAL and only when the body exists; a
                    // read error or a throw from Valid adds nothing.
                    if (source != "LOCAL" && File.Exists(body))
                    {
                        try { if (!CreationDownload.Valid(File.ReadAllBytes(cmd), File.ReadAllBytes(body))) found.Add($"{where}: its checksums don't match its contents; the game will delete it."); }
                        catch { }
                    }
                    if (!byId.TryGetValue(idFromName, out var list)) byId[idFromName] = list = new List<string>();
                    list.Add(name);
                }
                foreach (var kv in byId.Where(k => k.Value.Count > 1))
                    found.Add($"{source}\\{kind}: {string.Join(" and ", kv.Value)} share the id {kv.Key:X8}; the game may load the wrong one.");
            }
        // "Everything is in order" is added only when nothing else was reported, since the count
        // is checked before this line is inserted at the front.
        found.Insert(0, $"Checked {inspected} creation(s).{(found.Count == 0 ? " Everything is in order." : "")}");
        return found;
    }

    /// <summary>
    /// A creation missing from the index changes nothing; otherwise each existing file is deleted
    /// and the entry is removed.
    /// </summary>
    public static void Remove(RemoteCreation c)
    {
        var index = LoadIndex();
        if (index.TryGetValue(c.Id.ToString(), out var e))
        {
            foreach (var x in new[] { ".SAV", ".TRK", ".CMD", ".PNG", "_SMALL.PNG", ".STAT" })
                if (File.Exists(e.Stem + x)) File.Delete(e.Stem + x);
            index.Remove(c.Id.ToString());
            SaveIndex(index);
        }
    }
}
