// Stands in for GitHub's releases API, as the launcher's Updater calls it (MNR_GITHUB_API points it
// here): the latest release, a release by its tag, and an asset's bytes. Every answer comes from a
// folder with one sub-folder per release, named by its tag, holding that release's asset files
// (manifest.json and the pack zips); the latest release is the tag that sorts last. Any owner/name
// is served from the one folder. Started as
//   dotnet run --project stubs/GitHub -- --port 8080 --folder DIR
// or in-process: new ReleasesServer(port, folder).Start().
using System.Collections.Specialized;
using System.Text.Json;

namespace GitHub;

/// <summary>The stand-in, listening on the loopback address until disposed.</summary>
public sealed class ReleasesServer : Stubs.HttpStandIn
{
    private readonly string folder;

    /// <summary>Serves <paramref name="folder"/> on <paramref name="port"/>.</summary>
    public ReleasesServer(int port, string folder) : base($"http://127.0.0.1:{port}/") => this.folder = folder;

    public static void Main(string[] args)
    {
        var port = int.Parse(Arg(args, "--port") ?? "8080");
        using var server = new ReleasesServer(port, Arg(args, "--folder") ?? throw new ArgumentException("--folder DIR is needed"));
        server.Start();
        Console.WriteLine($"GitHub releases stand-in on http://127.0.0.1:{port}/ (MNR_GITHUB_API=http://127.0.0.1:{port})");
        Thread.Sleep(Timeout.Infinite);
    }

    // A tag in the path comes escaped, as Updater sends it.
    protected override (int Status, byte[] Body) Answer(string method, string[] path, NameValueCollection query) => (method, path) switch
    {
        ("GET", ["repos", _, _, "releases", "latest"]) => Release(Tags().LastOrDefault()),
        ("GET", ["repos", _, _, "releases", "tags", var tag]) => Release(Tags().FirstOrDefault(t => t == Uri.UnescapeDataString(tag))),
        ("GET", ["repos", _, _, "releases", "assets", var id]) => Asset(id),
        _ => (404, [])
    };

    // Only the folder's own sub-folders are releases, so no request reaches outside it.
    private string[] Tags() => Directory.GetDirectories(folder).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToArray();

    // Every release's files in order, numbered from 1: a file's number is its asset id.
    private List<(string Tag, string File, long Id)> Assets() =>
        Tags().SelectMany(t => Directory.GetFiles(Path.Combine(folder, t)).Order(StringComparer.Ordinal).Select(f => (t, f)))
            .Select((a, i) => (a.t, a.f, (long)i + 1)).ToList();

    private (int, byte[]) Release(string? tag)
    {
        if (tag == null) return (404, []);
        var assets = Assets().Where(a => a.Tag == tag)
            .Select(a => new { id = a.Id, name = Path.GetFileName(a.File), size = new FileInfo(a.File).Length });
        return (200, JsonSerializer.SerializeToUtf8Bytes(new { tag_name = tag, assets }));
    }

    private (int, byte[]) Asset(string id)
    {
        var file = Assets().FirstOrDefault(a => a.Id.ToString() == id).File;
        return file != null ? (200, File.ReadAllBytes(file)) : (404, []);
    }
}
