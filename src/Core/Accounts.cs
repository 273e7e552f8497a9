using System.Text.Json;

namespace MNRLauncher.Core;

/// <summary>
/// RPCN accounts this launcher can sign the game in with. The game and every other client on the
/// Internet see one account at a time. Everything that identifies a player locally (save file,
/// friend list, trophies) follows the account's save profile, so switching accounts does not mix
/// their progress.
/// </summary>
public static class Accounts
{
    // The account the launcher was used with before there were several accounts becomes the
    // first of them, so updating the launcher logs nobody out and loses nothing.
    public static void Migrate(Settings s)
    {
        // Migration runs only once: only while the list is still empty and a single-account login
        // exists.
        if (s.Accounts.Count > 0 || string.IsNullOrWhiteSpace(s.RpcnUser)) return;
        var account = FromSettings(s, new Account());
        s.Accounts.Add(account);
        s.ActiveAccount = account.Id;
    }

    public static List<Account> List(Settings s)
    {
        Migrate(s);
        // Active is not stored, so it is rebuilt from ActiveAccount on every listing.
        foreach (var a in s.Accounts) a.Active = a.Id == s.ActiveAccount;
        return s.Accounts.OrderBy(a => a.RpcnUser, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static Account? Active(Settings s) => List(s).FirstOrDefault(a => a.Active);

    // Make an account the one in use: its login and save profile become the current ones.
    public static void Use(Account a, Settings s)
    {
        // The first account a player puts in keeps whatever save they already had (so updating
        // the launcher loses nothing); every account after that gets a save of its own instead of
        // walking into the first one's.
        if (a.SaveProfile == null)
        {
            // The first account in the list keeps the existing saves, and so does a list that is
            // still empty.
            if (s.Accounts.Count == 0 || s.Accounts[0].Id == a.Id)
            {
                a.SaveProfile = "";
            }
            else
            {
                var wanted = ModManager.SafeName(a.RpcnUser.Length > 0 ? a.RpcnUser : "Account");
                try
                {
                    // An existing profile with the same name is reused rather than created again.
                    if (!Directory.Exists(Path.Combine(Profiles.Dir, wanted))) Profiles.Create(wanted);
                    a.SaveProfile = wanted;
                }
                catch (Exception) { } // no name free yet: the player used the current saves until now
            }
        }

        s.ActiveAccount = a.Id;
        s.RpcnUser = a.RpcnUser;
        s.RpcnPasswordProtected = a.RpcnPasswordProtected;
        s.RpcnToken = a.RpcnToken;
        s.RpcnHost = string.IsNullOrWhiteSpace(a.RpcnHost) ? RpcnClient.DefaultHost : a.RpcnHost;
        s.PlayerName = a.PlayerName.Length > 0 ? a.PlayerName : a.RpcnUser;
        // A profile whose folder is gone does not replace the active profile.
        if (a.SaveProfile != null && (a.SaveProfile.Length == 0 || Directory.Exists(Path.Combine(Profiles.Dir, a.SaveProfile))))
            s.ActiveProfile = a.SaveProfile;
    }

    // The login fields are edited on the login page; copy them back onto the active account.
    public static void SyncActive(Settings s)
    {
        Migrate(s);
        var a = s.Accounts.FirstOrDefault(x => x.Id == s.ActiveAccount);
        // No account matches ActiveAccount, so one is found by user name or created, and then
        // marked active.
        if (a == null)
        {
            // Without a user name there is nothing to copy back, so no empty account is created.
            if (string.IsNullOrWhiteSpace(s.RpcnUser)) return;
            a = s.Accounts.FirstOrDefault(x => string.Equals(x.RpcnUser, s.RpcnUser.Trim(), StringComparison.OrdinalIgnoreCase));
            if (a == null) { a = new Account(); s.Accounts.Add(a); }
            s.ActiveAccount = a.Id;
        }
        FromSettings(s, a);
    }

    private static Account FromSettings(Settings s, Account a)
    {
        a.RpcnUser = s.RpcnUser.Trim();
        a.RpcnPasswordProtected = s.RpcnPasswordProtected;
        a.RpcnToken = s.RpcnToken.Trim();
        a.RpcnHost = string.IsNullOrWhiteSpace(s.RpcnHost) ? RpcnClient.DefaultHost : s.RpcnHost.Trim();
        // A player name equal to the user name is stored as empty, so it keeps following the user
        // name.
        a.PlayerName = s.PlayerName.Trim() == a.RpcnUser ? "" : s.PlayerName.Trim();
        return a;
    }

    // Add or update the account for that user and host (same user on two servers is two accounts).
    public static Account AddOrUpdate(Settings s, string user, string derivedPassword, string token, string host)
    {
        Migrate(s);
        host = string.IsNullOrWhiteSpace(host) ? RpcnClient.DefaultHost : host.Trim();
        var a = s.Accounts.FirstOrDefault(x => string.Equals(x.RpcnUser, user.Trim(), StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(x.RpcnHost, host, StringComparison.OrdinalIgnoreCase));
        if (a == null) { a = new Account { RpcnUser = user.Trim(), RpcnHost = host }; s.Accounts.Add(a); }
        // An empty password keeps the one already saved.
        if (derivedPassword.Length > 0) a.RpcnPasswordProtected = Settings.Protect(derivedPassword);
        a.RpcnToken = token.Trim();
        if (a.Id == s.ActiveAccount) Use(a, s); // a change to the account in use applies now
        return a;
    }

    // Forget an account (its save profile keeps the save files).
    public static void Remove(Account a, Settings s)
    {
        s.Accounts.RemoveAll(x => x.Id == a.Id);
        // Removing an account that is not in use leaves the current login as it is.
        if (s.ActiveAccount != a.Id) return;
        s.ActiveAccount = "";
        var next = s.Accounts.FirstOrDefault();
        // The next account in stored order takes over; with none left, the login fields are
        // cleared.
        if (next != null) Use(next, s);
        else { s.RpcnUser = ""; s.RpcnPasswordProtected = ""; s.RpcnToken = ""; }
    }

    public static string Password(Account a) => Settings.Unprotect(a.RpcnPasswordProtected);

    // A channel-testing bundle carries no in-game name, so it wears the account that built it.
    public static string ExportName(Settings s)
    {
        var a = s.Accounts.FirstOrDefault(x => x.Id == s.ActiveAccount);
        return a != null ? (a.PlayerName.Length > 0 ? a.PlayerName : a.RpcnUser)
             : s.PlayerName.Trim().Length > 0 ? s.PlayerName.Trim() : Environment.UserName;
    }

    // Fill what can be filled from the game's own RPCN config: after a build it already holds
    // the account that was used on it. Returns (user, password, token, host).
    public static (string User, string Password, string Token, string Host) ReadRpcs3Config(string file)
    {
        string Field(string name)
        {
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (!line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) continue;
                // Quotes of either kind are stripped, so Host: "a.b:1" gives a.b:1.
                return line[(name.Length + 1)..].Trim().Trim('"', '\'');
            }
            return "";
        }

        var host = Field("Host");
        // A host that is empty, starts with "Official", or has no dot falls back to the default
        // server.
        if (host.Length == 0 || host.StartsWith("Official", StringComparison.OrdinalIgnoreCase) || !host.Contains('.'))
            host = RpcnClient.DefaultHost;
        return (Field("NPID"), Field("Password"), Field("Token"), host);
    }

    // RPCS3's own copy, in either of the two places it can live.
    public static string? FindRpcs3Config() =>
        new[] { Path.Combine(Paths.Root, "tools", "rpcs3", "config", "rpcn.yml"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rpcs3", "config", "rpcn.yml") }
            .FirstOrDefault(File.Exists);
}
