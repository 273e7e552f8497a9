/*
 * Checks that Accounts.Migrate turns a settings file holding one RPCN login as top-level fields
 * into a single account. That account is also the active one, and FpsCap survives.
 */
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

public class StartTests : RootTest
{
    [Fact]
    public void AnOlderLaunchersSingleLoginBecomesTheActiveAccount()
    {
        Put("launcher/data/settings.json",
            """{ "RpcnUser": "kartfan", "RpcnHost": "rpcn.example:31313", "RpcnToken": "TOKEN1", "FpsCap": 60 }""");

        var s = Settings.Load();
        Accounts.Migrate(s);

        var a = Assert.Single(s.Accounts);
        Assert.Equal(a.Id, s.ActiveAccount);
        Assert.Equal(("kartfan", "rpcn.example:31313", "TOKEN1"), (a.RpcnUser, a.RpcnHost, a.RpcnToken));
        Assert.Equal(60, s.FpsCap);
        Assert.True(Assert.Single(Accounts.List(s)).Active);
    }
}
