using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MNRLauncher.Core;

/// <summary>
/// A loopback HTTP listener for the game: it gets sign-in tickets out of RPCN, hands over
/// room signalling and friend events as they queue up, and passes friend actions through.
/// </summary>
public sealed class TicketService : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which Port exposes to whatever launches the
    /// game.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    private readonly Func<(string Server, string NpId, string Password, string? Token)> account;
    public int Port { get; }

    private RpcnClient? session;
    private readonly object sessionLock = new();
    private DateTime lastFailure;
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> events = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> friendEvents = new();

    /// <summary>The last outcome, kept because the notices can scroll away before you
    /// look for them - this is the record of whether the sign-in worked.</summary>
    public string LastStatus { get; private set; } = "";

    public event Action<string>? Status;

    public TicketService(Func<(string Server, string NpId, string Password, string? Token)> account)
    {
        this.account = account;
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(Loop);
    }

    private void Report(string s)
    {
        LastStatus = s;
        Status?.Invoke(s);
        try
        {
            File.AppendAllText(Path.Combine(Paths.LogsDir, "rpcn.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
        }
        catch (Exception) { /* nowhere to record it is fine */ }
    }

    private async Task Loop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch { break; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient c)
    {
        using (c)
        {
            var ns = c.GetStream();
            // Ten seconds stops a client that sends nothing from holding a thread forever.
            ns.ReadTimeout = 10000;
            var req = new StringBuilder();
            var one = new byte[1];
            // Headers are read one byte at a time and stop at the blank line, so no body bytes are
            // consumed; the 8192 limit bounds a request that never ends.
            while (!req.ToString().EndsWith("\r\n\r\n") && req.Length < 8192 && ns.Read(one, 0, 1) == 1)
                req.Append((char)one[0]);

            // Only the request line is used, so a GET's path is taken from the second token.
            var firstLine = req.ToString().Split("\r\n")[0].Split(' ');

            byte[] body; string status;
            try
            {
                // Failures here, as in the events and friend routes, also go to the catch below,
                // which records them as a sign-in failure with a 503 reply.
                if (firstLine.Length >= 2 && firstLine[1] == "/rpcn/info")
                {
                    // The player's own RPCN user id and the server's address.
                    var info = Session();
                    var ip = info.ServerAddress?.MapToIPv4().ToString() ?? "";
                    WriteReply(ns, "200 OK", Encoding.ASCII.GetBytes($"{info.UserId} {ip}"));
                    return;
                }
                if (firstLine.Length >= 2 && firstLine[1] == "/rpcn/events")
                {
                    // Room signalling arrives from RPCN unasked, so it is queued and
                    // handed over by polling, empty when nothing is waiting.
                    try { Session(); } catch (Exception) { /* an offline player has no room */ }
                    var sb = new StringBuilder();
                    while (events.TryDequeue(out var l)) sb.Append(l).Append('\n');
                    WriteReply(ns, "200 OK", Encoding.ASCII.GetBytes(sb.ToString()));
                    return;
                }
                if (firstLine.Length >= 2 && firstLine[1].StartsWith("/rpcn/friend"))
                {
                    // Friend lists, friend notifications and friend actions.
                    WriteReply(ns, "200 OK", Encoding.UTF8.GetBytes(Friends(firstLine[1])));
                    return;
                }
                if (firstLine.Length < 2 || !firstLine[1].StartsWith("/ticket?"))
                    throw new IOException("unknown request");

                var q = firstLine[1];
                var p = q[8..].Split('&').Select(kv => kv.Split('=', 2))
                              .Where(kv => kv.Length == 2)
                              .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
                var service = p.GetValueOrDefault("service", "");
                // A cookie of odd length is dropped and sent as empty rather than breaking
                // FromHexString.
                var cookie = p.TryGetValue("cookie", out var h) && h.Length % 2 == 0 ? Convert.FromHexString(h) : [];
                body = Fetch(service, cookie);
                status = "200 OK";
                Report($"Signed in to RPCN; ticket sent to the game ({DateTime.Now:t}).");
            }
            catch (Exception e)
            {
                body = Encoding.UTF8.GetBytes(e.Message);
                status = "503 Unavailable";
                Report("RPCN sign-in failed: " + e.Message);
            }

            WriteReply(ns, status, body);
        }
    }

    private static void WriteReply(Stream s, string status, byte[] body)
    {
        var hdr = Encoding.ASCII.GetBytes(
            $"HTTP/1.0 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        try { s.Write(hdr, 0, hdr.Length); s.Write(body, 0, body.Length); }
        catch { /* the game may have gone away mid-reply */ }
    }

    /// <summary>
    /// The one connection used for every request, reused while it is alive. After a failed
    /// sign-in no new one is dialled for five seconds.
    /// </summary>
    private RpcnClient Session()
    {
        lock (sessionLock)
        {
            // The live connection is handed out as it is; the connection details are read again
            // only when a new one has to be dialled.
            if (session is { Alive: true }) return session;
            session?.Dispose();
            session = null;

            // This holds back repeated dialling while the game keeps polling after a failure.
            if ((DateTime.Now - lastFailure).TotalSeconds < 5)
                throw new IOException("RPCN sign-in failed a moment ago.");

            var (server, npId, npPassword, token) = account();
            if (string.IsNullOrEmpty(npId) || string.IsNullOrEmpty(npPassword))
                throw new IOException("No RPCN account is set up in the launcher (Settings > Online).");

            try
            {
                var c = RpcnClient.Connect(string.IsNullOrWhiteSpace(server) ? RpcnClient.DefaultHost : server, 15000);
                // A refused sign-in closes its connection before the failure is passed on.
                try { c.Login(npId, npPassword, token); } catch { c.Dispose(); throw; }
                // The handler is attached before StartReader so that no notification comes in
                // while nothing is listening.
                c.Notification += (cmd, data) =>
                {
                    if (cmd == RpcnClient.NotificationSignalingHelper) // a room member's signalling address
                    {
                        if (RpcnClient.ParseSignalingHelper(data) is { } h) events.Enqueue($"helper {h.HelperId} {h.Addr.MapToIPv4()} {h.Port}");
                        return;
                    }
                    var line = cmd == RpcnClient.NotificationMessageReceived ? RpcnClient.MessageLine(data) : c.ApplyFriendNotification(cmd, data);
                    if (line != null) friendEvents.Enqueue(line);
                };
                c.StartReader();
                session = c;
                return c;
            }
            catch (Exception)
            {
                // Only failures during connect and login start the five-second wait, not a missing
                // account.
                lastFailure = DateTime.Now;
                throw;
            }
        }
    }

    /// <summary>Closes the connection and drops any queued events; the next request dials
    /// a fresh one.</summary>
    public void EndSession()
    {
        lock (sessionLock) { session?.Dispose(); session = null; }
        while (events.TryDequeue(out _)) { }
        while (friendEvents.TryDequeue(out _)) { }
    }

    /// <summary>One GET for the friends plugin: the friend list with requests and blocks,
    /// queued friend events, setting presence, adding a friend, and sending a message.</summary>
    private string Friends(string url)
    {
        var qi = url.IndexOf('?');
        var path = url.Split('?')[0];
        var p = qi < 0 ? new Dictionary<string, string>()
            : url[(qi + 1)..].Split('&').Select(kv => kv.Split('=', 2))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
        // A dash, a missing key or odd-length hex all give an empty array.
        byte[] Hex(string k) => p.TryGetValue(k, out var s) && s != "-" && s.Length % 2 == 0
            ? Convert.FromHexString(s) : [];
        string Str(string k) => Encoding.UTF8.GetString(Hex(k));
        uint Num(string k) => p.TryGetValue(k, out var v) && uint.TryParse(v, out var n) ? n : 0;
        var c = Session();

        switch (path)
        {
            case "/rpcn/friends":
                var sb = new StringBuilder();
                // The friend collections are locked through c.Friends, so this list is read as one
                // consistent snapshot while notifications update it.
                lock (c.Friends)
                {
                    foreach (var (id, f) in c.Friends)
                        sb.Append($"friend {id} {RpcnClient.PresenceLine(f)}\n");
                    foreach (var id in c.RequestsReceived) sb.Append($"reqin {id}\n");
                    foreach (var id in c.RequestsSent) sb.Append($"reqout {id}\n");
                    foreach (var id in c.Blocked) sb.Append($"blocked {id}\n");
                }
                return sb.ToString();

            case "/rpcn/friendevents":
                var ev = new StringBuilder();
                while (friendEvents.TryDequeue(out var l)) ev.Append(l).Append('\n');
                return ev.ToString();

            case "/rpcn/friendpresence":
                c.SetPresence(p.GetValueOrDefault("com", ""), Str("title"), Str("status"), "", Hex("data"));
                return "ok";

            case "/rpcn/friendadd":
                var who = p.GetValueOrDefault("npid", "");
                var err = c.AddFriend(who);
                if (err == 0)
                    lock (c.Friends) { if (!c.Friends.ContainsKey(who)) c.RequestsSent.Add(who); }
                Report(err == 0 ? "Friend request to " + who + " sent (or accepted)." : $"Friend request to {who}: {RpcnClient.ErrorName(err)}.");
                return err == 0 ? "ok" : RpcnClient.ErrorName(err);

            case "/rpcn/friendmsg":
                c.SendMessage(p.GetValueOrDefault("com", ""), Num("main"), Num("sub"), Num("feat"),
                    Str("subject"), Str("body"), Hex("data"), p.GetValueOrDefault("to", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                return "ok";

            default:
                throw new IOException("unknown request");
        }
    }

    /// <summary>
    /// One ticket. When a request fails and the session is no longer alive, the session is
    /// discarded, the wait after a failure is cleared, and the request is tried once more.
    /// </summary>
    public byte[] Fetch(string service, byte[] cookie)
    {
        try { return Session().RequestTicket(service, cookie); }
        catch (IOException) when (session is { Alive: false })
        {
            lock (sessionLock)
            {
                session?.Dispose();
                session = null;
                // Clearing lastFailure lets the retry dial at once, rather than hitting the
                // five-second wait this failure would have set.
                lastFailure = default;
            }
            // A second failure is passed on to the caller, so there is at most one retry.
            return Session().RequestTicket(service, cookie);
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        // Stopping the listener makes the pending AcceptTcpClientAsync throw, and that ends Loop.
        try { listener.Stop(); } catch { }
        EndSession();
    }
}
