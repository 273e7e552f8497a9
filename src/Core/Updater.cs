using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Application = System.Windows.Application;

namespace MNRLauncher.Core;

/// <summary>
/// Keeps this launcher's feature packs up to date from a GitHub repository's Releases.
/// A release is a "catalog": manifest.json (JSON) plus the pack archives, named <c>&lt;Pack&gt;.zip</c>.
/// Requests carry the player's access token when one is saved.
/// </summary>
public static class Updater
{
    // The folder under the user's application data that holds the saved account.
    private const string AppDataName = "MNRLauncher Public";

    /// <summary>The public core repo releases are published to.</summary>
    public const string PublicRepo = "galdefen/mnr-pc-public";

    /// <summary>
    /// Per-user folder holding the saved account file; the install's own state lives under the game
    /// root instead.
    /// </summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataName);

    private static string AccountFile => Path.Combine(AppDataDir, "github.json");

    /// <summary>The saved GitHub details, if any — the repository is always the public core one now.</summary>
    public static Account LoadAccount()
    {
        // Any read or parse failure yields a blank account rather than an error, so a corrupt file
        // never blocks startup.
        try
        {
            var a = File.Exists(AccountFile)
                ? JsonSerializer.Deserialize<Account>(File.ReadAllText(AccountFile)) ?? new Account()
                : new Account();
            // The saved repo is always overwritten, so an older file naming another repository is
            // ignored.
            a.Repo = PublicRepo;
            return a;
        }
        catch (Exception) { return new Account { Repo = PublicRepo }; }
    }

    /// <summary>
    /// Writes the whole account, token included in its protected form only, since Token itself is
    /// not serialized.
    /// </summary>
    public static void SaveAccount(Account a)
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(AccountFile, JsonSerializer.Serialize(a, new JsonSerializerOptions { WriteIndented = true }));
    }

    // --- GitHub API -------------------------------------------------------------------

    /// <summary>GitHub's API, or the address MNR_GITHUB_API gives (a stand-in on this machine).</summary>
    private static string Api => Environment.GetEnvironmentVariable("MNR_GITHUB_API") is { Length: > 0 } api ? api.TrimEnd('/') : "https://api.github.com";

    private static HttpClient Client(string token)
    {
        // Follow redirects: the asset API answers with a redirect to its storage.
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("MNRLauncher/1.0");
        // An empty token sends anonymous requests, which can only see public releases.
        if (token.Length > 0)
            h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        h.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
        return h;
    }

    private sealed class GhRelease
    {
        [JsonPropertyName("tag_name")] public string Tag { get; set; } = "";
        [JsonPropertyName("assets")] public List<GhAsset> Assets { get; set; } = new();
    }

    private sealed class GhAsset
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }

    /// <summary>Looks up a release — the repository's latest one, or a pinned tag.</summary>
    private static async Task<GhRelease> Release(HttpClient h, string repo, string? tag, CancellationToken ct)
    {
        // A pinned tag is escaped because tags may hold characters that would break the path.
        string url = tag == null
            ? $"{Api}/repos/{repo}/releases/latest"
            : $"{Api}/repos/{repo}/releases/tags/{Uri.EscapeDataString(tag)}";
        using var r = await h.GetAsync(url, ct);
        // 404 and 401 get readable messages before the generic status check turns anything else
        // into an HttpRequestException.
        if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new IOException(tag == null
                ? $"No release found in {repo} (or the token can't see that repository)."
                : $"Release {tag} is missing from {repo}.");
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new IOException("GitHub refused the token (expired or mistyped?).");
        r.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<GhRelease>(await r.Content.ReadAsStringAsync(ct)) ?? throw new IOException("GitHub sent an empty release.");
    }

    /// <summary>Downloads a release asset to a file, reporting progress.</summary>
    private static async Task Download(HttpClient h, string repo, long assetId, string to, long size,
                                       Action<long>? progress, CancellationToken ct)
    {
        // The API-asset URL (not the browser link): the Accept header picks the raw bytes.
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{Api}/repos/{repo}/releases/assets/{assetId}");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        // Headers-only completion lets the body stream to disk instead of being buffered whole in
        // memory.
        using var r = await h.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        await using var src = await r.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(to);
        // A 1 MiB buffer; progress is reported after each chunk, so callbacks fire at most once
        // per read.
        var buf = new byte[1 << 20];
        long got = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            got += n;
            progress?.Invoke(got);
        }
        // A size of zero or less skips the length check, so unknown-size assets are accepted as
        // received.
        if (size > 0 && got != size)
            throw new IOException($"Download incomplete ({got} of {size} bytes).");
    }

    /// <summary>Fetches and parses the manifest of the repository's latest release.</summary>
    public static async Task<Manifest> FetchManifest(Account a, CancellationToken ct = default)
    {
        using var h = Client(a.Token);
        var rel = await Release(h, a.Repo, null, ct);
        var asset = rel.Assets.FirstOrDefault(x => x.Name == "manifest.json")
                    ?? throw new IOException($"Release {rel.Tag} has no manifest.json.");
        // The temp file is removed in finally whether the download or the parse fails.
        var tmp = Path.GetTempFileName();
        try
        {
            await Download(h, a.Repo, asset.Id, tmp, asset.Size, null, ct);
            return JsonSerializer.Deserialize<Manifest>(await File.ReadAllTextAsync(tmp, ct)) ?? throw new IOException("Empty manifest.");
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>
    /// Maps "path|length|mtime ticks" to a lowercase SHA-256, so unchanged files aren't rehashed on
    /// every check.
    /// </summary>
    private sealed class HashCache { public Dictionary<string, string> Entries { get; set; } = new(); }

    private static string CacheFile(string root) => Path.Combine(root, "launcher", "data", "install_hashes.json");

    private static HashCache LoadCache(string root)
    {
        try
        {
            if (File.Exists(CacheFile(root)))
                return JsonSerializer.Deserialize<HashCache>(File.ReadAllText(CacheFile(root))) ?? new HashCache();
        }
        catch (Exception) { }
        return new HashCache();
    }

    private static void SaveCache(string root, HashCache c)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile(root))!);
        File.WriteAllText(CacheFile(root), JsonSerializer.Serialize(c));
    }

    private static string Sha256Of(string file)
    {
        using var fs = File.OpenRead(file);
        // Lowercase hex; manifest hashes are compared with it ignoring case.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static bool Matches(string root, FileEntry e, HashCache cache)
    {
        string path = Path.Combine(root, e.Path.Replace('/', Path.DirectorySeparatorChar));
        var fi = new FileInfo(path);
        // The cheap size check runs first; only same-size files are hashed.
        if (!fi.Exists || fi.Length != e.Size) return false;          // missing or resized: definitely out of date
        // Any edit that changes length or write time makes a new key, forcing a fresh hash; old
        // keys are never pruned.
        string key = $"{e.Path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        if (!cache.Entries.TryGetValue(key, out var hash))
        {
            hash = Sha256Of(path);
            cache.Entries[key] = hash;
        }
        // Case is ignored, so a manifest hash in uppercase matches too.
        return string.Equals(hash, e.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string InstalledFile(string root) => Path.Combine(root, "launcher", "data", "installed_release.txt");

    /// <summary>The release the install was last brought fully up to date from, if it ever was.</summary>
    public static string? InstalledRelease(string root)
    {
        try
        {
            string p = InstalledFile(root);
            return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Points the next comparison (and the player's status line) at the release synced from; called when
    /// a check finds nothing to download, so a drifted state file heals itself.
    /// </summary>
    private static void SetInstalledRelease(string root, string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledFile(root))!);
            File.WriteAllText(InstalledFile(root), version);
        }
        catch (Exception) { }
    }

    public static bool LauncherOutdated(Manifest m)
    {
        // A manifest without a launcher hash never asks for a self-update.
        if (m.Launcher == null || m.Launcher.Sha256.Length == 0) return false;
        string? me = Environment.ProcessPath;
        // Like the pack checks, this comparison ignores case.
        return !string.Equals(Sha256Of(me!), m.Launcher.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What a release would change in this install — only the packs whose files don't match it.</summary>
    /// <param name="status">Called with each check's progress line, so the player sees what is happening.</param>
    public static Plan Compare(string root, Manifest m, Action<string>? status = null)
    {
        var cache = LoadCache(root);
        var packs = new List<Pack>();
        int n = 0;
        foreach (var p in m.Packs)
        {
            // The counter is 1-based, for example "3/7" while checking the third of seven packs.
            status?.Invoke($"Checking installed files ({++n}/{m.Packs.Count}: {p.Name})...");
            // Any stops at the first mismatch, so later files of an already-outdated pack aren't
            // hashed.
            if (p.Files.Any(f => !Matches(root, f, cache))) packs.Add(p);
        }
        // Saved even when nothing is outdated, so hashes computed this run are reused next time.
        SaveCache(root, cache);
        // Checking everything and finding nothing to fetch IS a sync to this release, so the record is
        // written — this also heals a state file left behind by a drifted earlier build.
        if (packs.Count == 0) SetInstalledRelease(root, m.Version);
        return new Plan(m, packs, LauncherOutdated(m));
    }

    /// <summary>Downloads and installs a plan: packs first (the launcher last, so an interruption can be resumed).</summary>
    public static async Task Apply(string root, Account a, Plan plan,
                                   Action<long, long, string> progress, CancellationToken ct = default)
    {
        using var h = Client(a.Token);
        // Release metadata (asset ids shift with every upload, so they're looked up fresh) — cached per run.
        var releases = new Dictionary<string, GhRelease>();
        async Task<GhAsset> Asset(string tag, string name)
        {
            // Each tag's release is fetched once per Apply, however many packs share it.
            if (!releases.TryGetValue(tag, out var r) || r == null) releases[tag] = r = await Release(h, a.Repo, tag, ct);
            return r.Assets.FirstOrDefault(x => x.Name == name)
                   ?? throw new IOException($"{name} is missing from release {tag}.");
        }

        // The launcher's size only counts when it will actually be downloaded, so the bar ends at
        // 100%.
        long total = plan.DownloadBytes + (plan.LauncherUpdate ? plan.Manifest.Launcher!.Size : 0);
        long done = 0;
        string tmpDir = Path.Combine(root, "launcher", "data", "update_tmp");
        Directory.CreateDirectory(tmpDir);

        // Room for the biggest archive plus the installed files it replaces.
        long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
        // For example, packs of 2 GB and 3 GB installed, largest archive 1.5 GB: 6.5 GB must be
        // free.
        long needed = plan.Packs.Sum(p => p.Files.Sum(f => f.Size))
                    + (plan.Packs.Count > 0 ? plan.Packs.Max(p => p.Size) : 0);
        if (free < needed)
            throw new IOException($"Not enough free space on {Path.GetPathRoot(root)}: {needed / 1e9:0.0} GB needed, {free / 1e9:0.0} GB free.");

        // The trailing separator stops a sibling such as "C:\Game2" from passing the prefix test
        // for "C:\Game".
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var cache = LoadCache(root);
        foreach (var p in plan.Packs)
        {
            var asset = await Asset(p.Release, p.Asset);
            string zip = Path.Combine(tmpDir, p.Asset);
            long start = done;
            await Download(h, a.Repo, asset.Id, zip, p.Size,
                           got => progress(start + got, total, $"Downloading {p.Name} ({got / 1e6:0} / {p.Size / 1e6:0} MB)"), ct);
            // Progress is pinned to the pack's declared size even if the bytes received differed.
            progress(start + p.Size, total, $"Checking {p.Name}...");
            // An empty manifest hash skips verification of the archive.
            if (p.Sha256.Length > 0 && !string.Equals(Sha256Of(zip), p.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                throw new IOException($"{p.Asset} arrived damaged (checksum mismatch); try again.");
            }
            // Extract over the installed files — entry by entry, never the whole archive, so the
            // player's other files beside them survive.
            progress(start + p.Size, total, $"Unpacking {p.Name}...");
            using (var za = ZipFile.OpenRead(zip))
                foreach (var e in za.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;                       // folder marker
                    string dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries resolving outside the root, for example through "..", are silently
                    // skipped.
                    if (!dest.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) continue; // no escapes
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                    var fe = p.Files.FirstOrDefault(f => f.Path == e.FullName);
                    if (fe != null)                                               // keep the size+mtime-keyed hash cache useful
                    {
                        var fi = new FileInfo(dest);
                        // Records the manifest hash under the new file's key, so the next check
                        // doesn't rehash what was just written.
                        cache.Entries[$"{fe.Path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"] = fe.Sha256;
                    }
                }
            File.Delete(zip);
            // Saved after each pack, so a later failure still keeps the cache for packs already
            // finished.
            SaveCache(root, cache);
            // Advances by the declared size, so the next pack's progress starts from a consistent
            // offset.
            done = start + p.Size;
        }

        if (plan.LauncherUpdate)
        {
            var l = plan.Manifest.Launcher!;
            var asset = await Asset(l.Release, l.Asset);
            string self = Environment.ProcessPath!;
            string fresh = self + ".new";
            long start = done;
            await Download(h, a.Repo, asset.Id, fresh, l.Size,
                           got => progress(start + got, total, $"Downloading the new launcher ({got / 1e6:0} / {l.Size / 1e6:0} MB)"), ct);
            // Unlike packs, the launcher is always verified, and an empty hash would fail this
            // check.
            if (!string.Equals(Sha256Of(fresh), l.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(fresh); throw new IOException("The new launcher arrived damaged; try again."); }
            string old = self + ".old";                   // a Windows-locked file can be renamed; the next run cleans it up
            if (File.Exists(old)) File.Delete(old);
            // The running executable is moved aside before the new one takes its name; the swap
            // only takes effect on restart.
            File.Move(self, old);
            File.Move(fresh, self);
        }

        try { Directory.Delete(tmpDir, true); } catch (Exception) { }
        // Written only after every pack and the launcher succeeded, so an interrupted run leaves
        // the previous record.
        SetInstalledRelease(root, plan.Manifest.Version);
        progress(total, total, "Up to date.");
    }

    /// <summary>Starts the (new) launcher binary and closes this one.</summary>
    public static void Restart()
    {
        // Starts whatever now sits at the process path, which after a self-update is the new
        // binary.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    /// <summary>Removes a leftover <c>…\MNRLauncher.exe.old</c> after a self-update.</summary>
    public static void CleanUpOldLauncher()
    {
        try
        {
            string old = Environment.ProcessPath + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch (Exception) { }
    }

    // --- Manifest model ---------------------------------------------------------------

    public sealed class Account
    {
        /// <summary>The distribution repository ("owner/name").</summary>
        public string Repo { get; set; } = "";

        // Stored protected with the Windows user's own key (DPAPI); the file never holds readable text.
        // The property stays transparent either way: set the clear value, read the clear value, and a
        // value that won't decrypt simply reads empty.
        public string TokenProtected { get; set; } = "";
        [JsonIgnore]
        public string Token
        {
            get => Settings.Unprotect(TokenProtected);
            // Clearing the token stores an empty string, not an encrypted empty value.
            set => TokenProtected = Settings.Protect(value);
        }

        /// <summary>
        /// Only checks for an "owner/name" shape, not that the repository exists.
        /// </summary>
        public bool Ready => Repo.Contains('/');
    }

    public sealed class FileEntry
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    public sealed class Pack
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("release")] public string Release { get; set; } = "";
        [JsonPropertyName("asset")] public string Asset { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = new();
    }

    public sealed class LauncherEntry
    {
        [JsonPropertyName("release")] public string Release { get; set; } = "";
        [JsonPropertyName("asset")] public string Asset { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    public sealed class Manifest
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("notes")] public string Notes { get; set; } = "";
        [JsonPropertyName("packs")] public List<Pack> Packs { get; set; } = new();
        [JsonPropertyName("launcher")] public LauncherEntry? Launcher { get; set; }
    }

    /// <summary>What an update would do: the packs to fetch and whether the launcher itself is behind.</summary>
    public sealed record Plan(Manifest Manifest, List<Pack> Packs, bool LauncherUpdate)
    {
        public long DownloadBytes => Packs.Sum(p => p.Size);
        /// <summary>
        /// True only when no pack differs and the launcher matches.
        /// </summary>
        public bool UpToDate => Packs.Count == 0 && !LauncherUpdate;
    }
}
