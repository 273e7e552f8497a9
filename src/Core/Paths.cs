using System.IO;

namespace MNRLauncher.Core;

public static class Paths
{
    /// <summary>
    /// The install root holding the re, extracted, hdd0 and mods folders.
    /// Taken from MNR_ROOT, else found by walking up from where the launcher runs, else the folder the user picked.
    /// </summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        string? env = Environment.GetEnvironmentVariable("MNR_ROOT");
        // An MNR_ROOT naming a folder that does not exist is ignored rather than used.
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return Path.GetFullPath(env);

        // Running from inside an install or build tree — look above it first.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "re", "recomp")) ||
                Directory.Exists(Path.Combine(d.FullName, "extracted", "PS3_GAME")))
                return d.FullName;

        // A folder the user picked earlier.
        string? chosen = ChosenRoot();
        if (chosen != null) return chosen;

        // Otherwise the default suggestion — a Games\MNR folder in the user's profile.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "MNR");
    }

    // The folder the user picked, remembered where the updater's state files live.

    public static string RootPointerFile => Path.Combine(Updater.AppDataDir, "root.txt");

    public static string? ChosenRoot()
    {
        try
        {
            if (!File.Exists(RootPointerFile)) return null;
            string p = File.ReadAllText(RootPointerFile).Trim();
            // A blank pointer file counts as no choice; relative text resolves against the current
            // directory.
            return p.Length > 0 ? Path.GetFullPath(p) : null;
        }
        catch (Exception) { return null; }
    }

    public static void SetChosenRoot(string folder)
    {
        // The app data folder may not exist yet on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(RootPointerFile)!);
        File.WriteAllText(RootPointerFile, Path.GetFullPath(folder));
    }

    /// <summary>True once the game has been built next to the launcher.</summary>
    public static bool Installed => File.Exists(GameExe) && Directory.Exists(GameData);

    public static string ReDir => Path.Combine(Root, "re");
    public static string GameExe => Path.Combine(ReDir, "recomp", "out_v111", "mnr.exe");

    /// <summary>The CPU target the game was built for, from march.txt beside it; haswell if unknown.</summary>
    public static string GameExeMarch
    {
        get
        {
            try
            {
                string f = Path.Combine(Path.GetDirectoryName(GameExe)!, "march.txt");
                // Any read failure also falls back to haswell.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "haswell";
            }
            catch (Exception) { return "haswell"; }
        }
    }
    public static string Eboot => Path.Combine(ReDir, "bin_v111", "EBOOT.elf");
    public static string GameData => Path.Combine(Root, "extracted", "PS3_GAME");
    public static string Hdd0 => Path.Combine(Root, "hdd0");
    public static string InstalledUsrdir => Path.Combine(Hdd0, "game", "BCUS98167", "USRDIR");
    public static string CreationsDir => Path.Combine(Hdd0, "game", "BCUS98167_UCC", "USRDIR");
    public static string ModsDir => Path.Combine(Root, "mods");
    public static string LogsDir => Path.Combine(Root, "logs");
    public static string LauncherData => Path.Combine(Root, "launcher", "data");
    public static string SettingsFile => Path.Combine(LauncherData, "settings.json");
    public static string DownloadsDir => Path.Combine(LauncherData, "downloads");

    public static void EnsureFolders()
    {
        // Root itself and Hdd0 are not created here; CreateDirectory does nothing for folders
        // already present.
        foreach (var d in new[] { ModsDir, LogsDir, LauncherData, DownloadsDir }) Directory.CreateDirectory(d);
    }
}
