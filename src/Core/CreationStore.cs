using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace MNRLauncher.Core;

/// <summary>
/// Your creations and their shareable form. A creation is one custom thing (a mod,
/// track, kart, character or avatar) as the game wrote it: a <c>.SAV</c>/<c>.TRK</c>
/// with a <c>.CMD</c> beside it (<c>.MOD</c>, <c>.KRT</c>, <c>.CHR</c>) and screenshots.
/// A creation file is just those files in a zip with the small manifest that names
/// what they are: a file you keep, mail to a friend, or drop into your creations
/// folder to share.
/// </summary>
public static class CreationStore
{
    /// <summary>
    /// Extensions that mark a group as a real creation; .CMD and .png alone don't. Compared
    /// upper-case, so entries must stay upper-case.
    /// </summary>
    private static readonly string[] s_dataExt = { ".SAV", ".TRK", ".MOD", ".KRT", ".CHR", ".BIN" };

    /// <summary>Every creation under the creations folder, grouped by name, newest first.</summary>
    public static List<Creation> Scan()
    {
        var root = Paths.CreationsDir;
        var list = new List<Creation>();
        if (!Directory.Exists(root)) return list;

        // Walks every subfolder, so LOCAL, UPLOAD, DOWNLOAD and DLC all land in one list.
        var all = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList();
        // Files sharing a folder and stem (minus picture suffixes) form one creation; case is
        // ignored so NAME.SAV and name_small.png group together.
        var groups = all.GroupBy(f => Path.Combine(Path.GetDirectoryName(f)!, StemOf(f)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var g in groups)
        {
            var files = g.ToList();
            var hasData = files.Any(f => s_dataExt.Contains(Path.GetExtension(f).ToUpperInvariant()));
            var pictures = files.Where(f => Path.GetExtension(f).Equals(".png", StringComparison.OrdinalIgnoreCase)).ToList();
            var kind = KindOf(g.Key, files);
            // A group without data or a recognised kind is dropped, unless it sits under an
            // AVATARS path: avatars are pictures only.
            if (!hasData && kind == "Other" && !g.Key.Contains("AVATARS", StringComparison.OrdinalIgnoreCase))
                continue; // stray pictures or notes, not a creation

            // Kind falls back to "Avatar" whenever no data file is present, even for groups kept
            // for another reason.
            list.Add(new Creation
            {
                Name = Path.GetFileName(g.Key),
                Source = SourceOf(g.Key),
                Kind = hasData ? kind : "Avatar",
                Files = files.Select(f => Path.GetRelativePath(root, f)).ToList(),
                Thumbnail = pictures.OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault(),
                Bytes = files.Sum(f => new FileInfo(f).Length),
                Modified = files.Max(f => File.GetLastWriteTime(f)),
            });
        }
        return list.OrderByDescending(c => c.Modified).ToList();
    }

    /// <summary>
    /// Only the first matching suffix is removed; "_THUMB" is checked before "_THUMBNAIL", so
    /// "X_THUMBNAIL" keeps its full stem.
    /// </summary>
    private static string StemOf(string f)
    {
        var stem = Path.GetFileNameWithoutExtension(f);
        foreach (var suffix in new[] { "_SMALL", "_LARGE", "_THUMB", "_THUMBNAIL" })
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return stem[..^suffix.Length];
        return stem;
    }

    private static string SourceOf(string key)
    {
        // Separators are normalised so the folder checks work whichever slash the path carries; an
        // unmatched path gives an empty source.
        var s = key.ToUpperInvariant().Replace('/', '\\');
        if (s.Contains("\\DOWNLOAD\\")) return "Downloaded";
        if (s.Contains("\\LOCAL\\")) return "Mine";
        if (s.Contains("\\UPLOAD\\")) return "Uploaded";
        if (s.Contains("\\DLC\\")) return "DLC";
        return "";
    }

    private static string KindOf(string key, List<string> files)
    {
        var k = key.ToUpperInvariant();
        // Order matters: a .TRK file or a TRACK path wins over any kart or character hint in the
        // same path.
        if (files.Any(f => f.EndsWith(".TRK", StringComparison.OrdinalIgnoreCase)) || k.Contains("TRACK")) return "Track";
        if (k.Contains("VEHICLE") || k.Contains("KART")) return "Kart";
        if (k.Contains("CHARACTER") || k.Contains("CHAR")) return "Character";
        return "Other";
    }

    // -- export --------------------------------------------------------------

    /// <summary>Writes a creation and its pictures to one shareable file.</summary>
    public static void Export(Creation c, string archive, string author, string description)
    {
        // Any older file at the target is removed first, since Create mode can't open an existing
        // archive.
        if (File.Exists(archive)) File.Delete(archive);
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);

        var manifest = new CreationManifest
        {
            Name = c.Name, Kind = c.Kind, Author = author, Description = description,
            Files = c.Files.Select(f => f.Replace('\\', '/')).ToList(),
        };
        // The manifest is written before the files; its entry stream must be closed before the
        // next entry is created.
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            w.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        // Entry paths use '/' and the "files/" prefix that Import strips off again.
        foreach (var f in c.Files)
            zip.CreateEntryFromFile(Path.Combine(Paths.CreationsDir, f), "files/" + f.Replace('\\', '/'));
    }

    // -- import --------------------------------------------------------------

    /// <summary>The manifest inside a creation file, without unpacking anything.</summary>
    public static CreationManifest ReadManifest(string archive)
    {
        using var zip = ZipFile.OpenRead(archive);
        var entry = zip.GetEntry("manifest.json")
                    ?? throw new InvalidDataException("Not a creation file (no manifest.json).");
        using var r = new StreamReader(entry.Open());
        var m = JsonSerializer.Deserialize<CreationManifest>(r.ReadToEnd(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("The manifest couldn't be read.");
        // Format is checked so an unrelated zip that happens to hold a manifest.json is refused.
        if (m.Format != "mnrcreation")
            throw new InvalidDataException("Not a ModNation Racers creation file.");
        return m;
    }

    /// <summary>Which of a file's creations already exist (the ones that would be overwritten).</summary>
    public static List<string> Collisions(string archive) =>
        ReadManifest(archive).Files.Where(f => File.Exists(Path.Combine(Paths.CreationsDir, f))).ToList();

    /// <summary>Unpacks a creation file into your creations folder. Returns what came in.</summary>
    public static CreationManifest Import(string archive)
    {
        var manifest = ReadManifest(archive);
        var root = Path.GetFullPath(Paths.CreationsDir);

        using var zip = ZipFile.OpenRead(archive);
        // Only entries under "files/" are unpacked; directory entries (ending in '/') are skipped.
        // The manifest list is not consulted.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("files/") && !e.FullName.EndsWith("/")))
        {
            // Keep the target inside the creations folder, whatever the archive says.
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName[6..]));
            // Entries resolving outside the root, or to the root itself, are skipped silently
            // rather than failing the import.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are replaced; use Collisions beforehand to warn.
            entry.ExtractToFile(target, overwrite: true);
        }
        return manifest;
    }
}
