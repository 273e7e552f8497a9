/*
 * Builds a diagnostic zip in the logs folder from the three newest run logs, last_run.txt, the
 * tail of rpcn.log, the PC settings file, a redacted copy of the launcher settings and a generated
 * versions summary. MakeAndShow wraps Make, opening Explorer on the result and turning any
 * exception into a message box. LastCrash separately checks the tail of the newest log for the
 * game's crash markers. Redact walks the parsed settings JSON and overwrites the values stored
 * under secret keys.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;

namespace MNRLauncher.Core;

/// <summary>
/// Collects everything worth sending to whoever maintains this into one zip beside the logs.
/// </summary>
public static class BugReport
{
    /// <summary>Writes <c>bug_report_&lt;date&gt;.zip</c> into the logs folder.</summary>
    public static string Make()
    {
        string path = Path.Combine(Paths.LogsDir, $"bug_report_{DateTime.Now:yyyy-MM-dd_HH-mm}.zip");
        Directory.CreateDirectory(Paths.LogsDir);
        // The name only has minute resolution, so two reports made in the same minute share a
        // path; deleting first lets the later one replace the earlier, since Create mode needs a
        // file that doesn't yet exist.
        if (File.Exists(path))
            File.Delete(path);

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Missing files are skipped silently, so an absent log never fails the report.
        void Add(string file, string? name = null)
        {
            if (File.Exists(file))
                zip.CreateEntryFromFile(file, name ?? Path.GetFileName(file), CompressionLevel.Optimal);
        }
        void AddText(string name, string text)
        {
            using var sw = new StreamWriter(zip.CreateEntry(name).Open());
            sw.Write(text);
        }

        // Newest first by write time, so with five run logs only the three most recent are added.
        foreach (var f in new DirectoryInfo(Paths.LogsDir).GetFiles("run_*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Take(3))
            Add(f.FullName);
        Add(Path.Combine(Paths.LogsDir, "last_run.txt"));

        var rpcn = Path.Combine(Paths.LogsDir, "rpcn.log");
        // Only the last 200 lines are copied, rejoined with '\n'.
        if (File.Exists(rpcn))
            AddText("rpcn.log", string.Join('\n', File.ReadAllLines(rpcn).TakeLast(200)));

        Add(PcSettings.File);

        if (File.Exists(Paths.SettingsFile))
        {
            try
            {
                var json = JsonNode.Parse(File.ReadAllText(Paths.SettingsFile))!;
                // Secrets are overwritten in memory before anything reaches the zip.
                Redact(json);
                AddText("launcher_settings.json", json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* an unreadable settings file is not worth failing the report for */ }
        }

        AddText("versions.txt",
            $"launcher {MainWindow.LauncherVersion}\n" +
            $"installed release {Updater.InstalledRelease(Paths.Root) ?? "?"}\n" +
            $"game exe {(File.Exists(Paths.GameExe) ? File.GetLastWriteTime(Paths.GameExe).ToString("yyyy-MM-dd HH:mm") : "missing")}\n" +
            $"Windows {Environment.OSVersion.VersionString}, {Environment.ProcessorCount} logical cores\n");

        return path;
    }

    /// <summary>A crash the game recorded itself, if the newest run (or last_run) log shows one.</summary>
    public static (string File, DateTime Time)? LastCrash()
    {
        try
        {
            var log = new DirectoryInfo(Paths.LogsDir).GetFiles("run_*.txt").Concat(new DirectoryInfo(Paths.LogsDir).GetFiles("last_run.txt"))
                      .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (log == null)
                return null;
            // ReadWrite sharing lets this open a log the game may still be writing.
            using var fs = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads at most the last 256 KiB; a shorter file is read from offset 0.
            fs.Seek(Math.Max(0, fs.Length - 256 * 1024), SeekOrigin.Begin);
            string tail = new StreamReader(fs).ReadToEnd();
            return tail.Contains("*** host exception") || tail.Contains("dispatch: no recompiled function")
                ? (log.Name, log.LastWriteTime) : null;
        }
        catch { return null; }
    }

    /// <summary>Writes the zip and reveals it in Explorer with it selected, so the user can drag it into a message.</summary>
    public static void MakeAndShow()
    {
        try
        {
            string zip = Make();
            // The quotes keep paths with spaces intact as one argument.
            Process.Start("explorer.exe", $"/select,\"{zip}\"");
        }
        catch (Exception e)
        {
            System.Windows.MessageBox.Show(e.Message, "Couldn't make the bug report");
        }
    }

    static readonly string[] Secret = { "RpcnPasswordProtected", "RpcnToken", "TokenProtected" };

    static void Redact(JsonNode n)
    {
        if (n is JsonObject o)
        {
            // Keys are copied to a list first because assigning o[k] while enumerating the object
            // would change the collection mid-loop.
            foreach (string k in o.Select(p => p.Key).ToList())
                if (Secret.Contains(k)) o[k] = "(removed)";
                else Redact(o[k]!);
        }
        else if (n is JsonArray a)
            foreach (var i in a) Redact(i!);
    }
}
