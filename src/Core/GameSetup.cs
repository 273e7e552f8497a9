namespace MNRLauncher.Core;

// SKELETON: to be written.
public static class GameSetup
{
    public delegate void Report(string text, double fraction);
    public static bool DiscDone => false;
    public static bool UpdateDone => false;
    public static bool VoiceReady => false;
    public static bool RuntimePresent => false;
    public static bool BuildDone => false;
    public static bool Complete => false;
    public static long FreeBytes() => 0;
    public static long BytesAlreadyThere() => 0;
    public static void UseSystemUpdate(string pup) => throw new NotImplementedException();
    public static Task FetchRuntime(Report report, CancellationToken ct) => throw new NotImplementedException();
    public static Task InstallDisc(string source, Report report, CancellationToken ct) => throw new NotImplementedException();
    public static Task InstallUpdate(string pkg, Report report, CancellationToken ct) => throw new NotImplementedException();
    public static Task EnsureTools(Report report, CancellationToken ct) => throw new NotImplementedException();
    public static Task Build(Report report, Action<string> log, CancellationToken ct) => throw new NotImplementedException();
}
