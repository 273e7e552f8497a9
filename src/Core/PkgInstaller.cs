namespace MNRLauncher.Core;

// SKELETON: to be written.
public static class PkgInstaller
{
    public static string ContentId(string file) => throw new NotImplementedException();
    public static bool IsDlc(string file) => throw new NotImplementedException();
    public static (string ContentId, int Files) Install(string file, string hdd0, bool overwrite, bool needsGame) => throw new NotImplementedException();
    public static (string Name, int Files, List<string> Skipped) ExtractMod(string file, string modsDir) => throw new NotImplementedException();
}
