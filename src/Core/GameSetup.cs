using System.Diagnostics;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;

namespace MNRLauncher.Core;

/// <summary>
/// The setup pipeline behind the Setup page: the disc files, the 1.11 update, the system update
/// file, the PC runtime from the release and its build. Every state is read from the disk, so a
/// cancelled or failed run continues where it stopped.
/// </summary>
public static class GameSetup
{
    /// <summary>Progress for the page: a line of text and a fraction from 0 to 1 (negative: unknown).</summary>
    public delegate void Report(string text, double fraction);

    // The runtime the release installs carries its own build script (it decrypts the installed
    // update's EBOOT.BIN into Paths.Eboot and compiles Paths.GameExe) and the compiler it uses.
    // On Windows CreateProcess runs the .cmd through cmd.exe; elsewhere a script with a shebang
    // runs whatever its name.
    private static string BuildScript => Path.Combine(Paths.ReDir, "recomp", "build.cmd");
    private static string Compiler => Path.Combine(Paths.ReDir, "tools", "llvm", "bin", "clang.exe");
    private static string Extracted => Path.Combine(Paths.Root, "extracted");
    private const string TitleId = "BCUS98167";

    /// <summary>The disc files are copied. PARAM.SFO is copied last, so it only appears once the rest is there.</summary>
    public static bool DiscDone =>
        File.Exists(Path.Combine(Paths.GameData, "PARAM.SFO")) && Directory.Exists(Path.Combine(Paths.GameData, "USRDIR"));

    /// <summary>The 1.11 update is installed: its EBOOT.BIN is what the build decrypts.</summary>
    public static bool UpdateDone => File.Exists(Path.Combine(Paths.InstalledUsrdir, "EBOOT.BIN"));

    /// <summary>The voice codec is in place, or a system update file to take it from is on hand.</summary>
    public static bool VoiceReady => PcSettings.VoiceCodec().status != "missing";

    /// <summary>The runtime from the release is in Paths.ReDir (its build script is there).</summary>
    public static bool RuntimePresent => File.Exists(BuildScript);

    public static bool BuildDone => File.Exists(Paths.GameExe);

    /// <summary>Ready to play: disc, update and build. Voice chat is optional.</summary>
    public static bool Complete => DiscDone && UpdateDone && BuildDone;

    /// <summary>Free space on the drive of Paths.Root.</summary>
    public static long FreeBytes()
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Paths.Root))!).AvailableFreeSpace; }
        // A drive that can't be asked (a network share) is not blocked here: a real shortage
        // still fails the copy with its own message.
        catch (Exception) { return long.MaxValue; }
    }

    /// <summary>What setup already wrote (the disc files, the installed update, the runtime), so a half-done setup needs only the rest.</summary>
    public static long BytesAlreadyThere() =>
        new[] { Extracted, Path.GetDirectoryName(Paths.InstalledUsrdir)!, Paths.ReDir }
            .Where(Directory.Exists)
            .Sum(d => new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));

    /// <summary>Copies a PS3 system update file to the root, one of the places PcSettings.VoiceCodec looks.</summary>
    public static void UseSystemUpdate(string pup)
    {
        string to = Path.Combine(Paths.Root, "PS3UPDAT.PUP");
        // Picking the copy already in place would copy the file onto itself.
        if (string.Equals(Path.GetFullPath(pup), to, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(Paths.Root);
        File.Copy(pup, to, true);
    }

    /// <summary>Installs the latest release's packs (the runtime and its compiler) through Updater.</summary>
    public static async Task FetchRuntime(Report report, CancellationToken ct)
    {
        var account = Updater.LoadAccount();
        report("Looking up the latest release…", -1);
        var manifest = await Updater.FetchManifest(account, ct);
        var plan = await Task.Run(() => Updater.Compare(Paths.Root, manifest, t => report(t, -1)), ct);
        // The launcher replaces itself only from the Updates page, which restarts it afterwards.
        await Task.Run(() => Updater.Apply(Paths.Root, account, plan with { LauncherUpdate = false },
            (done, total, text) => report(text, total > 0 ? (double)done / total : -1), ct), ct);
        if (!RuntimePresent) throw new IOException($"The latest release holds no PC runtime ({BuildScript} is missing).");
    }

    /// <summary>
    /// Copies PS3_GAME and PS3_UPDATE (when present) from a disc folder (holding PS3_GAME, or
    /// PS3_GAME itself) or a decrypted .iso into extracted/. Files already there with the same
    /// size are skipped, so a cancelled run continues. An empty source once the disc is done does nothing.
    /// </summary>
    public static Task InstallDisc(string source, Report report, CancellationToken ct)
    {
        if (source.Length == 0 && DiscDone) return Task.CompletedTask;
        return Task.Run(() =>
        {
            if (Directory.Exists(source))
            {
                string dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
                if (Path.GetFileName(dir).Equals("PS3_GAME", StringComparison.OrdinalIgnoreCase)) dir = Path.GetDirectoryName(dir)!;
                var files = new[] { "PS3_GAME", "PS3_UPDATE" }.Select(t => Path.Combine(dir, t)).Where(Directory.Exists)
                    .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    .Select(f => (Path.GetRelativePath(dir, f), new FileInfo(f).Length, (Func<Stream>)(() => File.OpenRead(f))));
                CopyDisc(source, files.ToList(), report, ct);
            }
            else if (File.Exists(source))
            {
                using var iso = File.OpenRead(source);
                if (!CDReader.Detect(iso)) throw new IOException($"{source} is not a disc image (ISO 9660).");
                using var cd = new CDReader(iso, true);
                // DiscUtils names files as the image stores them: backslashes from its root and an
                // ISO 9660 version, e.g. \PS3_GAME\PARAM.SFO;1 or \PS3_GAME\USRDIR\DATA.;1. Its "*"
                // matches only names without a dot: "*.*" matches them all.
                var files = new[] { "PS3_GAME", "PS3_UPDATE" }.Where(cd.DirectoryExists)
                    .SelectMany(d => cd.GetFiles(d, "*.*", SearchOption.AllDirectories))
                    .Select(f => (Version.Replace(f.TrimStart('\\'), "").Replace('\\', Path.DirectorySeparatorChar), cd.GetFileLength(f),
                                  (Func<Stream>)(() => cd.OpenFile(f, FileMode.Open, FileAccess.Read))));
                CopyDisc(source, files.ToList(), report, ct);
            }
            else throw new IOException($"Not found: \"{source}\". Pick your disc image or game folder.");
        }, ct);
    }

    private static readonly Regex Version = new(@"\.?(;\d+)?$");

    private static void CopyDisc(string source, List<(string Rel, long Size, Func<Stream> Open)> files, Report report, CancellationToken ct)
    {
        string sfo = Path.Combine("PS3_GAME", "PARAM.SFO");
        if (!files.Any(f => f.Rel.Equals(sfo, StringComparison.OrdinalIgnoreCase)))
            throw new IOException($"{source} holds no PS3_GAME folder (with its PARAM.SFO): pick the disc's top folder or a decrypted .iso of it.");
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        var buf = new byte[1 << 20];
        // PARAM.SFO goes last, so DiscDone only turns true once everything is copied.
        foreach (var f in files.OrderBy(f => f.Rel.Equals(sfo, StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            string to = Path.Combine(Extracted, f.Rel);
            var have = new FileInfo(to);
            if (!have.Exists || have.Length != f.Size)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // Written beside and then renamed, so a file cut short by a cancel never has its final name.
                string part = to + ".part";
                using (var src = f.Open())
                using (var dst = File.Create(part))
                {
                    int n;
                    for (long got = 0; (n = src.Read(buf)) > 0; got += n)
                    {
                        ct.ThrowIfCancellationRequested();
                        dst.Write(buf, 0, n);
                        report($"Copying {f.Rel} ({(done + got + n) / 1e9:0.00} of {total / 1e9:0.00} GB)", (double)(done + got + n) / total);
                    }
                }
                File.Move(part, to, true);
            }
            done += f.Size;
        }
        report("Disc files copied.", 1);
    }

    /// <summary>Installs the 1.11 update package into hdd0, refusing a package that is not that update. Empty once installed: nothing.</summary>
    public static async Task InstallUpdate(string pkg, Report report, CancellationToken ct)
    {
        if (pkg.Length == 0 && UpdateDone) return;
        report("Checking the update package…", -1);
        string id = await Task.Run(() => PkgInstaller.ContentId(pkg), ct);
        // A content id reads like UP9000-BCUS98167_00-…: the title id sits at 7.
        if (id.Length < 16 || id[7..16] != TitleId)
            throw new IOException($"{Path.GetFileName(pkg)} is not the ModNation Racers 1.11 update ({id}).");
        report("Installing the 1.11 update…", -1);
        await Task.Run(() => PkgInstaller.Install(pkg, Paths.Hdd0, true, true), ct);
        if (!UpdateDone) throw new IOException($"{Path.GetFileName(pkg)} did not give the 1.11 update (no USRDIR/EBOOT.BIN): pick the 1.11 update package.");
        report("1.11 update installed.", 1);
    }

    /// <summary>Makes sure the runtime's compiler is there, fetching the release again when it is not.</summary>
    public static async Task EnsureTools(Report report, CancellationToken ct)
    {
        if (File.Exists(Compiler)) return;
        await FetchRuntime(report, ct);
        if (!File.Exists(Compiler)) throw new IOException($"The latest release brought no compiler ({Compiler}): the game can't be built.");
    }

    // "[3/7] Compiling …": the build's own progress lines.
    private static readonly Regex Step = new(@"^\s*\[(\d{1,9})/(\d{1,9})\]");

    /// <summary>
    /// Runs the runtime's build: every output line to log, [n/m] lines move the bar, a failure
    /// throws with its last 12 lines, a cancel kills the build's process tree.
    /// </summary>
    public static async Task Build(Report report, Action<string> log, CancellationToken ct)
    {
        if (!RuntimePresent) throw new IOException($"The PC runtime is missing ({BuildScript}): run Set up.");
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(BuildScript)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(BuildScript)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            },
        };
        var last = new Queue<string>();
        // stdout and stderr arrive on different threads: one at a time, in order, to the callers.
        var gate = new object();
        void Line(string? l)
        {
            if (l == null) return;
            lock (gate)
            {
                log(l);
                last.Enqueue(l);
                if (last.Count > 12) last.Dequeue();
                var m = Step.Match(l);
                if (m.Success && int.Parse(m.Groups[2].Value) > 0)
                    report(l.Trim(), Math.Min(1, double.Parse(m.Groups[1].Value) / int.Parse(m.Groups[2].Value)));
            }
        }
        p.OutputDataReceived += (_, e) => Line(e.Data);
        p.ErrorDataReceived += (_, e) => Line(e.Data);
        report("Building the game…", -1);
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            // The build starts the compiler as its children: they go too.
            try { p.Kill(true); } catch (Exception) { }
            throw;
        }
        if (p.ExitCode != 0)
            throw new IOException($"The build failed (exit code {p.ExitCode}). Its last lines:\n" + string.Join("\n", last));
        if (!BuildDone) throw new IOException($"The build finished without making {Paths.GameExe}.");
        report("The game is built.", 1);
    }
}
