using System.Diagnostics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;

namespace MNRLauncher.Core;

/// <summary>Launches the installed game directly, with the game's own environment switches
/// (fps cap, mute, save-data folder...) and the connection to the server.</summary>
public static class GameRunner
{
    public static Process? Running { get; private set; }
    /// <summary>
    /// False before any launch and once the last started game has exited.
    /// </summary>
    public static bool IsRunning => Running is { HasExited: false };

    /// <summary>Are the game and everything around it ready to launch?</summary>
    public static string? Problem()
    {
        if (!File.Exists(Paths.GameExe))
            return $"The game isn't installed in {Paths.Root} yet: open Install & updates.";
        if (!File.Exists(Paths.Eboot))
            return $"The decrypted 1.11 EBOOT is missing:\n{Paths.Eboot}";
        if (!Directory.Exists(Paths.GameData))
            return $"The game files are missing:\n{Paths.GameData}";
        // The CPU check only applies to the haswell build of the game; other builds skip it.
        if (Paths.GameExeMarch == "haswell")
        {
            var missing = CpuProblem();
            if (missing != null)
                return missing + "\n\nInstall & updates downloads the build for this processor.";
        }
        return null;
    }

    /// <summary>The instruction set extensions the AVX2+FMA+BMI2 build of the game needs that this processor lacks (null when
    /// it has them all, or when the CPU can't be asked). Checked before launching, because without them the game
    /// can't run.</summary>
    public static string? CpuProblem()
    {
        var missing = new List<string>();
        try
        {
            if (!Avx2.IsSupported) missing.Add("AVX2");
            if (!Fma.IsSupported) missing.Add("FMA");
            if (!Bmi1.IsSupported) missing.Add("BMI1");
            if (!Bmi2.IsSupported) missing.Add("BMI2");
            if (!Lzcnt.IsSupported) missing.Add("LZCNT");
            // MOVBE is read from CPUID leaf 1, ECX bit 22, and only when X86Base is available.
            // Without X86Base it is neither checked nor reported missing.
            if (X86Base.IsSupported && (X86Base.CpuId(1, 0).Ecx & (1 << 22)) == 0) missing.Add("MOVBE");
        }
        catch (Exception)
        {
            // Returning null makes Problem treat the CPU as fine.
            return null; // couldn't tell: let it launch
        }
        return missing.Count == 0
            ? null
            : "This processor lacks instructions the game build needs (" + string.Join(", ", missing) + ").\n\n"
            + "The build needs an Intel Core 4th generation (2013) or newer, or an AMD Ryzen / FX Excavator or newer.";
    }

    /// <summary>What an exit code says, in plain words (never the hex alone): a Windows component the game needs
    /// is missing or too old, the CPU lacks an instruction, the graphics driver, a crash or memory. Exit code 0
    /// (the game quitting itself: ESC, File > Exit or closing its window) is never passed here: it's not a failure.</summary>
    public static string ExitMeaning(int code) => (uint)code switch
    {
        0xC000001D => "The processor doesn't support an instruction the game uses (it needs AVX2: Intel Core 4th generation / AMD Ryzen or newer).",
        0xC0000135 => "A Windows component (DLL) the game needs is missing. Install the latest Windows updates; the game needs Direct3D 11 (d3d11.dll, D3DCompiler_47.dll) and the Universal C Runtime.",
        0xC0000138 or 0xC0000139 => "A Windows component (DLL) the game needs is too old. Install the latest Windows updates.",
        0xC0000005 => "The game crashed (access violation).",
        0xC00000FD => "The game crashed (stack overflow).",
        0xC0000017 or 0xC000012D => "Not enough memory: the game reserves about 4.5 GB of address space and needs several GB of free RAM plus page file.",
        3 => "Direct3D 11 couldn't start: the graphics card or its driver doesn't support Direct3D 11 (feature level 11.0). Update the graphics driver.",
        _ => $"The game stopped with exit code 0x{code:X8}.",
    };

    /// <summary>The game stopped within seconds with an error code (a missing DLL, a missing instruction, a driver
    /// without Direct3D 11...). Never raised on a normal exit (code 0, or quitting after the start window). (exit
    /// status + what it means; and, in log mode, the end of the log)</summary>
    public static event Action<string>? EarlyExit;

    /// <summary>Online connection: the connection ticket is asked from the RPCNet helper in the launcher, as the
    /// game can't do the password login. The RPCNet account is read from the latest settings on each use.</summary>
    private static TicketService? tickets;
    private static Settings? ticketSettings;
    public static TicketService Tickets(Settings s)
    {
        // The TicketService is created only once, but its lambda reads ticketSettings on every
        // call. Passing newer settings here therefore changes the account the existing service
        // uses.
        ticketSettings = s;   // the settings can have been saved since: the RPCNet account is refreshed on each use
        return tickets ??= new TicketService(() => (ticketSettings.RpcnHost, ticketSettings.RpcnUser.Trim(),
            ticketSettings.RpcnPassword, ticketSettings.RpcnToken.Trim()));
    }

    /// <summary>The value for the server-connection switch: when a machine name is typed, look up its IPv4
    /// from the launcher (the address itself when it can't be resolved).</summary>
    private static string ServerIp(string address)
    {
        // A literal IP address is passed through as is, with no DNS lookup.
        if (System.Net.IPAddress.TryParse(address, out _)) return address;
        try
        {
            // Only an IPv4 result is used. If the name has no IPv4 address or the lookup throws,
            // the raw text is passed on and the game gets to resolve it.
            var ip = System.Net.Dns.GetHostAddresses(address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            return ip?.ToString() ?? address;
        }
        catch (Exception) { return address; }
    }

    /// <summary>The environment variables that aren't the defaults.</summary>
    public static Dictionary<string, string> Environment(Settings s, IEnumerable<Mod> enabledMods)
    {
        var env = new Dictionary<string, string>
        {
            ["MNR_HLE_LENIENT"] = "1",
        };
        var prof = Profiles.Active(s);
        if (!prof.IsDefault) env["MNR_SAVEDATA_DIR"] = prof.Folder;
        // Only settings that differ from the game's own defaults are written: an fps cap of 30, a
        // resolution of 720 and anisotropy of 1 add nothing.
        if (s.FpsCap != 30) env["MNR_FPS_CAP"] = s.FpsCap.ToString();
        if (!s.ShowFps) env["MNR_NO_FPS"] = "1";
        if (s.Mute) env["MNR_MUTE"] = "1";
        if (s.DetailedLog) { env["MNR_GAME_LOG"] = "1"; env["MNR_SAVEDATA_LOG"] = "1"; }
        if (!s.UseController) env["MNR_NO_XINPUT"] = "1";
        if (s.Resolution > 720) env["MNR_RESOLUTION"] = s.Resolution.ToString();
        if (s.Anisotropy > 1) env["MNR_ANISO"] = s.Anisotropy.ToString();
        if (s.Fxaa) env["MNR_FXAA"] = "1";
        if (ControlMap.Saved) env["MNR_INPUT_CONFIG"] = ControlMap.File;
        var (mods, patches) = ModManager.Environment(enabledMods);
        if (mods.Length > 0) env["MNR_MODS"] = mods;
        if (s.UnlockAllTracks) env["MNR_UNLOCK_TRACKS"] = "1";
        if (s.AllowRemix) env["MNR_ALLOW_REMIX"] = "1";
        // take the remix folder out of the mod map (leftovers of running with the remix before)
        try { CreationInstaller.UndoRemixPatches(); } catch (Exception) { }
        if (patches.Length > 0) env["MNR_MOD_PATCHES"] = patches;
        if (!string.IsNullOrWhiteSpace(s.ServerAddress))
        {
            // host=ip of the server: this is what makes the server address changeable without reinstalling the game
            var host = string.IsNullOrWhiteSpace(s.ServerHost) ? "modnation.ps3.playstationcloud.com" : s.ServerHost.Trim();
            env["MNR_HOSTS"] = host + "=" + ServerIp(s.ServerAddress.Trim());
        }
        if (s.OnlineEnabled)
        {
            env["MNR_NET"] = "1";
            // A port of 0 or below, or 3658, leaves the game on its own port.
            if (s.RacePort > 0 && s.RacePort != 3658) env["MNR_P2P_PORT"] = s.RacePort.ToString();
            if (s.DetailedLog) env["MNR_NET_LOG"] = "1";
            if (s.DetailedLog) env["MNR_P2P_LOG"] = "1"; // the racing connections: recorded in log mode only
            // The ticket helper is only wired up when a user name and a stored password are both
            // present. Calling Tickets(s) here creates the service on first use.
            if (!string.IsNullOrWhiteSpace(s.RpcnUser) && !string.IsNullOrEmpty(s.RpcnPasswordProtected))
            {
                // the NP identity and the helper for the connection ticket
                env["MNR_NP_ID"] = s.RpcnUser.Trim();
                env["MNR_NP_HELPER"] = $"127.0.0.1:{Tickets(s).Port}";
            }
        }
        // extra environment variables, one var=value line per line, unparseable lines ignored
        foreach (var line in s.ExtraEnvironment.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            // The split is at the first '=', so a value may itself contain '='. A line with no
            // '=', or one starting with '=' (e == 0), is ignored.
            int e = line.IndexOf('=');
            if (e > 0) env[line[..e].Trim()] = line[(e + 1)..].Trim();
        }
        return env;
    }

    /// <summary>Launches the game (the console window is only kept when there's a reason to).</summary>
    public static Process Start(Settings s, IEnumerable<Mod> enabledMods)
    {
        // The output goes to a file whenever the console isn't kept, and also when the detailed
        // log is on, even if KeepConsole is ticked.
        bool toFile = !s.KeepConsole || s.DetailedLog;
        var psi = new ProcessStartInfo
        {
            FileName = Paths.GameExe,
            Arguments = $"\"{Paths.Eboot}\" --boot",
            WorkingDirectory = Paths.ReDir,
            UseShellExecute = false,
            // no console window: the game's log goes to a file instead (see below)
            CreateNoWindow = toFile,
            RedirectStandardOutput = toFile,
            RedirectStandardError = toFile,
        };
        foreach (var (k, v) in Environment(s, enabledMods)) psi.Environment[k] = v;
        // In console mode the output isn't redirected, so the game is given the log path through
        // MNR_LOG_FILE and writes the file itself.
        if (!toFile)
        {
            // the console window stays: the game writes its log to the file itself
            Directory.CreateDirectory(Paths.LogsDir);
            psi.Environment["MNR_LOG_FILE"] = Path.Combine(Paths.LogsDir, "last_run.txt");
        }
        var p = Process.Start(psi) ?? throw new InvalidOperationException("The game didn't start.");
        if (toFile)
        {
            // everything the game writes, to a fresh logs\last_run.txt (overwrites the previous run's)
            Directory.CreateDirectory(Paths.LogsDir);
            var logPath = Path.Combine(Paths.LogsDir, "last_run.txt");
            var log = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 64 * 1024))
            { AutoFlush = false };
            // writes can come from the game's channels (and late echoes after the game exited): lock, then ignore
            // the writes once closed (guards against disposed-object errors). Flushed every half second.
            var gate = new object();
            bool closed = false;
            void write(string? line) { if (line == null) return; lock (gate) { if (closed) return; try { log.WriteLine(line); } catch (Exception) { } } }
            var flusher = new System.Threading.Timer(_ => { lock (gate) { if (!closed) { try { log.Flush(); } catch (Exception) { } } } }, null, 500, 500);
            p.OutputDataReceived += (_, e) => write(e.Data);
            p.ErrorDataReceived += (_, e) => write(e.Data);
            p.EnableRaisingEvents = true;
            // Exited fires on a worker thread while late output events can still arrive. The 300
            // ms wait lets them be written before the log is closed. After closed is set, write
            // and the flusher do nothing, so they never touch the disposed writer.
            p.Exited += (_, _) => { System.Threading.Thread.Sleep(300); lock (gate) { closed = true; flusher.Dispose(); try { log.Dispose(); } catch (Exception) { } } };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
        var started = DateTime.Now;
        p.EnableRaisingEvents = true;
        // EnableRaisingEvents is set here too because the file-mode branch above doesn't always
        // run.
        p.Exited += (_, _) => tickets?.EndSession();   // the tickets are served until the game closes
        // an immediate crash (missing DLL, missing instruction...): say so, rather than leaving the start window to hang
        p.Exited += (_, _) =>
        {
            // ExitCode can throw if the process info is no longer available, and then nothing is
            // reported.
            int code; try { code = p.ExitCode; } catch { return; }
            // Only a non-zero exit within 20 seconds of launch counts as an early exit. For
            // example, a crash 25 seconds in raises no EarlyExit.
            if (code == 0 || (DateTime.Now - started) > TimeSpan.FromSeconds(20)) return;   // none: the game closed itself (or played a while fine)
            string detail = "";
            if (toFile)
            {
                // This handler can run at the same time as the one that closes the log. Waiting
                // 500 ms, longer than that handler's 300 ms, lets the closing flush reach the file
                // before the tail is read.
                Thread.Sleep(500);   // let the file's last writes go through
                try
                {
                    using var f = new FileStream(Path.Combine(Paths.LogsDir, "last_run.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The writer may still have the file open, so it is read with
                    // FileShare.ReadWrite. Only the last 12 non-blank lines go into the message.
                    var tail = new StreamReader(f).ReadToEnd().Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).TakeLast(12);
                    detail = "\n\nLast lines of logs\\last_run.txt:\n" + string.Join("\n", tail);
                }
                catch (Exception) { }
            }
            else detail = "\n\nFor details, untick \"Show the log window\" in Settings (the log then goes to logs\\last_run.txt) and try again.";
            EarlyExit?.Invoke(ExitMeaning(code) + detail);
        };
        Running = p;
        return p;
    }
}
