/*
 * Tests the launcher's online creation features against a local Server: RevivalApi search and
 * paging, CreationDownload install and remove, and CreationSync switching between servers. Each
 * test calls Serve to start a Server on a free port over the Held folder, or over Held plus the
 * Upstream folder, and gets Settings aimed at it. Make writes creation folders under Held or
 * Upstream for that server to hand out. Every started server is kept in a list and disposed with
 * the test instance.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using CreationServer;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>Browsing, downloading and syncing creations against the stand-in server.</summary>
public class CreationsOnlineTests : RootTest, IDisposable
{
    /// <summary>
    /// Every server Serve started during one test, including the extra ones a test starts to change
    /// port; Dispose stops them all.
    /// </summary>
    private readonly List<Server> servers = new();
    /// <summary>
    /// Folder the served creations live in; Make writes here unless given another root.
    /// </summary>
    private static string Held => Path.Combine(Paths.Root, "server");
    /// <summary>
    /// A second folder of creations, passed to Serve as upstream; with it a missing creation gives
    /// a different error, and a sync can copy a download back into Held.
    /// </summary>
    private static string Upstream => Path.Combine(Paths.Root, "upstream");

    public void Dispose() => servers.ForEach(x => x.Dispose());

    // A stand-in serving Held on a free port, and settings pointed at it.
    private Settings Serve(string? upstream = null)
    {
        int port = FreePort();
        var x = new Server(port, Held, upstream);
        x.Start();
        servers.Add(x);
        // The address, port and browser URL all name the same server; tests later set
        // ServerAddress to "localhost" to make it count as another server while still reaching it.
        return new Settings { ServerAddress = "127.0.0.1", ServerPort = port, BrowserUrl = $"http://127.0.0.1:{port}" };
    }

    // A creation as a server holds it; its .CMD, made by the launcher's own Rebuild, carries its
    // name and its data's checksum.
    private static void Make(int id, string name, string user, string type = "KART", int downloads = 0,
        string created = "2024-01-01", string? root = null)
    {
        // The folder is named by the decimal id, so id 0x1A2B lands in "6699".
        var dir = Directory.CreateDirectory(Path.Combine(root ?? Held, id.ToString())).FullName;
        // The creation data is "QCMP" plus the name; the .CMD below carries its Crc64, which
        // Install checks.
        var data = Encoding.ASCII.GetBytes("QCMP" + name);
        // A 184-byte zeroed header, then the name in Latin-1 ending in a NUL.
        var cmd = new byte[184].Concat(Encoding.Latin1.GetBytes(name + "\0")).ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(cmd, 0xBFDB1ACD);
        // The data's checksum goes at offset 80, so flipping one data byte later fails the
        // checksum check.
        BinaryPrimitives.WriteUInt64BigEndian(cmd.AsSpan(80), CreationDownload.Crc64(data));
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(152), 32);   // the name follows the header
        var rec = new Dictionary<string, string>
        {
            ["id"] = id.ToString(), ["name"] = name, ["username"] = user, ["player_id"] = "77",
            ["player_creation_type"] = type, ["downloads"] = downloads.ToString(), ["created_at"] = created,
            ["parent_creation_id"] = "5", ["parent_creation_name"] = "Base",
        };
        // Rebuild writes the record's fields into the .CMD; the installed copy shows the id,
        // player_id and parent id at offsets 96, 100 and 104.
        cmd = CreationDownload.Rebuild(cmd, rec, 0);
        // data.bin starts with 12 bytes: "CTH", a zero byte, then the data length at 4 and the
        // .CMD length at 8, both big-endian; the data therefore begins at byte 12.
        var head = new byte[12];
        "CTH"u8.CopyTo(head);
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), data.Length);
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(8), cmd.Length);
        File.WriteAllBytes(Path.Combine(dir, "data.bin"), [.. head, .. data, .. cmd]);
        File.WriteAllText(Path.Combine(dir, "record.json"), JsonSerializer.Serialize(rec));
        // A four-byte preview that the browsing test fetches back unchanged through PreviewUrl.
        File.WriteAllBytes(Path.Combine(dir, "preview.png"), [0x89, .. "PNG"u8]);
    }

    /// <summary>
    /// Reads a big-endian uint at offset o, the byte order Make writes.
    /// </summary>
    private static uint U32(byte[] c, int o) => BinaryPrimitives.ReadUInt32BigEndian(c.AsSpan(o));

    [Fact]
    public async Task BrowsingFindsByCreatorAndTypeSortsAndPages()
    {
        var api = new RevivalApi(Serve());
        Make(1, "Red Rocket", "SpeedyAnn", downloads: 5, created: "2024-01-01");
        Make(2, "Blue Bolt", "annie", downloads: 9, created: "2024-03-01");
        Make(3, "Ann", "Annabel", "CHARACTER", 20);
        Make(4, "Green Goblin", "Zed", downloads: 1);

        // "ANN" matches creators in any case (SpeedyAnn, annie); id 3 is left out as a CHARACTER.
        // Newest first puts id 2 (March) before id 1 (January).
        var found = await api.Search("ANN", "KART", newest: true, 1, 10);
        Assert.Equal(2, found.Total);
        Assert.Equal([2, 1], found.Creations.Select(c => c.Id));
        Assert.Equal("SpeedyAnn", found.Creations[1].Creator);

        // Page 1 of size 3 counts all four and orders by downloads 20, 9, 5, so ids 3, 2, 1; page
        // 2 holds only id 4 with 1 download.
        var first = await api.MostDownloaded("ANY", 1, 3);
        Assert.Equal(4, first.Total);
        Assert.Equal([3, 2, 1], first.Creations.Select(c => c.Id));
        Assert.Equal(20, first.Creations[0].Downloads!.AllTime);
        Assert.Equal([4], (await api.MostDownloaded("ANY", 2, 3)).Creations.Select(c => c.Id));
        Assert.Equal([0x89, .. "PNG"u8], await new HttpClient().GetByteArrayAsync(api.PreviewUrl(1)));
    }

    [Fact]
    public async Task DownloadingPutsTheRebuiltCreationWithTheGamesDownloadsAndRemoveTakesItAway()
    {
        var s = Serve();
        Make(0x1A2B, "Red Rocket!", "SpeedyAnn");

        // Install returns the path of the installed files without an extension.
        var stem = await CreationDownload.Install(s, 0x1A2B);

        // The stem is the id as eight uppercase hex digits, an underscore and the name uppercased
        // with the space and "!" gone: "Red Rocket!" becomes "REDROCKET"; a KART goes under
        // Vehicle.
        Assert.Equal(Path.Combine(Paths.CreationsDir, "1", "DATA", "DOWNLOAD", "Vehicle", "00001A2B_REDROCKET"), stem);
        var cmd = File.ReadAllBytes(stem + ".CMD");
        Assert.True(CreationDownload.Valid(cmd, File.ReadAllBytes(stem + ".SAV")));
        // After install the header holds id 0x1A2B at 96, player_id 77 at 100, parent 5 at 104,
        // and 3 at 136.
        Assert.Equal((0x1A2Bu, 77u, 5u, 3u), (U32(cmd, 96), U32(cmd, 100), U32(cmd, 104), U32(cmd, 136)));
        // The creator and the parent's name follow as NUL-terminated strings.
        Assert.Contains("SpeedyAnn\0Base\0", Encoding.Latin1.GetString(cmd));
        Assert.Equal(stem, CreationDownload.Installed(0x1A2B));

        // Remove deletes every file of the stem, so Installed finds nothing afterwards.
        CreationDownload.Remove(0x1A2B);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(stem)!));
        Assert.Null(CreationDownload.Installed(0x1A2B));
    }

    [Fact]
    public async Task DownloadingRefusesWhatTheServerLacksOrSendsDamaged()
    {
        var s = Serve();
        // With no upstream configured, the error says the server can't fetch the creation.
        var e = await Assert.ThrowsAsync<IOException>(() => CreationDownload.Install(s, 9));
        Assert.Equal("The server you play on doesn't have this creation and can't fetch it from MNR Revival.", e.Message);
        // With an upstream that lacks it as well, only the plain message remains.
        e = await Assert.ThrowsAsync<IOException>(() => CreationDownload.Install(Serve(Upstream), 9));
        Assert.Equal("The server doesn't have this creation.", e.Message);

        Make(9, "Red Rocket", "SpeedyAnn");
        var bin = Path.Combine(Held, "9", "data.bin");
        var raw = File.ReadAllBytes(bin);
        raw[12] ^= 1;   // the data's first byte
        File.WriteAllBytes(bin, raw);
        e = await Assert.ThrowsAsync<IOException>(() => CreationDownload.Install(s, 9));
        Assert.Contains("checksum", e.Message);
        // Lengths whose sum wraps 32 bits must not pass for ones that fit.
        File.WriteAllBytes(bin, [.. "CTH\0"u8, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 20, .. new byte[20]]);
        // The head claims 0xFFFFFFFF data bytes and 20 .CMD bytes; in 32 bits that sum wraps to
        // 19, under the 20 bytes that follow, so a check on the sum alone would accept it.
        e = await Assert.ThrowsAsync<IOException>(() => CreationDownload.Install(s, 9));
        Assert.Equal("The server sent something that isn't a creation.", e.Message);
        // None of the refused installs leaves a creations folder behind.
        Assert.False(Directory.Exists(Paths.CreationsDir));
    }

    [Fact]
    public async Task PlayingOnAnotherServerSetsTheseCreationsAsideAndSwitchingBackReturnsThem()
    {
        var s = Serve();
        s.ServerAddress = "localhost";
        Make(1, "Red Rocket", "SpeedyAnn");
        await CreationDownload.Install(s, 1);
        // A first Prepare with nothing to move returns no messages and saves the server it ran
        // for, as Settings.Load shows.
        Assert.Empty(await CreationSync.Prepare(s));
        Assert.Equal("localhost", Settings.Load().CreationsServer);

        s.ServerAddress = "127.0.0.1";
        // Under the new address the one installed creation is set aside, and none come back for
        // this server.
        Assert.Contains("set aside (1); this server's came back (0)", Assert.Single(await CreationSync.Prepare(s)));
        Assert.Null(CreationDownload.Installed(1));

        s.ServerAddress = "localhost";
        // Switching back returns the creation that was set aside.
        Assert.Contains("set aside (0); this server's came back (1)", Assert.Single(await CreationSync.Prepare(s)));
        Assert.NotNull(CreationDownload.Installed(1));
    }

    [Fact]
    public async Task ADownloadTheServerLacksIsImportedWhenItCanBeElseSetAside()
    {
        Make(1, "Red Rocket", "SpeedyAnn", root: Upstream);
        var s = Serve(Upstream);
        await CreationDownload.Install(s, 1);   // the server imports it first
        // The server no longer holds the creation the player has installed.
        Directory.Delete(Path.Combine(Held, "1"), true);

        // Prepare imports it from upstream, writing data.bin into Held again.
        Assert.Equal("Added REDROCKET to your server.", Assert.Single(await CreationSync.Prepare(s)));
        Assert.True(File.Exists(Path.Combine(Held, "1", "data.bin")));

        Directory.Delete(Path.Combine(Held, "1"), true);
        s.ServerPort = Serve().ServerPort;   // the same creations, no import
        // Without an upstream the creation can't be imported, so the download is set aside.
        Assert.StartsWith("REDROCKET isn't on this server: set aside", Assert.Single(await CreationSync.Prepare(s)));
        Assert.Null(CreationDownload.Installed(1));
        // Set-aside files go under server_creations/_unavailable in the launcher data, keeping the
        // DOWNLOAD/Vehicle layout and the file name.
        Assert.True(File.Exists(Path.Combine(Paths.LauncherData, "server_creations", "_unavailable", "DOWNLOAD", "Vehicle", "00000001_REDROCKET.CMD")));
    }
}
