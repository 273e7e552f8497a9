using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MNRLauncher.Core;

/// <summary>
/// The RPCS3 Network Control server — the account and room directory the
/// stock RPCS3 netplay uses. One TLS connection to it logs a single game
/// account in, and yields the signaling information plus the user tickets
/// the game's servers admit.
/// </summary>
public sealed class RpcnClient : IDisposable
{
    public const int ProtocolVersion = 34;
    public const string DefaultHost = "np.rpcs3.net:31313";

    public const ushort NotificationSignalingHelper = 12;
    public const ushort NotificationFriendQuery = 5;
    public const ushort NotificationFriendNew = 6;
    public const ushort NotificationFriendLost = 7;
    public const ushort NotificationFriendStatus = 8;
    public const ushort NotificationMessageReceived = 10;
    public const ushort NotificationFriendPresenceChanged = 11;

    private TcpClient? tcp;
    private SslStream? ssl;
    private Thread? reader;
    private readonly object writeLock = new();
    private readonly Dictionary<ulong, TaskCompletionSource<byte[]>> pending = new();
    private ulong nextId = 1;

    public int ServerVersion { get; private set; }
    public string OnlineName { get; private set; } = "";
    public long UserId { get; private set; }
    public bool Alive { get; private set; } = true;

    /// <summary>Address of the server the connection reached.</summary>
    public IPAddress? ServerAddress => (tcp?.Client.RemoteEndPoint as IPEndPoint)?.Address;

    /// <summary>Called with (notification id, payload) for every push the
    /// server sends once the reader runs.</summary>
    public event Action<ushort, byte[]>? Notification;

    public Dictionary<string, Friend> Friends { get; } = [];
    public HashSet<string> RequestsSent { get; } = [];
    public HashSet<string> RequestsReceived { get; } = [];
    public HashSet<string> Blocked { get; } = [];

    public sealed class Friend
    {
        public bool Online;
        public string ComId = "";
        public string Title = "";
        public string Status = "";
        public string Comment = "";
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>Opens the TLS connection and reads the server's introduction.
    /// Blocking — run it off the UI thread.</summary>
    public static RpcnClient Connect(string host, int timeoutMs = 15000)
    {
        // A host given with its own port overrides the port argument.
        host = host.Trim();
        int port = 31313;
        int at = host.LastIndexOf(':');
        // at > 0 keeps a leading colon from reading as a port. "np.rpcs3.net:31313" splits into
        // host and 31313, and a non-numeric suffix leaves the host whole.
        if (at > 0 && int.TryParse(host[(at + 1)..], out int p)) { port = p; host = host[..at]; }

        var client = new RpcnClient();
        client.tcp = new TcpClient(AddressFamily.InterNetwork) { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };

        // The server is resolved over IPv4 alone.
        var addrs = Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        // Only IPv4 addresses are usable, because the TcpClient was created for InterNetwork.
        if (addrs.Length == 0) throw new IOException("Couldn't find " + host + ".");
        // Every resolved address is tried. The AggregateException is unwrapped so callers see a
        // single IOException.
        try { if (!client.tcp.ConnectAsync(addrs, port).Wait(timeoutMs)) throw new IOException($"Couldn't reach {host}:{port}."); }
        catch (AggregateException e) { throw new IOException($"Couldn't reach {host}:{port}: {e.InnerException?.Message}"); }

        // RPCS3 accepts whatever certificate the server presents.
        client.ssl = new SslStream(client.tcp.GetStream(), false, (_, _, _, _) => true);
        client.ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12,
        });

        // The server introduces itself with its wire version.
        var (type, _, _, payload) = client.ReadPacket();
        // The introduction must be exactly one 4-byte int, the server's protocol version.
        if (type != PacketType.ServerInfo || payload.Length != 4)
            throw new IOException("RPCN didn't introduce itself.");
        client.ServerVersion = BitConverter.ToInt32(payload, 0);
        // Only an exact match is accepted.
        if (client.ServerVersion != ProtocolVersion)
            throw new IOException($"RPCN speaks protocol {client.ServerVersion}; the launcher speaks {ProtocolVersion}. A launcher update is needed.");

        return client;
    }

    /// <summary>Signs the user in. <paramref name="derivedPassword"/> is the
    /// password already derived (<see cref="DerivePassword"/>).</summary>
    public void Login(string npid, string derivedPassword, string? token)
    {
        var payload = new List<byte>();
        // Every field is NUL-terminated. A null token is sent as just the terminator.
        foreach (string s in new[] { npid, derivedPassword, token ?? "" })
        {
            payload.AddRange(Encoding.UTF8.GetBytes(s));
            payload.Add(0);
        }
        byte[] reply = Request(Command.Login, payload.ToArray());
        if (reply.Length == 0) throw new IOException("RPCN sent an empty answer to the sign-in.");
        if (reply[0] != 0) throw new RpcnException(reply[0], "RPCN refused the sign-in: " + ErrorName(reply[0]) + ".");

        // Take the name the account will play under from the answer.
        int p = 1;
        OnlineName = ReadString(reply, ref p);
        _ = ReadString(reply, ref p);                       // avatar
        // pos advances even when the id is absent. The list parse below then throws and is
        // swallowed.
        if (p + 8 <= reply.Length) UserId = BitConverter.ToInt64(reply, p);
        p += 8;

        // The friends list the server answers the sign-in with:
        //   n:u32 { npid:str, online:u8, [comid,title,status,comment,data:bin] }
        //   then three name lists — we sent our requests, we were sent some, blocked.
        // Everything after the user id is advisory, so a shorter or unreadable
        // answer must not read as a failed sign-in.
        try
        {
            lock (Friends)
            {
                uint n = BitConverter.ToUInt32(reply, p); p += 4;
                // The p < reply.Length guard stops a count larger than the data. Reads that run
                // past the end throw into the catch, and entries parsed so far are kept.
                for (uint i = 0; i < n && p < reply.Length; i++)
                {
                    string who = ReadString(reply, ref p);
                    var f = new Friend { Online = reply[p++] != 0 };
                    ReadPresence(reply, ref p, f);
                    Friends[who] = f;
                }

                // The three lists follow in this fixed order, each as a u32 count and then
                // NUL-terminated names.
                foreach (var list in new[] { RequestsSent, RequestsReceived, Blocked })
                {
                    uint c = BitConverter.ToUInt32(reply, p); p += 4;
                    for (uint i = 0; i < c && p < reply.Length; i++)
                        list.Add(ReadString(reply, ref p));
                }
            }
        }
        catch (Exception) { /* keep the sign-in; the list updates from pushes if replies come */ }
    }

    private static void ReadPresence(byte[] b, ref int pos, Friend f)
    {
        // The com id is a fixed 12-byte field. A zero first byte means none, and trailing NULs are
        // trimmed.
        f.ComId = b[pos] == 0 ? "" : Encoding.ASCII.GetString(b, pos, 12).TrimEnd('\0');
        pos += 12;
        f.Title = ReadString(b, ref pos);
        f.Status = ReadString(b, ref pos);
        f.Comment = ReadString(b, ref pos);
        uint dl = BitConverter.ToUInt32(b, pos); pos += 4;
        // At most 128 bytes are kept, but pos advances by the full declared length so the next
        // field stays aligned. For example, dl = 200 keeps 128 bytes and moves pos by 200.
        f.Data = b[pos..(pos + (int)Math.Min(dl, 128u))];
        pos += (int)dl;
    }

    /// <summary>Applies one friends notification and says what changed, one
    /// line for the launcher to apply.</summary>
    public string? ApplyFriendNotification(ushort cmd, byte[] d)
    {
        int p = 0;
        // Locked because notifications arrive on the reader thread while the launcher reads these
        // collections. Login takes the same lock.
        lock (Friends) switch (cmd)
        {
            // A request TO us.
            case NotificationFriendQuery:
            {
                string from = ReadString(d, ref p);
                RequestsReceived.Add(from);
                return "query " + from;
            }
            // A request accepted, wherever it was made.
            case NotificationFriendNew:
            {
                bool on = d[p++] != 0;
                string from = ReadString(d, ref p);
                RequestsReceived.Remove(from);
                RequestsSent.Remove(from);
                // A new friend starts with empty presence until a presence push arrives.
                Friends[from] = new Friend { Online = on };
                return $"new {from} {(on ? 1 : 0)}";
            }
            case NotificationFriendLost:
            {
                string who = ReadString(d, ref p);
                RequestsReceived.Remove(who); RequestsSent.Remove(who);
                Friends.Remove(who);
                return "lost " + who;
            }
            // online:u8, timestamp:u64, then the npid whose status changed.
            case NotificationFriendStatus:
            {
                bool on = d[p++] != 0;
                // Skips the u64 timestamp.
                p += 8;
                string who = ReadString(d, ref p);
                // Status for someone not on the list is ignored. For a known friend, the
                // replacement keeps only Online and clears the presence fields.
                if (!Friends.ContainsKey(who)) return null;
                Friends[who] = new Friend { Online = on };
                return $"status {who} {(on ? 1 : 0)}";
            }
            case NotificationFriendPresenceChanged:
            {
                string who = ReadString(d, ref p);
                if (!Friends.TryGetValue(who, out var f)) return null;
                ReadPresence(d, ref p, f);
                return "presence " + who + " " + PresenceLine(f);
            }
            default:
                return null;
        }
    }

    /// <summary>One friend's presence as a line to the game. Every value is
    /// hex; an empty one says so with a dash.</summary>
    public static string PresenceLine(Friend f) =>
        $"{(f.Online ? 1 : 0)} {(f.ComId.Length > 0 ? f.ComId : "-")} " +
        $"{Hex(f.Title)} {Hex(f.Status)} {Hex(f.Comment)} {Hex(f.Data)}";

    /// <summary>
    /// A dash stands in for an empty value, so every line keeps the same number of space-separated
    /// fields. For example, the title "Hi" becomes 4869.
    /// </summary>
    private static string Hex(byte[] b) => b.Length == 0 ? "-" : Convert.ToHexString(b);

    private static string Hex(string s) => Hex(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// A direct message as one line. The fields are nested, so one level of
    /// protobuf is unpacked here rather than guessing at offsets.
    /// </summary>
    public static string? MessageLine(byte[] d)
    {
        int p = 0;
        string from = ReadString(d, ref p);
        // At least the u32 message length must follow the sender. That length is clamped to the
        // bytes actually present.
        if (p + 4 > d.Length) return null;
        uint len = BitConverter.ToUInt32(d, p); p += 4;
        var outer = Protobuf.Fields(d, p, (int)Math.Min(len, (uint)(d.Length - p)));
        uint Sub(int field)
        {
            if (!outer.TryGetValue(field, out var m)) return 0;
            var inner = Protobuf.Fields(m, 0, m.Length);
            // Fields 3 and 4 are nested messages holding a varint in field 1, the same shape
            // SendMessage writes for main and sub type. A missing field reads as 0.
            return inner.TryGetValue(1, out var v) ? (uint)Protobuf.Varint(v) : 0;
        }
        string subject = outer.TryGetValue(6, out var s) ? Encoding.UTF8.GetString(s) : "";
        uint features = outer.TryGetValue(5, out var ft) ? (uint)Protobuf.Varint(ft) : 0;
        byte[] data = outer.TryGetValue(8, out var dt) ? dt : Array.Empty<byte>();
        // A message without a subject produces no line.
        return subject.Length == 0 ? null : $"msg {from} {subject} {Sub(3)} {Sub(4)} {features} {Hex(data)}";
    }

    /// <summary>0 = the server logged it in; otherwise an RPCN error code
    /// (<see cref="ErrorName"/>). Nothing is thrown for these: adding someone
    /// who isn't registered is an expected answer, not a failure of the
    /// connection.</summary>
    public byte AddFriend(string npid)
    {
        byte[] r = Request(Command.AddFriend, Encoding.UTF8.GetBytes(npid).Append((byte)0).ToArray());
        // An empty reply is reported as code 1, the name the Errors table gives "Malformed".
        return r.Length == 0 ? (byte)1 : r[0];
    }

    public byte RemoveFriend(string npid)
    {
        byte[] r = Request(Command.RemoveFriend, Encoding.UTF8.GetBytes(npid).Append((byte)0).ToArray());
        return r.Length == 0 ? (byte)1 : r[0];
    }

    public void SetPresence(string comId, string title, string status, string comment, byte[] data)
    {
        var payload = new List<byte>();
        Protobuf.Bytes(payload, 1, Encoding.UTF8.GetBytes(title));
        Protobuf.Bytes(payload, 2, Encoding.UTF8.GetBytes(status));
        Protobuf.Bytes(payload, 3, Encoding.UTF8.GetBytes(comment));
        Protobuf.Bytes(payload, 4, data);
        // The com id is NUL-padded and cut to exactly 12 bytes, so longer ids are truncated.
        var body = new List<byte>(Encoding.ASCII.GetBytes(comId.PadRight(12, '\0')[..12]));
        // The protobuf payload is preceded by its u32 byte length.
        body.AddRange(BitConverter.GetBytes((uint)payload.Count));
        body.AddRange(payload);
        Send(Command.SetPresence, body.ToArray());
    }

    public void SendMessage(string comId, uint mainType, uint subType, uint features, string subject, string bodyText, byte[] data, IEnumerable<string> npids)
    {
        var msg = new List<byte>();
        Protobuf.Bytes(msg, 1, Encoding.UTF8.GetBytes(comId));
        var menu = new List<byte>(); Protobuf.Varint(menu, 1, mainType); Protobuf.Message(msg, 3, menu.ToArray());
        var sub = new List<byte>(); Protobuf.Varint(sub, 1, subType); Protobuf.Message(msg, 4, sub.ToArray());
        Protobuf.Varint(msg, 5, features);
        Protobuf.Bytes(msg, 6, Encoding.UTF8.GetBytes(subject));
        Protobuf.Bytes(msg, 7, Encoding.UTF8.GetBytes(bodyText));
        Protobuf.Bytes(msg, 8, data);
        var payload = new List<byte>();
        Protobuf.Bytes(payload, 1, msg.ToArray());
        foreach (var n in npids) Protobuf.Bytes(payload, 2, Encoding.UTF8.GetBytes(n));
        // Same framing: a u32 length, then the protobuf.
        var body = new List<byte>(BitConverter.GetBytes((uint)payload.Count));
        body.AddRange(payload);
        Send(Command.SendMessage, body.ToArray());
    }

    /// <summary>
    /// Signs the account up. The account name is sent as both the account
    /// name and the online name, the stock avatar as the avatar, and the
    /// email the confirmation token goes to (<see cref="ResendToken"/>).
    /// </summary>
    public void CreateAccount(string npid, string derivedPassword, string email)
    {
        var payload = new List<byte>();
        // Order matters: npid, password, online name, avatar, email, each NUL-terminated.
        foreach (string s in new[] { npid, derivedPassword, npid, "https://rpcs3.net/cdn/netplay/DefaultAvatar.png", email })
        {
            payload.AddRange(Encoding.UTF8.GetBytes(s));
            payload.Add(0);
        }
        byte[] reply = Request(Command.Create, payload.ToArray());
        if (reply.Length == 0) throw new IOException("RPCN sent an empty answer to the account creation.");
        if (reply[0] != 0)
        {
            // The ones a user is likely to meet get their own words; the rest
            // repeat the error's own name.
            byte e = reply[0];
            // 11, 12 and 13 are the creation codes at those positions in Errors.
            string why = e switch
            {
                11 => "An RPCN account with that user name already exists.",
                12 => "RPCN doesn't accept that e-mail provider; use another address.",
                13 => "An RPCN account with that e-mail address already exists.",
                _ => "RPCN couldn't create the account: " + ErrorName(reply[0]) + ".",
            };
            throw new RpcnException(e, why);
        }
    }

    /// <summary>Asks for the confirmation token to be sent again, to the
    /// email the account was created with.</summary>
    public void ResendToken(string npid, string derivedPassword)
    {
        var payload = new List<byte>();
        foreach (string s in new[] { npid, derivedPassword })
        {
            payload.AddRange(Encoding.UTF8.GetBytes(s));
            payload.Add(0);
        }
        byte[] reply = Request(Command.SendToken, payload.ToArray());
        if (reply.Length == 0) throw new IOException("RPCN sent an empty answer.");
        if (reply[0] != 0) throw new RpcnException(reply[0], "RPCN didn't resend the token: " + ErrorName(reply[0]) + ".");
    }

    /// <summary>3–16 characters, letters/digits/<c>-</c>/<c>_</c>.</summary>
    public static bool ValidUserName(string n) =>
        n.Length is >= 3 and <= 16 && n.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch is '-' or '_'));

    public static bool ValidEmail(string e) =>
        System.Text.RegularExpressions.Regex.IsMatch(e,
            @"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*$");

    /// <summary>
    /// After sign-in the connection reads permanently, so notifications are
    /// seen as they come. Replies are then routed back to their requests by id.
    /// </summary>
    public void StartReader()
    {
        // Without this, the Connect timeout would end the reader after a quiet spell and mark the
        // client dead.
        tcp!.ReceiveTimeout = 0; // the reader waits indefinitely
        reader = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var (type, id, replyId, payload) = ReadPacket();
                    if (type == PacketType.Reply)
                    {
                        TaskCompletionSource<byte[]>? t;
                        lock (pending) pending.Remove(replyId, out t);
                        t?.TrySetResult(payload);
                    }
                    else if (type == PacketType.Notification)
                    {
                        // A throwing subscriber is ignored so it cannot stop the reader.
                        try { Notification?.Invoke(id, payload); } catch { }
                    }
                }
            }
            catch (Exception) { Alive = false; lock (pending) { foreach (var t in pending.Values) t.TrySetException(new IOException("RPCN closed the connection.")); pending.Clear(); } }
        })
        { IsBackground = true, Name = "RPCN reader" };
        reader.Start();
    }

    /// <summary>
    /// Asks the server for the signaling address of <paramref name="npid"/>.
    /// </summary>
    public (IPAddress Addr, int Port)? RequestSignalingInfos(string npid)
    {
        var p = Encoding.UTF8.GetBytes(npid).Append((byte)0).ToList();
        byte[] r = Request(Command.RequestSignalingInfos, p.ToArray());
        if (r.Length < 5 || r[0] != 0) return null;
        // Reply layout: a status byte, a u32 size at offset 1, then the protobuf from offset 5.
        return ParseSignalingAddr(Protobuf.Fields(r, 5, (int)BitConverter.ToUInt32(r, 1)));
    }

    /// <summary>Parses a signaling helper payload into the helper's id and
    /// its address.</summary>
    public static (string HelperId, IPAddress Addr, int Port)? ParseSignalingHelper(byte[] data)
    {
        if (data.Length < 4) return null;
        // The declared size is clamped to the bytes after the 4-byte prefix.
        var f = Protobuf.Fields(data, 4, (int)Math.Min(BitConverter.ToUInt32(data, 0), (uint)(data.Length - 4)));
        if (!f.TryGetValue(1, out var idb) || !f.TryGetValue(2, out var addrb)) return null;
        var addr = ParseSignalingAddr(Protobuf.Fields(addrb, 0, addrb.Length));
        return addr is null ? null : (Encoding.UTF8.GetString(idb), addr.Value.Addr, addr.Value.Port);
    }

    private static (IPAddress Addr, int Port)? ParseSignalingAddr(Dictionary<int, byte[]> f)
    {
        // The address must be 4 bytes (IPv4) or 16 (IPv6). A missing port, nested in field 2,
        // reads as 0.
        if (!f.TryGetValue(1, out var ab) || ab.Length is not (4 or 16)) return null;
        int port = 0;
        if (f.TryGetValue(2, out var pb) && Protobuf.Fields(pb, 0, pb.Length).TryGetValue(1, out var pv))
            port = (int)Protobuf.Varint(pv);
        return (new IPAddress(ab), port);
    }

    /// <summary>
    /// Asks RPCN for a user ticket to <paramref name="serviceId"/>, presenting
    /// the given cookie.
    /// </summary>
    public byte[] RequestTicket(string serviceId, byte[] cookie)
    {
        var p = new List<byte>();
        p.AddRange(Encoding.UTF8.GetBytes(serviceId));
        p.Add(0);
        p.AddRange(BitConverter.GetBytes((uint)cookie.Length));
        p.AddRange(cookie);
        byte[] r = Request(Command.RequestTicket, p.ToArray());
        if (r.Length == 0) throw new IOException("RPCN sent an empty ticket.");
        if (r[0] != 0) throw new RpcnException(r[0], "RPCN refused the ticket: " + ErrorName(r[0]) + ".");

        // "Answer(Success) :: response_size:u32 || response". A declared size
        // that matches what followed means the prefix is there; otherwise the
        // token follows the status byte directly.
        if (r.Length >= 5 && BitConverter.ToUInt32(r, 1) == (uint)(r.Length - 5)) return r[5..];
        return r[1..];
    }

    private void Send(Command cmd, byte[] payload)
    {
        ulong id;
        // The id is taken under writeLock, so concurrent senders never share one. Send and Request
        // draw from the same counter, so their ids never collide.
        lock (writeLock) { id = nextId++; }
        // Header, 15 bytes: type u8 at 0, command u16 at 1, total length u32 at 3, id u64 at 7.
        // The length includes the header, so a 10-byte payload gives 25.
        var pkt = new byte[15 + payload.Length];
        pkt[0] = (byte)PacketType.Request;
        BitConverter.GetBytes((ushort)cmd).CopyTo(pkt, 1);
        BitConverter.GetBytes((uint)pkt.Length).CopyTo(pkt, 3);
        BitConverter.GetBytes(id).CopyTo(pkt, 7);
        payload.CopyTo(pkt, 15);
        lock (writeLock) { ssl!.Write(pkt); ssl.Flush(); }
    }

    private byte[] Request(Command cmd, byte[] payload)
    {
        ulong id;
        lock (writeLock) { id = nextId++; }

        // Same header layout as Send. The two must stay identical.
        var pkt = new byte[15 + payload.Length];
        pkt[0] = (byte)PacketType.Request;
        BitConverter.GetBytes((ushort)cmd).CopyTo(pkt, 1);
        BitConverter.GetBytes((uint)pkt.Length).CopyTo(pkt, 3);
        BitConverter.GetBytes(id).CopyTo(pkt, 7);
        payload.CopyTo(pkt, 15);

        // Once the reader runs, replies are delivered to the request by id
        // (notifications and replies may interleave).
        if (reader is not null)
        {
            var t = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The request is registered before it is written, so a reply that comes back at once
            // still finds its entry.
            lock (pending) pending[id] = t;
            lock (writeLock) { ssl!.Write(pkt); ssl.Flush(); }
            // On timeout the entry is removed, and a late reply then finds nothing to complete. If
            // the reader failed first, Result rethrows its IOException wrapped in an
            // AggregateException.
            if (!t.Task.Wait(20000)) { lock (pending) pending.Remove(id); throw new IOException("RPCN didn't answer."); }
            return t.Task.Result;
        }

        lock (writeLock) { ssl!.Write(pkt); ssl.Flush(); }

        // Before the reader exists, everything except the matching reply is dropped, including
        // replies carrying other ids.
        while (true)
        {
            var (type, _, reply, data) = ReadPacket();
            if (type == PacketType.Reply && reply == id) return data;
            if (type == PacketType.Notification) continue; // unsolicited; nothing subscribed
        }
    }

    private (PacketType Type, ushort SubId, ulong ReplyId, byte[] Data) ReadPacket()
    {
        byte[] header = ReadExact(15);
        uint len = BitConverter.ToUInt32(header, 3);
        // A length below 15 cannot even cover the header. The 16 MiB cap (16 << 20 = 16,777,216)
        // bounds the buffer allocated next.
        if (len < 15 || len > 16 << 20) throw new IOException("RPCN sent a malformed packet.");
        byte[] data = ReadExact((int)len - 15);
        return ((PacketType)header[0], BitConverter.ToUInt16(header, 1), BitConverter.ToUInt64(header, 7), data);
    }

    private byte[] ReadExact(int n)
    {
        byte[] b = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = ssl!.Read(b, got, n - got);
            // Read returns 0 once the stream has ended.
            if (r <= 0) throw new IOException("RPCN closed the connection.");
            got += r;
        }
        return b;
    }

    /// <summary>RPCN's names for its error codes.</summary>
    private static readonly string[] Errors =
    [
        "NoError", "Malformed", "Invalid", "InvalidInput", "TooSoon", "LoginError", "LoginAlreadyLoggedIn",
        "LoginInvalidUsername", "LoginInvalidPassword", "LoginInvalidToken", "CreationError",
        "CreationExistingUsername", "CreationBannedEmailProvider", "CreationExistingEmail", "RoomMissing",
        "RoomAlreadyJoined", "RoomFull", "RoomPasswordMismatch", "RoomPasswordMissing",
        "RoomGroupNoJoinLabel", "RoomGroupFull", "RoomGroupJoinLabelNotFound", "RoomGroupMaxSlotMismatch",
        "Unauthorized", "DbFail", "EmailFail", "NotFound", "Blocked", "AlreadyFriend", "ScoreNotBest",
        "ScoreInvalid", "ScoreHasData", "CondFail", "Unsupported",
    ];

    /// <summary>
    /// Codes past the table are shown by number.
    /// </summary>
    public static string ErrorName(byte e) => e < Errors.Length ? Errors[e] : $"error {e}";

    private static string ReadString(byte[] b, ref int pos)
    {
        // A missing terminator reads to the end. pos is clamped to the length, so later reads
        // yield "".
        int z = Array.IndexOf(b, (byte)0, pos);
        if (z < 0) z = b.Length;
        string s = Encoding.UTF8.GetString(b, pos, z - pos);
        pos = Math.Min(b.Length, z + 1);
        return s;
    }

    public void Dispose()
    {
        try { ssl?.Dispose(); } catch { }
        try { tcp?.Dispose(); } catch { }
    }

    /// <summary>The password derivation the server expects: PBKDF2 over
    /// SHA-3-256 with the fixed salt and 200,000 rounds, keyed by the UTF-8
    /// bytes of <paramref name="password"/>. Returned in upper-case hex.</summary>
    public static string DerivePassword(string password)
    {
        byte[] key = Encoding.UTF8.GetBytes(password);
        byte[] salt = Encoding.UTF8.GetBytes("No matter where you go, everybody's connected.");
        // The 32 derived bytes become 64 upper-case hex characters.
        return Convert.ToHexString(Pbkdf2Sha3(key, salt, 200000));
    }

    private static byte[] Pbkdf2Sha3(byte[] password, byte[] salt, int rounds)
    {
        // 136 bytes is the SHA3-256 block (rate) size HMAC works in. A longer key is hashed to 32
        // bytes first, and a shorter one is zero-padded up to 136.
        if (password.Length > 136) password = Sha3.Hash256(password);
        var ipad = new byte[136];
        var opad = new byte[136];
        for (int i = 0; i < 136; i++)
        {
            byte k = i < password.Length ? password[i] : (byte)0;
            ipad[i] = (byte)(k ^ 0x36);
            opad[i] = (byte)(k ^ 0x5C);
        }
        var inner = new Sha3();
        inner.Absorb(ipad);
        var outer = new Sha3();
        byte[] Hmac(byte[] msg)
        {
            var i = inner.Clone();
            i.Absorb(msg);
            byte[] inner256 = i.Final();
            var o = outer.Clone();
            o.Absorb(inner256);
            return o.Final();
        }
        // The outer state must absorb the opad before the first Hmac call below, because every
        // call clones it. Both pads are absorbed once, and each of the 200,000 rounds clones the
        // two states so the pads are never rehashed.
        outer.Absorb(opad);

        // One 256-bit block of the derived key (SHA-3-256 output is exactly one).
        byte[] u = Hmac(salt.Concat(new byte[] { 0, 0, 0, 1 }).ToArray());
        byte[] result = (byte[])u.Clone();
        for (int r = 1; r < rounds; r++)
        {
            u = Hmac(u);
            // Each round's HMAC output is XORed into the running result, so the result is U1 ^ U2
            // ^ … ^ U200000.
            for (int i = 0; i < result.Length; i++) result[i] ^= u[i];
        }
        return result;
    }

    private enum Command : ushort
    {
        Login = 0,
        Terminate = 1,
        Create = 2,
        SendToken = 4,
        AddFriend = 8,
        RemoveFriend = 9,
        RequestSignalingInfos = 27,
        RequestTicket = 28,
        SendMessage = 29,
        SetPresence = 51,
    }

    private enum PacketType : byte
    {
        Request = 0,
        Reply = 1,
        Notification = 2,
        ServerInfo = 3,
    }
}
