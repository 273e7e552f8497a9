// Stands in for the game server (its player_creations records, data and pictures, and the mnrpc
// caps and import calls) and for the creation browser site (api/creations), as the launcher's
// CreationDownload, CreationSync and RevivalApi call them. Every answer comes from a folder with
// one sub-folder per creation, named by its id, holding data.bin (as the game server holds it),
// preview.png and record.json (the record's fields, all strings). An optional upstream folder of
// the same shape is what /mnrpc/import copies from. Started as
//   dotnet run --project stubs/CreationServer -- --port 10050 --folder DIR [--upstream DIR]
// or in-process: new Server(port, folder, upstream).Start().
using System.Collections.Specialized;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace CreationServer;

/// <summary>The stand-in, listening on the loopback address until disposed.</summary>
public sealed class Server : Stubs.HttpStandIn
{
    private readonly string folder;
    private readonly string? upstream;

    /// <summary>Serves <paramref name="folder"/> on <paramref name="port"/>; imports from
    /// <paramref name="upstream"/> when given.</summary>
    public Server(int port, string folder, string? upstream = null)
        // Both names of the loopback address: the launcher keys a server's creations by the name
        // it is given, so switching between the two is switching servers.
        : base($"http://127.0.0.1:{port}/", $"http://localhost:{port}/")
    {
        this.folder = folder;
        this.upstream = upstream;
    }

    public static void Main(string[] args)
    {
        var port = int.Parse(Arg(args, "--port") ?? "10050");
        using var server = new Server(port, Arg(args, "--folder") ?? throw new ArgumentException("--folder DIR is needed"), Arg(args, "--upstream"));
        server.Start();
        Console.WriteLine($"Creation server stand-in on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    protected override (int Status, byte[] Body) Answer(string method, string[] path, NameValueCollection q) => (method, path) switch
    {
        ("GET", ["player_creations", var x]) when x.EndsWith(".xml") => Xml(x[..^4]),
        ("GET", ["player_creations", var id, "data.bin"]) => Read(id, "data.bin"),
        ("GET", ["player_creations", var id, "preview_image.png"]) => Read(id, "preview.png"),
        // The launcher reads the first words: "mnrpc import" when it can fetch what it lacks.
        ("GET", ["mnrpc", "caps"]) => (200, Encoding.UTF8.GetBytes(upstream != null ? "mnrpc import" : "mnrpc")),
        ("POST", ["mnrpc", "import"]) => Import(q["id"]),
        ("GET", ["api", "creations"]) => List(q),
        ("GET", ["api", "creations", var id, "preview.png"]) => Read(id, "preview.png"),
        _ => (404, [])
    };

    // Only a number names a creation's folder, so no request reaches outside the folder.
    private static string? Dir(string root, string? id) => int.TryParse(id, out var n) && n >= 0 ? Path.Combine(root, n.ToString()) : null;

    private static Dictionary<string, string>? Record(string? dir)
    {
        var file = dir == null ? null : Path.Combine(dir, "record.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : null;
    }

    private (int, byte[]) Read(string id, string name)
    {
        var dir = Dir(folder, id);
        return dir != null && File.Exists(Path.Combine(dir, name)) ? (200, File.ReadAllBytes(Path.Combine(dir, name))) : (404, []);
    }

    // The game server's record: status 0 and the fields as attributes, or a non-zero status
    // (still HTTP 200, as the launcher reads the status) when the creation is not here.
    private (int, byte[]) Xml(string id)
    {
        var rec = Record(Dir(folder, id));
        var doc = new XElement("result",
            new XElement("status", new XElement("id", rec == null ? "1" : "0"),
                new XElement("message", rec == null ? "No such creation" : "Successful completion")),
            new XElement("response", rec == null ? null : new XElement("player_creation", rec.Select(kv => new XAttribute(kv.Key, kv.Value)))));
        return (200, Encoding.UTF8.GetBytes(doc.ToString()));
    }

    private (int, byte[]) Import(string? id)
    {
        var from = upstream == null ? null : Dir(upstream, id);
        if (from == null || !Directory.Exists(from)) return (404, []);
        var to = Dir(folder, id)!;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        return (200, []);
    }

    // The browse site: filtered by type and by part of the name or creator, sorted, then paged;
    // the total counts every match.
    private (int, byte[]) List(NameValueCollection q)
    {
        string F(Dictionary<string, string> r, string k) => r.GetValueOrDefault(k) ?? "";
        long N(Dictionary<string, string> r, string k) => long.TryParse(F(r, k), out var n) ? n : 0;
        string type = q["type"] ?? "ANY", search = q["search"] ?? "";
        var found = Directory.GetDirectories(folder).Select(Record).OfType<Dictionary<string, string>>()
            .Where(r => type == "ANY" || F(r, "player_creation_type") == type)
            .Where(r => F(r, "name").Contains(search, StringComparison.OrdinalIgnoreCase)
                        || F(r, "username").Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var sorted = q["sort"] switch
        {
            "oldest" => found.OrderBy(r => F(r, "created_at"), StringComparer.Ordinal),
            "downloads" => found.OrderByDescending(r => N(r, "downloads")),
            _ => found.OrderByDescending(r => F(r, "created_at"), StringComparer.Ordinal)
        };
        int page = Math.Max(1, int.TryParse(q["page"], out var p) ? p : 1);
        int per = Math.Max(1, int.TryParse(q["per_page"], out var n) ? n : 24);
        var creations = sorted.Skip((page - 1) * per).Take(per).Select(r => new
        {
            id = N(r, "id"), name = F(r, "name"), creator = F(r, "username"), type = F(r, "player_creation_type"),
            description = F(r, "description"), tags = F(r, "tags"), rating = F(r, "rating"),
            downloads = new { all_time = N(r, "downloads") }, created_at = F(r, "created_at")
        });
        return (200, JsonSerializer.SerializeToUtf8Bytes(new { total = found.Count, creations }));
    }
}
