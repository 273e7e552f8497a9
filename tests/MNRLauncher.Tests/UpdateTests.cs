/*
 * Runs Updater and the runtime parts of GameSetup against a local ReleasesServer. Each test writes
 * release folders holding zipped packs and a manifest, then fetches, compares and applies them.
 * The constructor starts the server on a free port and points MNR_GITHUB_API at it; Dispose stops
 * it and clears the variable, so every test gets its own server. The tests cover fetching only the
 * packs that differ and refusing a zip whose checksum is wrong. They also cover the full setup
 * order on a fresh root and refusing a release with no runtime pack.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GitHub;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>Updates and the runtime download through Updater, against the GitHub releases stand-in.</summary>
public class UpdateTests : RootTest, IDisposable
{
    private readonly ReleasesServer server;
    /// <summary>
    /// Each subfolder is one release, named by its tag, holding its pack zips and manifest.json.
    /// </summary>
    private static string Releases => Path.Combine(Paths.Root, "releases");
    /// <summary>
    /// A progress callback that discards every report.
    /// </summary>
    private static readonly GameSetup.Report Quiet = (_, _) => { };

    // The stand-in serving Releases on a free port, and MNR_GITHUB_API pointed at it.
    public UpdateTests()
    {
        int port = FreePort();
        Directory.CreateDirectory(Releases);
        (server = new ReleasesServer(port, Releases)).Start();
        Environment.SetEnvironmentVariable("MNR_GITHUB_API", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        server.Dispose();
        // Cleared after disposal so the variable never names a stopped server between tests.
        Environment.SetEnvironmentVariable("MNR_GITHUB_API", null);
    }

    // A release: each pack's zip (its files executable, as the build script must be) and a
    // manifest listing the packs' files with size and SHA-256. No launcher entry: Apply would
    // replace the program running the tests.
    private static void Release(string tag, params (string Name, (string Path, string Text)[] Files)[] packs)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Releases, tag)).FullName;
        // Lower-case hex SHA-256, the form written into the manifest.
        static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
        var list = packs.Select(p =>
        {
            string zip = Path.Combine(dir, p.Name + ".zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var (path, text) in p.Files)
                {
                    var e = z.CreateEntry(path);
                    // The upper 16 bits of a zip entry's external attributes hold the Unix mode;
                    // 0b111_101_101 is rwxr-xr-x.
                    e.ExternalAttributes = 0b111_101_101 << 16;
                    using var w = new StreamWriter(e.Open());
                    w.Write(text);
                }
            // The pack's size and hash come from the finished zip, read back only after the using
            // block has closed it.
            var bytes = File.ReadAllBytes(zip);
            return new Updater.Pack
            {
                Name = p.Name, Release = tag, Asset = p.Name + ".zip", Size = bytes.Length, Sha256 = Sha(bytes),
                Files = p.Files.Select(f => new Updater.FileEntry { Path = f.Path, Size = f.Text.Length, Sha256 = Sha(System.Text.Encoding.UTF8.GetBytes(f.Text)) }).ToList(),
            };
        }).ToList();
        File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(new Updater.Manifest { Version = tag, Packs = list }));
    }

    [Fact]
    public async Task AnUpdateFetchesOnlyThePacksThatDifferThenIsUpToDate()
    {
        // Worked case: v2's core.txt is "core", which the root already holds, so core is skipped.
        // In music, b.txt matches but a.txt is missing, so music is the only pack planned.
        Release("v1", ("core", [("re/core.txt", "old core")]));
        Release("v2", ("core", [("re/core.txt", "core")]), ("music", [("extracted/music/a.txt", "la"), ("extracted/music/b.txt", "lala")]));
        Put("re/core.txt", "core");
        Put("extracted/music/b.txt", "lala");
        var account = Updater.LoadAccount();

        var plan = Updater.Compare(Paths.Root, await Updater.FetchManifest(account));
        Assert.Equal("v2", plan.Manifest.Version);   // the tag that sorts last
        Assert.Equal(["music"], plan.Packs.Select(p => p.Name));
        // Nothing has been applied yet, so no release is recorded.
        Assert.Null(Updater.InstalledRelease(Paths.Root));

        var seen = new List<string>();
        await Updater.Apply(Paths.Root, account, plan, (_, _, text) => seen.Add(text));
        Assert.Equal("la", File.ReadAllText(Path.Combine(Paths.Root, "extracted/music/a.txt")));
        Assert.Equal("Up to date.", seen[^1]);

        // With the record removed, Compare still finds every file matching, and afterwards the
        // record reads v2 again.
        File.Delete(Path.Combine(Paths.Root, "launcher/data/installed_release.txt"));
        Assert.True(Updater.Compare(Paths.Root, await Updater.FetchManifest(account)).UpToDate);
        Assert.Equal("v2", Updater.InstalledRelease(Paths.Root));
    }

    [Fact]
    public async Task APackThatArrivesDamagedIsRefused()
    {
        Release("v1", ("music", [("extracted/music/a.txt", "la")]));
        string zip = Path.Combine(Releases, "v1", "music.zip");
        var bytes = File.ReadAllBytes(zip);
        // Flipping the lowest bit of the last byte keeps the size, so only the SHA-256 check can
        // catch it.
        bytes[^1] ^= 1;   // same size, other bytes
        File.WriteAllBytes(zip, bytes);
        var account = Updater.LoadAccount();
        var plan = Updater.Compare(Paths.Root, await Updater.FetchManifest(account));

        var e = await Assert.ThrowsAsync<IOException>(() => Updater.Apply(Paths.Root, account, plan, (_, _, _) => { }));
        Assert.Equal("music.zip arrived damaged (checksum mismatch); try again.", e.Message);
        // The refused pack leaves nothing extracted.
        Assert.False(File.Exists(Path.Combine(Paths.Root, "extracted/music/a.txt")));
    }

    [Fact]
    public async Task SetUpOnAFreshInstallBringsTheRuntimeAndBuildsTheGame()
    {
        // The runtime pack holds the build script and compiler file that SetupTests lays down by
        // hand; EBOOT.BIN comes from the update package instead.
        Release("v1", ("runtime", [("re/recomp/build.cmd", File.ReadAllText(Stub("RuntimeBuild/build.sh"))), ("re/tools/llvm/bin/clang.exe", "clang")]));
        Put("dump/PS3_GAME/PARAM.SFO", "sfo");
        Put("dump/PS3_GAME/USRDIR/DATA.PSARC", "track data");
        string update = Path.Combine(Paths.Root, "update.pkg");
        PkgBuilder.Write(update, "UP9000-BCUS98167_00-MNRPATCH00000111", 3, ("USRDIR", null), ("USRDIR/EBOOT.BIN", [1, 2, 3]));

        // In the Setup page's order: the runtime, the disc, the update, the compiler, the build.
        Assert.False(GameSetup.RuntimePresent);
        await GameSetup.FetchRuntime(Quiet, default);
        await GameSetup.InstallDisc(Path.Combine(Paths.Root, "dump"), Quiet, default);
        await GameSetup.InstallUpdate(update, Quiet, default);
        await GameSetup.EnsureTools(Quiet, default);
        await GameSetup.Build(Quiet, _ => { }, default);
        Assert.True(GameSetup.Complete);
        // The built EBOOT holds the update package's bytes, so Build used the file that
        // InstallUpdate installed.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Paths.Eboot));
    }

    [Fact]
    public async Task AReleaseWithoutTheRuntimeIsRefused()
    {
        Release("v1", ("music", [("extracted/music/a.txt", "la")]));
        // With no runtime on disk, EnsureTools turns to the latest release; finding no runtime
        // pack there, it throws and RuntimePresent stays false.
        var e = await Assert.ThrowsAsync<IOException>(() => GameSetup.EnsureTools(Quiet, default));
        Assert.StartsWith("The latest release holds no PC runtime", e.Message);
        Assert.False(GameSetup.RuntimePresent);
    }
}
