/*
 * Exercises GameSetup's install steps on a root that RootTest empties before each test. The disc
 * is copied from a folder, from its PS3_GAME folder or from an ISO built on the spot. The tests
 * also install an update package, use a system update file and run the runtime's build script.
 * Each test checks the Done/Ready flags together with files on disk, progress reports and
 * exception messages.
 */
using DiscUtils.Iso9660;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

public class SetupTests : RootTest
{
    /// <summary>
    /// Where InstallDisc puts copied disc files: the extracted folder under the root, keeping the
    /// disc's relative paths.
    /// </summary>
    static string Extracted(string rel) => Path.Combine(Paths.Root, "extracted", rel);

    [Theory]
    [InlineData("folder")]
    [InlineData("PS3_GAME")]
    [InlineData("iso")]
    public async Task TheDiscIsCopiedOnceAndAShortFileAgain(string kind)
    {
        var disc = new Dictionary<string, string>
        {
            ["PS3_GAME/PARAM.SFO"] = "sfo", ["PS3_GAME/USRDIR/DATA.PSARC"] = "track data", ["PS3_UPDATE/PS3UPDAT.PUP"] = "pup",
        };
        // The three files are written into dump/ first; in the ISO case they are packed into an
        // image and the folder is deleted, so only the image can serve as the source.
        foreach (var (rel, text) in disc) Put("dump/" + rel, text);
        // For "folder" and "iso", combining with an empty part yields the dump folder itself,
        // while "PS3_GAME" points one level deeper, so InstallDisc must accept both the disc root
        // and its PS3_GAME folder.
        string source = Path.Combine(Paths.Root, "dump", kind == "PS3_GAME" ? "PS3_GAME" : "");
        if (kind == "iso")
        {
            var cd = new CDBuilder { UseJoliet = true };
            // CDBuilder takes backslash-separated paths, hence the Replace; ASCII bytes keep each
            // file's length equal to its text length.
            foreach (var (rel, text) in disc) cd.AddFile(rel.Replace('/', '\\'), System.Text.Encoding.ASCII.GetBytes(text));
            // The assignment inside the call switches source over to the image path.
            cd.Build(source = Path.Combine(Paths.Root, "disc.iso"));
            Directory.Delete(Path.Combine(Paths.Root, "dump"), true);
        }
        var seen = new List<(string Text, double F)>();
        await GameSetup.InstallDisc(source, (t, f) => seen.Add((t, f)), default);

        Assert.True(GameSetup.DiscDone);
        Assert.Equal("track data", File.ReadAllText(Extracted("PS3_GAME/USRDIR/DATA.PSARC")));
        Assert.True(GameSetup.VoiceReady);   // the PUP from PS3_UPDATE
        // 3 bytes of "sfo", 10 of "track data" and 3 of "pup" make 16, so the PUP counts among the
        // bytes already there.
        Assert.Equal(16, GameSetup.BytesAlreadyThere());
        Assert.Equal(1, seen[^1].F);
        Assert.Contains("PARAM.SFO", seen[^2].Text);   // last, so DiscDone means all is there
        // Sorting the fractions must leave them unchanged, so progress never goes backwards.
        Assert.Equal(seen.Select(r => r.F).Order(), seen.Select(r => r.F));

        // A file of the right size counts as copied; a short one (a cancelled run) is copied again.
        File.WriteAllText(Extracted("PS3_GAME/PARAM.SFO"), "SFO");
        // "SFO" is as long as "sfo", so PARAM.SFO is kept as it is; "track" is 5 of the expected
        // 10 bytes, so DATA.PSARC is copied again.
        File.WriteAllText(Extracted("PS3_GAME/USRDIR/DATA.PSARC"), "track");
        seen.Clear();
        await GameSetup.InstallDisc(source, (t, f) => seen.Add((t, f)), default);
        Assert.Equal("SFO", File.ReadAllText(Extracted("PS3_GAME/PARAM.SFO")));
        Assert.Equal("track data", File.ReadAllText(Extracted("PS3_GAME/USRDIR/DATA.PSARC")));
        // Every report before the final one concerns DATA.PSARC, so the full-size PARAM.SFO was
        // not copied again.
        Assert.All(seen.SkipLast(1), r => Assert.Contains("DATA.PSARC", r.Text));
        // Once the disc is done, an empty source completes without an exception.
        await GameSetup.InstallDisc("", (t, f) => seen.Add((t, f)), default);
    }

    [Fact]
    public async Task AFolderWithoutPS3GameIsRefused()
    {
        Put("dump/PS3_UPDATE/PS3UPDAT.PUP");
        // The refusal comes before any copying, so the extracted folder is never created.
        var e = await Assert.ThrowsAsync<IOException>(() => GameSetup.InstallDisc(Path.Combine(Paths.Root, "dump"), (_, _) => { }, default));
        Assert.Contains("PS3_GAME", e.Message);
        Assert.False(Directory.Exists(Extracted("")));
    }

    [Fact]
    public async Task TheUpdatePackageIsInstalledAndAnotherTitlesRefused()
    {
        string other = Path.Combine(Paths.Root, "other.pkg"), update = Path.Combine(Paths.Root, "update.pkg");
        // This content ID differs from the one the accepted package below uses, and the install
        // must throw and leave UpdateDone false.
        PkgBuilder.Write(other, "EP9000-BCES00701_00-MNRPATCH00000111", 3, ("USRDIR/EBOOT.BIN", [1]));
        await Assert.ThrowsAsync<IOException>(() => GameSetup.InstallUpdate(other, (_, _) => { }, default));
        Assert.False(GameSetup.UpdateDone);

        PkgBuilder.Write(update, "UP9000-BCUS98167_00-MNRPATCH00000111", 3, ("USRDIR", null), ("USRDIR/EBOOT.BIN", [1, 2, 3]));
        await GameSetup.InstallUpdate(update, (_, _) => { }, default);
        Assert.True(GameSetup.UpdateDone);
        await GameSetup.InstallUpdate("", (_, _) => { }, default);   // done: nothing to pick
    }

    [Fact]
    public void TheSystemUpdateFileEnablesVoiceChat()
    {
        string pup = Put("downloads/firmware 4.91.pup", "SCEUF");
        Assert.False(GameSetup.VoiceReady);
        GameSetup.UseSystemUpdate(pup);
        Assert.True(GameSetup.VoiceReady);
    }

    // The stand-in build as the release's build script, with a compiler file and (unless told) the update's EBOOT.BIN.
    static void Runtime(bool eboot)
    {
        // The shell script from stubs goes in under the name build.cmd; off Windows it gets its
        // execute bit so it can be started directly.
        string script = Path.Combine(Paths.ReDir, "recomp", "build.cmd");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.Copy(Stub("RuntimeBuild/build.sh"), script);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Put("re/tools/llvm/bin/clang.exe");
        // Build copies this file to Paths.Eboot; without it the script fails at its first step.
        if (eboot) Put("hdd0/game/BCUS98167/USRDIR/EBOOT.BIN", "1.11 code");
    }

    [Fact]
    public async Task RebuildRunsTheRuntimesBuild()
    {
        Runtime(eboot: true);
        var log = new List<string>();
        var fractions = new List<double>();
        await GameSetup.EnsureTools((_, _) => { }, default);
        await GameSetup.Build((_, f) => fractions.Add(f), log.Add, default);

        Assert.True(GameSetup.BuildDone);
        Assert.Equal("1.11 code", File.ReadAllText(Paths.Eboot));
        // log gets the script's output lines in order, the second being its second step.
        Assert.Contains("[2/3] Compiling", log[1]);
        // Only non-negative fractions are compared; after Distinct they are n/3 for each step n of
        // 3.
        Assert.Equal([1 / 3.0, 2 / 3.0, 1], fractions.Where(f => f >= 0).Distinct());
    }

    [Fact]
    public async Task AFailedBuildSaysItsLastLines()
    {
        Runtime(eboot: false);
        // The exception text carries the tail of the script's output, both the step header and the
        // error line.
        var e = await Assert.ThrowsAsync<IOException>(() => GameSetup.Build((_, _) => { }, _ => { }, default));
        Assert.Contains("[1/3] Decrypting", e.Message);
        Assert.Contains("EBOOT.BIN is missing", e.Message);
        Assert.False(GameSetup.BuildDone);
    }
}
