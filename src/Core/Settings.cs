using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MNRLauncher.Core;

/// <summary>
/// The launcher's settings, one JSON file at <see cref="Paths.SettingsFile"/>. Every default is
/// the game's own, so a fresh file passes the game no switches it would not have anyway.
/// </summary>
public class Settings
{
    // RPCN accounts; the fields below them are the login in use (the single login of older launchers).
    public List<Account> Accounts { get; set; } = new();
    public string ActiveAccount { get; set; } = "";
    public string RpcnUser { get; set; } = "";
    public string RpcnPasswordProtected { get; set; } = "";   // DPAPI-bound, like every secret here
    public string RpcnToken { get; set; } = "";
    public string RpcnHost { get; set; } = RpcnClient.DefaultHost;
    public string PlayerName { get; set; } = "";

    // "" = the game's normal save folder, else a folder under Profiles.Dir.
    public string ActiveProfile { get; set; } = "";
    public List<string> EnabledMods { get; set; } = new();   // load order

    // Game, graphics and advanced
    public int FpsCap { get; set; } = 30;
    public bool ShowFps { get; set; } = true;
    public bool Mute { get; set; }
    public bool DetailedLog { get; set; }
    public bool KeepConsole { get; set; }
    public bool UseController { get; set; } = true;
    public int Resolution { get; set; } = 720;
    public int Anisotropy { get; set; }
    public bool Fxaa { get; set; }
    public bool UnlockAllTracks { get; set; }
    public bool AllowRemix { get; set; }
    public string ExtraEnvironment { get; set; } = "";

    // Online: the first server of the Online page's list, its HTTP port, the PS3's race port.
    public bool OnlineEnabled { get; set; } = true;
    public string ServerAddress { get; set; } = "mnr.example";
    public string ServerHost { get; set; } = "";
    public int ServerPort { get; set; } = 10050;
    public int RacePort { get; set; } = 3658;
    public string BrowserUrl { get; set; } = "https://mnr.example";

    public string Theme { get; set; } = "";
    public string CrashSeen { get; set; } = "";                // the crashed run log last dismissed, with its write time
    public string CreationsServer { get; set; } = "";          // whose published creations are in place
    public string LatestRelease { get; set; } = "";
    public string LatestNotes { get; set; } = "";
    public int CompositeCacheReset { get; set; }

    /// <summary>The derived RPCN password in clear; never stored.</summary>
    [JsonIgnore] public string RpcnPassword => Unprotect(RpcnPasswordProtected);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>The saved settings; the defaults when the file is missing or unreadable.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(Paths.SettingsFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile), JsonOpts) ?? new Settings();
        }
        catch (Exception) { }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.LauncherData);
        File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>Encrypts with the Windows user's own key (DPAPI), as base64; empty stays empty.</summary>
    public static string Protect(string clear) => string.IsNullOrEmpty(clear) ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(clear), null, DataProtectionScope.CurrentUser));

    /// <summary>The clear text of <see cref="Protect"/>; what will not decrypt reads empty.</summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception) { return ""; }
    }
}
