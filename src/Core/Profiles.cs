using System.IO;

namespace MNRLauncher.Core;

/// <summary>One set of saves: the game's normal save folder (the default) or a folder of its own.</summary>
public class Profile
{
    /// <summary>The folder's name under <see cref="Profiles.Dir"/>; empty for the default.</summary>
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public bool IsDefault => Name.Length == 0;
    public bool Active { get; set; }
    public string DisplayName => (IsDefault ? "Default (the game's normal saves)" : Name) + (Active ? "  (in use)" : "");
    public override string ToString() => DisplayName;
}

/// <summary>
/// Save profiles. The game saves to its normal folder unless the launcher passes another one
/// (<c>MNR_SAVEDATA_DIR</c>); each other profile is one folder under <see cref="Dir"/>.
/// </summary>
public static class Profiles
{
    public static string Dir => Path.Combine(Paths.LauncherData, "profiles");
    public static string DefaultFolder => Path.Combine(Paths.Hdd0, "home", "00000001", "savedata");

    private static Profile Default => new() { Folder = DefaultFolder };

    /// <summary>The default first, then the other profiles by name; the active one is marked.</summary>
    public static List<Profile> List(Settings s)
    {
        var list = new List<Profile> { Default };
        if (Directory.Exists(Dir))
            list.AddRange(Directory.GetDirectories(Dir).Order(StringComparer.OrdinalIgnoreCase)
                .Select(d => new Profile { Name = Path.GetFileName(d), Folder = d }));
        var active = Active(s);
        foreach (var p in list) p.Active = string.Equals(p.Name, active.Name, StringComparison.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>The profile in use; one whose folder is gone means the default.</summary>
    public static Profile Active(Settings s)
    {
        var folder = Path.Combine(Dir, s.ActiveProfile);
        var p = s.ActiveProfile.Length > 0 && Directory.Exists(folder) ? new Profile { Name = s.ActiveProfile, Folder = folder } : Default;
        p.Active = true;
        return p;
    }

    /// <summary>Makes a new profile, with a copy of <paramref name="from"/>'s saves when given.
    /// Returns its folder (a taken name gets a number).</summary>
    public static string Create(string name, Profile? from = null)
    {
        var folder = ModManager.Unique(Path.Combine(Dir, ModManager.SafeName(name)));
        Directory.CreateDirectory(folder);
        if (from != null && Directory.Exists(from.Folder))
            foreach (var f in Directory.GetFiles(from.Folder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(from.Folder, f));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(f, target);
            }
        return folder;
    }

    public static void Rename(Profile p, string name, Settings s)
    {
        var folder = ModManager.Unique(Path.Combine(Dir, ModManager.SafeName(name)));
        Directory.Move(p.Folder, folder);
        Repoint(s, p.Name, Path.GetFileName(folder));
    }

    /// <summary>Deletes a profile and its saves; whoever used it goes back to the default.</summary>
    public static void Delete(Profile p, Settings s)
    {
        if (Directory.Exists(p.Folder)) Directory.Delete(p.Folder, true);
        Repoint(s, p.Name, "");
    }

    private static void Repoint(Settings s, string from, string to)
    {
        if (s.ActiveProfile == from) s.ActiveProfile = to;
        foreach (var a in s.Accounts.Where(a => a.SaveProfile == from)) a.SaveProfile = to;
    }
}
