using System.Text.Json.Serialization;

namespace MNRLauncher.Core;

/// <summary>
/// An RPCN login with its own save profile. Only Id stays fixed for the life of the account.
/// </summary>
public class Account
{
    /// <summary>Stable id; RPCN accounts may not change a name, friends list, trophies with it.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string RpcnUser { get; set; } = "";
    public string RpcnPasswordProtected { get; set; } = ""; // DPAPI-bound, like every secret here
    public string RpcnToken { get; set; } = "";
    public string RpcnHost { get; set; } = RpcnClient.DefaultHost;
    /// <summary>
    /// This is left empty when it equals RpcnUser, and readers then fall back to RpcnUser.
    /// </summary>
    public string PlayerName { get; set; } = "";           // how the game calls this account; defaults to RpcnUser

    // Save profile the account signs in with: "" = the normal ModNation Racers save folder,
    // null = not chosen yet (the first adoption keeps what the player already had).
    public string? SaveProfile { get; set; }

    // Not stored: which account is signed in right now is the settings' ActiveAccount.
    [JsonIgnore] public bool Active { get; set; }

    [JsonIgnore] public string DisplayName => RpcnUser.Length > 0 ? RpcnUser : "(no user name)";
    [JsonIgnore] public string Badge => Active ? "IN USE" : "";
    [JsonIgnore] public string Summary
    {
        get
        {
            var parts = new List<string> { string.IsNullOrEmpty(RpcnPasswordProtected) ? "no password saved" : "password saved" };
            // Null means no profile has been chosen yet, and an empty string means the default
            // save folder.
            parts.Add(SaveProfile == null ? "keeps the current saves" : SaveProfile.Length == 0 ? "default saves" : "saves: " + SaveProfile);
            // The host is only shown when it differs from the default server.
            if (!string.IsNullOrEmpty(RpcnHost) && RpcnHost != RpcnClient.DefaultHost)
                parts.Add(RpcnHost);
            return string.Join("  ·  ", parts);
        }
    }
    public override string ToString() => DisplayName;
}
