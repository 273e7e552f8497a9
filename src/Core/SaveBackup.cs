using System.IO;
using System.IO.Compression;

namespace MNRLauncher.Core;

/// <summary>
/// Timestamped zip copies of a profile's save folder, keeping the newest few for each
/// profile.
/// </summary>
public static class SaveBackup
{
    public static string Dir => Path.Combine(Paths.LauncherData, "save_backups");
    private const int Keep = 10;

    /// <summary>Zip <paramref name="p"/>'s whole save folder into a dated file under
    /// <see cref="Dir"/>; returns the path, or null when there is no save yet.</summary>
    public static string? Make(Profile p, string reason)
    {
        // A folder with no files in any subfolder counts as having no save, so nothing gets backed
        // up.
        if (!Directory.Exists(p.Folder) || !Directory.EnumerateFiles(p.Folder, "*", SearchOption.AllDirectories).Any())
            return null;
        Directory.CreateDirectory(Dir);
        // The profile name becomes a file-name prefix with invalid characters replaced; two names
        // that differ only in those characters share a prefix and so share one pruning set.
        var tag = p.IsDefault ? "default" : string.Concat(p.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // Two backups with the same reason in the same second go to the same path, and
        // CreateFromDirectory throws when the file already exists.
        var file = Path.Combine(Dir, $"{tag}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{reason}.zip");
        ZipFile.CreateFromDirectory(p.Folder, file, CompressionLevel.Optimal, includeBaseDirectory: false);
        // Keep the newest few of *this* profile's backups only: the date after the tag keeps out a
        // profile whose name is this one's followed by "_" and more.
        foreach (var old in new DirectoryInfo(Dir).GetFiles(tag + "_????-??-??_??-??-??_*.zip")
                     .OrderByDescending(f => f.CreationTimeUtc).Skip(Keep))
        {
            // Deleting old backups is best effort; a locked file is just kept.
            try { old.Delete(); } catch (Exception) { }
        }
        return file;
    }

    /// <summary>Back up the active profile's save folder; never throws.</summary>
    public static void Active(Settings s, string reason)
    {
        try { Make(Profiles.Active(s), reason); } catch (Exception) { /* a failed backup must never block the launch */ }
    }
}
