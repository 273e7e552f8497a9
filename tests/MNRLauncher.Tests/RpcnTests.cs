using System.Text;
using MNRLauncher.Core;
using Rpcn;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>RPCN accounts and the game's ticket helper, against the RPCN stand-in.</summary>
public class RpcnTests : RootTest, IDisposable
{
    // 200,000 rounds of a managed SHA-3: derived once for every account here.
    private static readonly Lazy<string> Pw = new(() => RpcnClient.DerivePassword("hunter22"));
    private readonly RpcnServer server = new RpcnServer().Start();
    private string Host => $"127.0.0.1:{server.Port}";

    public void Dispose() => server.Dispose();

    /// <summary>Creates the account as the Accounts page does; returns the token RPCN e-mailed.</summary>
    private string Create(string npid)
    {
        using var c = RpcnClient.Connect(Host);
        c.CreateAccount(npid, Pw.Value, npid + "@mail.example");
        return server.Mail[^1].Token;
    }

    private static (int, string) Get(TicketService t, string path)
    {
        using var http = new HttpClient();
        var r = http.GetAsync($"http://127.0.0.1:{t.Port}{path}").Result;
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void TestSignInGetsATicketNamingTheAccount()
    {
        var token = Create("kartfan");
        using var c = RpcnClient.Connect(Host);
        c.Login("kartfan", Pw.Value, token);
        Assert.Equal("kartfan", c.OnlineName);
        Assert.StartsWith("ticket service=UP9000-BCUS98167_00 npid=kartfan ",
            Encoding.UTF8.GetString(c.RequestTicket("UP9000-BCUS98167_00", [])));

        using var wrong = RpcnClient.Connect(Host);
        Assert.Equal(8, Assert.Throws<RpcnException>(() => wrong.Login("kartfan", new string('0', 64), token)).Code);
    }

    [Fact]
    public void ATakenUserNameIsRefusedAndTheTokenCanBeResent()
    {
        Create("newkart");
        using var c = RpcnClient.Connect(Host);
        Assert.Equal("An RPCN account with that user name already exists.",
            Assert.Throws<RpcnException>(() => c.CreateAccount("NewKart", Pw.Value, "other@mail.example")).Message);
        c.ResendToken("newkart", Pw.Value);
        Assert.Equal(2, server.Mail.Count);
    }

    [Fact]
    public void AnAccountImportedFromRpcs3SignsIn()
    {
        var token = Create("importer");
        // RPCS3 keeps the derived password; its list of hosts comes before the host in use.
        var file = Put("tools/rpcs3/config/rpcn.yml",
            $"Version: 2\nHosts: \"Official RPCN Server|np.rpcs3.net\"\nHost: \"{Host}\"\nNPID: importer\nPassword: '{Pw.Value}'\nToken: {token}\n");
        Assert.Equal(file, Accounts.FindRpcs3Config());
        var (user, password, tok, host) = Accounts.ReadRpcs3Config(file);
        using (var c = RpcnClient.Connect(host)) c.Login(user, password, tok);

        File.WriteAllText(file, "Host: Official RPCN Server\nNPID: importer\n");
        Assert.Equal("np.rpcs3.net:31313", Accounts.ReadRpcs3Config(file).Host);
    }

    [Fact]
    public void TheHelperGetsTicketsAndPassesFriendRequests()
    {
        var token = Create("kartfan");
        var palToken = Create("pal");
        using var helper = new TicketService(() => (Host, "kartfan", Pw.Value, token));
        var (status, ticket) = Get(helper, "/ticket?service=UP9000-BCUS98167_00&cookie=0A0B");
        Assert.Equal(200, status);
        Assert.StartsWith("ticket service=UP9000-BCUS98167_00 npid=kartfan user=1 cookie=0A0B ", ticket);
        Assert.Contains(" cookie= ", Get(helper, "/ticket?service=s&cookie=ABC").Item2);   // odd hex: no cookie
        Assert.Equal((200, "1 127.0.0.1"), Get(helper, "/rpcn/info"));

        Assert.Equal((200, "ok"), Get(helper, "/rpcn/friendadd?npid=pal"));
        Assert.Equal((200, "NotFound"), Get(helper, "/rpcn/friendadd?npid=nobody"));
        Assert.Equal((200, "reqout pal\n"), Get(helper, "/rpcn/friends"));

        // Asked back, the two are friends from the next sign-in on.
        using var pal = RpcnClient.Connect(Host);
        pal.Login("pal", Pw.Value, palToken);
        Assert.Equal(["kartfan"], pal.RequestsReceived);
        Assert.Equal(0, pal.AddFriend("kartfan"));
        helper.EndSession();
        Assert.Equal((200, "friend pal 1 - - - - -\n"), Get(helper, "/rpcn/friends"));

        // A message received, its fields as SendMessage writes them, reaches the game with its subject.
        static byte[] F(int n, string v) => [(byte)(n << 3 | 2), (byte)v.Length, .. Encoding.UTF8.GetBytes(v)];
        byte[] m = [.. F(1, "NPWR00001_00"), 0x1A, 2, 8, 1, 0x22, 2, 8, 2, 0x28, 3, .. F(6, "race?"), .. F(7, "now"), .. F(8, "\x01")];
        Assert.Equal("msg pal race? 1 2 3 01", RpcnClient.MessageLine([.. "pal\0"u8, .. BitConverter.GetBytes(m.Length), .. m]));

        // A sign-in RPCN refuses reaches the game as the reason, and its connection is closed; for
        // five seconds none is dialled again.
        int Open() => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Count(t => t.RemoteEndPoint.Port == server.Port && t.State == System.Net.NetworkInformation.TcpState.Established);
        int before = Open();
        using var refused = new TicketService(() => (Host, "pal", Pw.Value, "stale"));
        Assert.Equal((503, "RPCN refused the sign-in: LoginInvalidToken."), Get(refused, "/ticket?service=x&cookie="));
        Assert.Equal(before, Open());
        Assert.Equal((503, "RPCN sign-in failed a moment ago."), Get(refused, "/rpcn/friends"));
    }
}
