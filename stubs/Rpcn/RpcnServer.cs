// Stand-in for RPCN, the RPCS3 Network Control server (np.rpcs3.net:31313): the TLS packet
// protocol of the launcher's RpcnClient, for the commands it sends — account creation, token
// resend, sign-in with the friend lists, user tickets, friend requests and removals. Accounts live in memory;
// the e-mail carrying an account's token is printed and kept in Mail instead of sent.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Rpcn;

/// <summary>An RPCN server on 127.0.0.1.</summary>
public sealed class RpcnServer : IDisposable
{
    // RPCN's error codes, as RpcnClient.ErrorName names them.
    private const byte Malformed = 1, LoginInvalidUsername = 7, LoginInvalidPassword = 8, LoginInvalidToken = 9,
        CreationExistingUsername = 11, CreationExistingEmail = 13, Unauthorized = 23, NotFound = 26, Unsupported = 33;

    private sealed class Account
    {
        public string Npid = "", Password = "", OnlineName = "", Avatar = "", Email = "", Token = "";
        public long Id;
        public int SignedIn;                                                 // connections signed in with it now
        public HashSet<string> Asked = new(StringComparer.OrdinalIgnoreCase); // whom it sent friend requests
    }

    private readonly TcpListener listener;
    private readonly X509Certificate2 cert;
    private readonly List<Account> accounts = [];   // every command runs under its lock

    /// <summary>The e-mails sent: the address and the token it carries.</summary>
    public List<(string Email, string Token)> Mail { get; } = [];

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Port 0 lets the system pick a free one.</summary>
    public RpcnServer(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var self = new CertificateRequest("CN=rpcn.localhost", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Windows' TLS refuses a key that lives only in memory; a PKCS#12 round trip stores it.
        cert = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
    }

    public RpcnServer Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // stopped
                // A thread of its own: a connection blocks on reads for as long as it is open.
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        });
        return this;
    }

    private void Serve(TcpClient c)
    {
        Account? me = null;
        try
        {
            using var _ = c;
            using var ssl = new SslStream(c.GetStream());
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = cert,
                EnabledSslProtocols = SslProtocols.Tls12,
            });
            Write(ssl, 3, 0, 0, BitConverter.GetBytes(34));   // ServerInfo: the protocol version
            while (true)
            {
                byte[] head = ReadExact(ssl, 15);
                uint len = BitConverter.ToUInt32(head, 3);
                if (head[0] != 0 || len < 15 || len > 1 << 20) return;   // not a request: hang up
                ushort cmd = BitConverter.ToUInt16(head, 1);
                byte[] body = ReadExact(ssl, (int)len - 15);
                byte[]? reply;
                lock (accounts)
                {
                    try { reply = Handle(cmd, body, ref me); }
                    catch (ArgumentException) { reply = [Malformed]; } // a field runs past the end
                }
                if (reply != null) Write(ssl, 1, cmd, BitConverter.ToUInt64(head, 7), reply);
            }
        }
        catch (Exception) { /* the client went away */ }
        finally { if (me != null) lock (accounts) me.SignedIn--; }
    }

    /// <summary>One command's answer: its status byte, then its data; null for none.</summary>
    private byte[]? Handle(ushort cmd, byte[] b, ref Account? me)
    {
        int p = 0;
        switch (cmd)
        {
            case 0: // Login: npid, password, token
            {
                string npid = Str(b, ref p), password = Str(b, ref p), token = Str(b, ref p);
                var a = Find(npid);
                if (a == null) return [LoginInvalidUsername];
                if (a.Password != password) return [LoginInvalidPassword];
                if (a.Token != token) return [LoginInvalidToken];
                if (me == null) { me = a; a.SignedIn++; }
                return LoginReply(a);
            }
            case 2: // Create: npid, password, online name, avatar, e-mail
            {
                var a = new Account { Npid = Str(b, ref p), Password = Str(b, ref p), OnlineName = Str(b, ref p),
                    Avatar = Str(b, ref p), Email = Str(b, ref p), Token = RandomNumberGenerator.GetHexString(16), Id = accounts.Count + 1 };
                if (Find(a.Npid) != null) return [CreationExistingUsername];
                if (accounts.Any(x => x.Email.Equals(a.Email, StringComparison.OrdinalIgnoreCase))) return [CreationExistingEmail];
                accounts.Add(a);
                SendMail(a);
                return [0];
            }
            case 4: // SendToken: npid, password
            {
                var a = Find(Str(b, ref p));
                if (a == null) return [LoginInvalidUsername];
                if (a.Password != Str(b, ref p)) return [LoginInvalidPassword];
                SendMail(a);
                return [0];
            }
            case 8: // AddFriend: npid. Requests both ways make friends.
            {
                if (me == null) return [Unauthorized];
                var to = Find(Str(b, ref p));
                if (to == null) return [NotFound];
                me.Asked.Add(to.Npid);
                return [0];
            }
            case 9: // RemoveFriend: npid. Undoes a request or a friendship, both ways.
            {
                if (me == null) return [Unauthorized];
                var who = Find(Str(b, ref p));
                if (who == null) return [NotFound];
                me.Asked.Remove(who.Npid);
                who.Asked.Remove(me.Npid);
                return [0];
            }
            case 28: // RequestTicket: service id, cookie size, cookie
            {
                if (me == null) return [Unauthorized];
                string service = Str(b, ref p);
                int n = (int)BitConverter.ToUInt32(b, p);
                byte[] cookie = b.AsSpan(p + 4, n).ToArray();
                byte[] t = Encoding.UTF8.GetBytes($"ticket service={service} npid={me.Npid} user={me.Id} " +
                    $"cookie={Convert.ToHexString(cookie)} issued={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                return [0, .. BitConverter.GetBytes((uint)t.Length), .. t];
            }
            case 29 or 51: // SendMessage, SetPresence: the client waits for no answer
                return null;
            default:
                return [Unsupported];
        }
    }

    /// <summary>The sign-in answer: online name, avatar, user id, then the friends (each with an
    /// empty presence), the requests sent, those received and the blocked (none here).</summary>
    private byte[] LoginReply(Account a)
    {
        var o = new List<byte> { 0 };
        void S(string s) { o.AddRange(Encoding.UTF8.GetBytes(s)); o.Add(0); }
        void N(int n) => o.AddRange(BitConverter.GetBytes((uint)n));
        S(a.OnlineName); S(a.Avatar); o.AddRange(BitConverter.GetBytes(a.Id));

        var friends = accounts.Where(x => a.Asked.Contains(x.Npid) && x.Asked.Contains(a.Npid)).ToList();
        N(friends.Count);
        foreach (var f in friends)
        {
            S(f.Npid);
            o.Add((byte)(f.SignedIn > 0 ? 1 : 0));
            o.AddRange(new byte[12]); S(""); S(""); S(""); N(0);   // com id, title, status, comment, data
        }
        foreach (var list in new[] { accounts.Where(x => a.Asked.Contains(x.Npid)), accounts.Where(x => x.Asked.Contains(a.Npid)), [] })
        {
            var names = list.Except(friends).ToList();
            N(names.Count);
            names.ForEach(x => S(x.Npid));
        }
        return o.ToArray();
    }

    private void SendMail(Account a)
    {
        Mail.Add((a.Email, a.Token));
        Console.WriteLine($"mail to {a.Email}: the RPCN token of {a.Npid} is {a.Token}");
    }

    private Account? Find(string npid) => accounts.FirstOrDefault(a => a.Npid.Equals(npid, StringComparison.OrdinalIgnoreCase));

    /// <summary>A zero-ended UTF-8 string; one without its zero is malformed.</summary>
    private static string Str(byte[] b, ref int p)
    {
        int z = Array.IndexOf(b, (byte)0, p);
        if (z < 0) throw new ArgumentException("unterminated string");
        string s = Encoding.UTF8.GetString(b, p, z - p);
        p = z + 1;
        return s;
    }

    /// <summary>One packet: type, command, total length, packet id (little-endian), then the data.</summary>
    private static void Write(Stream s, byte type, ushort cmd, ulong id, byte[] data)
    {
        var pkt = new byte[15 + data.Length];
        pkt[0] = type;
        BitConverter.TryWriteBytes(pkt.AsSpan(1), cmd);
        BitConverter.TryWriteBytes(pkt.AsSpan(3), (uint)pkt.Length);
        BitConverter.TryWriteBytes(pkt.AsSpan(7), id);
        data.CopyTo(pkt, 15);
        s.Write(pkt);
        s.Flush();
    }

    private static byte[] ReadExact(Stream s, int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    public void Dispose()
    {
        listener.Stop();
        cert.Dispose();
    }
}
