using System.IO;
using System.Net.Http;

namespace MNRLauncher.Core;

/// <summary>
/// Keeps the published creations (<c>UPLOAD</c> and <c>DOWNLOAD</c>) in step with the
/// server being connected to: when you switch servers, the other server's files are set
/// aside and this server's come back; downloads this server doesn't know are imported
/// to it or set aside; shared creations it doesn't know go back into your own creations.
/// </summary>
public static class CreationSync
{
    private static readonly HttpClient Quick =
        new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Index 1 is DOWNLOAD; Prepare compares against Published[1] to tell downloads apart.
    /// </summary>
    private static readonly string[] Published = { "UPLOAD", "DOWNLOAD" };
    /// <summary>
    /// Indexed by the creation type stored in a .CMD: 0 Vehicle, 1 Track, 2 Character.
    /// </summary>
    private static readonly string[] TypeFolders = { "Vehicle", "Track", "Character" };

    private static string DataDir => Path.Combine(Paths.CreationsDir, "1", "DATA");
    private static string StashDir => Path.Combine(Paths.LauncherData, "server_creations");

    /// <summary>
    /// Turns a server address into a folder name: " Play.Example.net:80 " becomes
    /// "play.example.net_80".
    /// </summary>
    private static string Key(string address) =>
        string.Concat(address.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_'));
    /// <summary>
    /// Reads a big-endian 32-bit value at offset o.
    /// </summary>
    private static uint U32(byte[] c, int o) => (uint)((c[o] << 24) | (c[o + 1] << 16) | (c[o + 2] << 8) | c[o + 3]);
    /// <summary>
    /// Strips an 8-hex-digit number prefix: "0000138A_MyKart" gives "MyKart"; other names come back
    /// unchanged.
    /// </summary>
    private static string Name(string stem)
    {
        var name = Path.GetFileName(stem);
        if (name.Length <= 9 || name[8] != '_') return name;
        return name[9..];
    }

    /// <summary>
    /// Before the game syncs the creations folder on startup: sets the other server's
    /// creations aside and brings back this server's, reinstalls downloads from earlier
    /// versions, and checks every published creation with the server. Returns notes
    /// about what changed. No-op when the server's creations can't be reached.
    /// </summary>
    public static async Task<List<string>> Prepare(Settings s, Action<string>? status = null)
    {
        var notes = new List<string>();
        if (!s.OnlineEnabled) return notes;
        var server = CreationDownload.ServerBase(s);
        // Reachability probe only; any failure, timeout included (6 s), leaves everything
        // untouched.
        try { using (await Quick.GetAsync(server + "/player_creations/1.xml")) { } }
        catch (Exception) { return notes; }
        var key = Key(s.ServerAddress.Length > 0 ? s.ServerAddress : CreationDownload.RevivalAddress);

        // Switched from one server to another: file my files under the server
        // they came from, bring back what I had on this one.
        if (s.CreationsServer.Length > 0 && s.CreationsServer != key)
        {
            status?.Invoke("Switching your creations to this server…");
            var away = MoveTree(DataDir, Path.Combine(StashDir, s.CreationsServer));
            var back = MoveTree(Path.Combine(StashDir, key), DataDir);
            if (away + back > 0)
                notes.Add($"Creations from the other server were set aside ({away}); this server's came back ({back}).");
        }
        // Remembered even on first run, so the next switch knows which server owns the current
        // files.
        if (s.CreationsServer != key) { s.CreationsServer = key; s.Save(); }

        // A file an earlier version downloaded as an old registry row, by number.
        foreach (var (id, stem) in CreationInstaller.OldInstalls())
        {
            status?.Invoke("Reinstalling downloaded creations…");
            try
            {
                await CreationDownload.Install(s, id);
                CreationInstaller.ForgetOldInstall(id.ToString(), stem);
                notes.Add("Reinstalled " + Name(stem) + " as a download.");
            }
            catch (Exception) { /* try again next launch */ }
        }

        // Every published creation is checked with the server.
        var canImport = !CreationDownload.OnRevival(s) && await CreationDownload.CanImport(server);
        foreach (var top in Published)
        foreach (var cmdPath in Directory.Exists(Path.Combine(DataDir, top))
                     ? Directory.GetFiles(Path.Combine(DataDir, top), "*.CMD", SearchOption.AllDirectories)
                     : Array.Empty<string>())
        {
            byte[] cmd;
            try { cmd = File.ReadAllBytes(cmdPath); }
            catch (Exception) { continue; }
            // Shorter files can't hold the fields read below (id at 96, type at 132, check bytes
            // up to 139).
            if (cmd.Length < 184) continue;
            var id = (int)U32(cmd, 96);
            status?.Invoke("Checking your creations with the server…");
            var stem = cmdPath[..^4];
            if (await Known(server, id))
            {
                // The server still publishes it: a download is named after its number
                // and the name in its .CMD.
                var expected = $"{id:X8}_{CreationDownload.FileName(CreationDownload.NameInCmd(cmd))}";
                // Only downloads are renamed; uploads keep their own names.
                if (top == Published[1] && !string.Equals(Path.GetFileName(stem), expected, StringComparison.OrdinalIgnoreCase))
                    RenameStem(stem, expected);
            }
            else
            {
                var hasData = File.Exists(stem + ".SAV") || File.Exists(stem + ".TRK");
                if (top == Published[1])
                {
                    // A download this server doesn't know: add it to the server, or set it aside.
                    var got = canImport && await CreationDownload.Import(server, id);
                    if (got && await Known(server, id))
                        notes.Add("Added " + Name(stem) + " to your server.");
                    else
                    {
                        // Keeps the relative path below DATA, so UPLOAD and DOWNLOAD stashes stay
                        // apart.
                        MoveStem(stem, Path.Combine(StashDir, "_unavailable", Path.GetRelativePath(DataDir, Path.GetDirectoryName(stem)!)));
                        notes.Add(Name(stem) + " isn't on this server: set aside (launcher\\data\\server_creations\\_unavailable).");
                    }
                }
                else if (!hasData)
                {
                    // Shared, with its data kept elsewhere: set its listing aside.
                    MoveStem(stem, Path.Combine(StashDir, "_unavailable", Path.GetRelativePath(DataDir, Path.GetDirectoryName(stem)!)));
                    notes.Add(Name(stem) + " (shared, its data kept with your original) isn't on this server: its listing was set aside; the original is in your creations.");
                }
                else
                    try { ToLocal(stem, cmd); notes.Add(Name(stem) + " isn't on this server any more: it's in your creations again, to share."); }
                    catch (Exception) { /* try again next launch */ }
            }
        }

        return notes;
    }

    private static async Task<bool> Known(string server, int id)
    {
        // Any lookup failure counts as known, so a flaky server never moves or renames files.
        try { return await CreationDownload.Record(server, id) != null; }
        catch (Exception) { return true; } // unsure: leave it be
    }

    /// <summary>
    /// Brings a shared creation the server no longer knows back into your creations:
    /// a free LOCAL number from 5000 on, the copy's checksum worked out again, and its
    /// files moved under LOCAL.
    /// </summary>
    private static void ToLocal(string stem, byte[] cmd)
    {
        // Reading a short .CMD needs 100 bytes for the id; unreadable files are ignored, which may
        // let a number be reused.
        var used = new HashSet<uint>();
        var localDir = Path.Combine(DataDir, "LOCAL");
        foreach (var other in Directory.Exists(localDir)
                     ? Directory.GetFiles(localDir, "*.CMD", SearchOption.AllDirectories)
                     : Array.Empty<string>())
            try { var o = File.ReadAllBytes(other); if (o.Length >= 100) used.Add(U32(o, 96)); }
            catch (Exception) { }
        // Takes the lowest free number from 5000; above 9999 there is no room left.
        uint lid = 5000;
        while (used.Contains(lid)) lid++;
        if (lid > 9999) throw new IOException("No free local creation id.");

        var copy = (byte[])cmd.Clone();
        copy[96] = (byte)(lid >> 24); copy[97] = (byte)(lid >> 16);
        copy[98] = (byte)(lid >> 8); copy[99] = (byte)lid;
        // The check bytes 136–139 are zeroed before the checksum is computed, and the 64-bit
        // result is stored big-endian at 88–95.
        copy[136] = copy[137] = copy[138] = copy[139] = 0;
        var sum = CreationDownload.CmdCheck(copy);
        for (var i = 0; i < 8; i++) copy[88 + i] = (byte)(sum >> (56 - 8 * i));

        var type = U32(cmd, 132);
        // Unknown type values fall back to Character.
        var destDir = Path.Combine(DataDir, "LOCAL", type < 3 ? TypeFolders[(int)type] : "Character");
        Directory.CreateDirectory(destDir);
        var name = Name(stem);
        var dest = Path.Combine(destDir, $"{lid:X8}_{name}");
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(stem)!, Path.GetFileName(stem) + "*"))
        {
            // Keeps each file's tail after the stem (e.g. "_SMALL.png", ".SAV") so companions
            // follow the new name.
            var rest = Path.GetFileName(f)[Path.GetFileName(stem).Length..];
            // The .CMD is rewritten with the new id and checksum instead of being moved.
            if (rest.Equals(".CMD", StringComparison.OrdinalIgnoreCase)) { File.WriteAllBytes(dest + ".CMD", copy); File.Delete(f); }
            else File.Move(f, dest + rest, overwrite: true);
        }
    }

    // -- bookkeeping ---------------------------------------------------------

    private static void RenameStem(string stem, string newName)
    {
        var dir = Path.GetDirectoryName(stem)!;
        var old = Path.GetFileName(stem);
        // The prefix match also catches other stems starting with the same text; overwrite
        // replaces any clash.
        foreach (var f in Directory.GetFiles(dir, old + "*"))
        {
            var rest = Path.GetFileName(f)[old.Length..];
            File.Move(f, Path.Combine(dir, newName + rest), overwrite: true);
        }
    }

    private static void MoveStem(string stem, string toDir)
    {
        Directory.CreateDirectory(toDir);
        var dir = Path.GetDirectoryName(stem)!;
        foreach (var f in Directory.GetFiles(dir, Path.GetFileName(stem) + "*"))
            File.Move(f, Path.Combine(toDir, Path.GetFileName(f)), overwrite: true);
    }

    private static int MoveTree(string from, string to)
    {
        var moved = 0;
        foreach (var top in Published)
        {
            var src = Path.Combine(from, top);
            if (!Directory.Exists(src)) continue;
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, top, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(f, target, overwrite: true);
                // Counts creations, not files: one per .CMD moved.
                if (f.EndsWith(".CMD", StringComparison.OrdinalIgnoreCase)) moved++;
            }
        }
        return moved;
    }
}
