using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace MNRLauncher.Core;

public class ModInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
}

public class Mod
{
    public string Folder { get; init; } = "";
    public ModInfo Info { get; init; } = new();
    public int FileCount { get; init; }
    public bool Enabled { get; set; }

    /// <summary>
    /// The folder name is the key stored in settings.EnabledMods, so renaming a folder disables the
    /// mod.
    /// </summary>
    public string Id => Path.GetFileName(Folder);
    public bool HasPatches => File.Exists(PatchFile);
    public string PatchFile => Path.Combine(Folder, "patches.txt");
    public string FilesDir => Path.Combine(Folder, "files");
    public string? Preview => File.Exists(Path.Combine(Folder, "preview.png")) ? Path.Combine(Folder, "preview.png") : null;
    public string DisplayName => !string.IsNullOrWhiteSpace(Info.Name) ? Info.Name : Id;
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Info.Author)) parts.Add("by " + Info.Author);
            parts.Add("v" + Info.Version);
            // Singular only for exactly one file; zero reads "0 files".
            parts.Add(FileCount == 1 ? "1 file" : $"{FileCount} files");
            if (HasPatches) parts.Add("patches");
            return string.Join("  ·  ", parts);
        }
    }
}

/// <summary>
/// Mods are folders in the mods directory:
/// <c>files</c> the game files, <c>patches.txt</c> code patches, <c>mod.json</c> metadata,
/// <c>preview.png</c> a preview for the launcher to show.
/// </summary>
public static class ModManager
{
    internal static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>All mods on disk, enabled ones first, in load order. Unknown folders are listed as disabled.</summary>
    public static List<Mod> Scan(Settings settings)
    {
        Directory.CreateDirectory(Paths.ModsDir);
        var mods = new List<Mod>();
        foreach (var dir in Directory.GetDirectories(Paths.ModsDir))
        {
            var info = new ModInfo();
            var meta = Path.Combine(dir, "mod.json");
            // A missing, unreadable or malformed mod.json leaves the defaults, so one bad mod
            // never stops the scan.
            try { if (File.Exists(meta)) info = JsonSerializer.Deserialize<ModInfo>(File.ReadAllText(meta), JsonOpts) ?? info; }
            catch (Exception) { }
            string files = Path.Combine(dir, "files");
            int count = Directory.Exists(files) ? Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Count() : 0;
            mods.Add(new Mod { Folder = dir, Info = info, FileCount = count, Enabled = settings.EnabledMods.Contains(Path.GetFileName(dir)) });
        }
        // Enabled mods sort by their position in EnabledMods; disabled ones all get int.MaxValue
        // and fall back to name order.
        return mods.OrderBy(m => m.Enabled ? settings.EnabledMods.IndexOf(m.Id) : int.MaxValue)
                   .ThenBy(m => m.DisplayName).ToList();
    }

    /// <summary>Unpacks a mod archive into the mods folder. Returns the new folder.</summary>
    public static string Import(string archive)
    {
        // The archive name becomes the folder name, with a " (2)"-style suffix if taken.
        string dest = Unique(Path.Combine(Paths.ModsDir, SafeName(Path.GetFileNameWithoutExtension(archive))));
        using var zip = ZipFile.OpenRead(archive);
        // Archives made by zipping a folder usually hold everything under one top folder — strip it.
        string strip = "";
        var tops = zip.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0]).Distinct().ToList();
        // Strip only when every entry shares one top folder other than a mod's own "files" and none
        // sits at the archive root, so "a/x" and "a/y" unpack as "x" and "y" but "a/x" with "b.txt"
        // keeps "a/".
        if (tops.Count == 1 && tops[0] != "files" && zip.Entries.All(e => e.FullName.Replace('\\', '/').Contains('/'))) strip = tops[0] + "/";
        foreach (var entry in zip.Entries)
        {
            string rel = entry.FullName.Replace('\\', '/');
            if (strip.Length > 0) rel = rel[strip.Length..];
            // Directory entries and the stripped top folder itself give nothing to extract.
            if (rel.Length == 0 || rel.EndsWith("/")) continue;
            string target = Path.GetFullPath(Path.Combine(dest, rel));
            // Entries whose full path would land outside dest, such as "../x", are skipped; the
            // separator keeps a sibling like "dest2" from matching.
            if (!target.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
        return dest;
    }

    public static void Export(Mod mod, string archive)
    {
        // CreateFromDirectory throws if the archive already exists, so an existing one is removed
        // first.
        if (File.Exists(archive)) File.Delete(archive);
        // Without the base directory the archive holds files, mod.json and so on at its root,
        // which Import reads back as is.
        ZipFile.CreateFromDirectory(mod.Folder, archive, CompressionLevel.Optimal, includeBaseDirectory: false);
    }

    /// <summary>Creates an empty mod the user can fill in by hand. Returns the folder.</summary>
    public static string CreateEmpty(string name, string author)
    {
        string dir = Unique(Path.Combine(Paths.ModsDir, SafeName(name)));
        Directory.CreateDirectory(Path.Combine(dir, "files"));
        File.WriteAllText(Path.Combine(dir, "mod.json"),
            JsonSerializer.Serialize(new ModInfo { Name = name, Author = author, Description = "" }, JsonOpts));
        File.WriteAllText(Path.Combine(dir, "patches.txt"),
            "# Data patches, one per line: <byte|be16|be32|bef32> <hex address> <value>\n" +
            "# (addresses in the 1.11 EBOOT's data, as in MNR\\patches\\patches_v111.txt)\n");
        return dir;
    }

    /// <summary>The value for MNR_MOD_DIRS and MNR_MOD_PATCHES, enabled mods in load order.</summary>
    public static (string dirs, string patches) Environment(IEnumerable<Mod> enabledInOrder)
    {
        // Materialised once because the sequence is walked twice.
        var list = enabledInOrder.ToList();
        return (
            dirs: string.Join(";", list.Select(m => m.Folder)),
            patches: string.Join(";", list.Where(m => m.HasPatches).Select(m => m.PatchFile)));
    }

    /// <summary>File paths two enabled mods both provide.</summary>
    public static List<string> Conflicts(IEnumerable<Mod> enabledInOrder)
    {
        // Keyed case-insensitively to match Windows paths, so "A.bin" and "a.bin" count as one
        // file.
        var owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<string>();
        foreach (var mod in enabledInOrder)
        {
            if (!Directory.Exists(mod.FilesDir)) continue;
            foreach (var file in Directory.EnumerateFiles(mod.FilesDir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(mod.FilesDir, file);
                // The mod seen first keeps the file, so the order given decides the winner; a
                // third mod gives one more line naming the same first owner.
                if (owner.TryGetValue(rel, out var first)) conflicts.Add($"{rel}: {first} wins over {mod.DisplayName}");
                else owner[rel] = mod.DisplayName;
            }
        }
        return conflicts;
    }

    public static string SafeName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Trim();
        // A name that is blank after cleaning becomes "mod".
        return s.Length > 0 ? s : "mod";
    }

    public static string Unique(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path)) return path;
        // Counts up from 2 until neither a folder nor a file has that name; never returns the
        // taken path.
        for (int i = 2; ; i++) { string p = $"{path} ({i})"; if (!Directory.Exists(p) && !File.Exists(p)) return p; }
    }
}
