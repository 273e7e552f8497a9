/*
 * Runs GameRunner.Start on a shell script placed at the game's path, which hands its arguments to
 * Game.dll from the test output. MNR_STUB_EXIT=3 in the extra environment makes that program end
 * with code 3, so the test reads the launch log and the message EarlyExit raises.
 */
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>Play: the launch, with the game stand-in in the game's place.</summary>
public class PlayTests : RootTest
{
    [Fact]
    public void TheGameGetsItsSwitchesAndTheHelperAndAnEarlyExitIsExplained()
    {
        var exe = Put("re/recomp/out_v111/mnr.exe",
            $"#!/bin/sh\nexec dotnet \"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" \"$@\"\n");
        // The script needs the execute bit; SetUnixFileMode only works on a Unix host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The stored password is sealed with Windows' DPAPI, so here the helper reads no account.
        var s = new Settings { FpsCap = 60, ServerAddress = "127.0.0.1", RpcnUser = "kartfan",
            RpcnPasswordProtected = "sealed", ExtraEnvironment = "MNR_STUB_EXIT=3" };
        var early = new TaskCompletionSource<string>();
        // TrySetResult keeps the first message and ignores later ones.
        Action<string> seen = m => early.TrySetResult(m);
        // EarlyExit belongs to the type, so the handler is removed in finally to keep it from
        // reaching other tests.
        GameRunner.EarlyExit += seen;
        try
        {
            GameRunner.Start(s, []);
            Assert.True(early.Task.Wait(30000), "no early exit");
        }
        finally { GameRunner.EarlyExit -= seen; }

        var log = File.ReadAllLines(Path.Combine(Paths.LogsDir, "last_run.txt"));
        // The log must hold the launch arguments and these environment lines, among others.
        Assert.Subset(log.ToHashSet(), new HashSet<string> { $"args: {Paths.Eboot} --boot", "MNR_NET=1", "MNR_NP_ID=kartfan",
            $"MNR_NP_HELPER=127.0.0.1:{GameRunner.Tickets(s).Port}", "MNR_FPS_CAP=60" });
        // The message starts with the exit code's meaning, then the log's last lines.
        Assert.StartsWith(GameRunner.ExitMeaning(3) + "\n\nLast lines of logs\\last_run.txt:\n", early.Task.Result);
        // It ends with the helper's 503, since the sealed password can't be read here.
        Assert.EndsWith("\nticket: 503 No RPCN account is set up in the launcher (Settings > Online).", early.Task.Result);
    }
}
