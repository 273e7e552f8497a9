/*
 * Tests save profiles, accounts, the environment settings give the game, and themes, all under
 * RootTest's root. Profiles are changed the way the launcher's pages do it, and
 * GameRunner.Environment shows the result as MNR_SAVEDATA_DIR or other switches. Offline settings
 * keep network switches out, so a fresh environment holds only MNR_HLE_LENIENT.
 */
using System.IO.Compression;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>Save profiles, accounts with their saves, settings that become the game's switches, themes.</summary>
public class ProfileTests : RootTest
{
    /// <summary>
    /// Online off and no address, so Environment adds no network switches.
    /// </summary>
    private static Settings Offline() => new() { OnlineEnabled = false, ServerAddress = "" };

    [Fact]
    public void DuplicatedProfileIsUsedRenamedAndDeletedAsThePagesDoIt()
    {
        var s = Offline();
        Put("hdd0/home/00000001/savedata/SLOT0/SAVE.DAT", "progress");
        var def = Assert.Single(Profiles.List(s));
        Assert.True(def.IsDefault && def.Active);
        // The default profile needs no save folder switch.
        Assert.False(GameRunner.Environment(s, []).ContainsKey("MNR_SAVEDATA_DIR"));

        // Duplicate, then Use as the Saves page does (it stores p.Name as it is).
        var folder = Profiles.Create("Second try", def);
        Assert.Equal("progress", File.ReadAllText(Path.Combine(folder, "SLOT0", "SAVE.DAT")));
        // Entry 1 of the list is the new copy, after the default.
        s.ActiveProfile = Profiles.List(s)[1].Name;
        Assert.Equal(folder, GameRunner.Environment(s, [])["MNR_SAVEDATA_DIR"]);

        // Rename must carry the active profile's name along in the settings.
        Profiles.Rename(Profiles.Active(s), "Renamed", s);
        var active = Profiles.Active(s);
        Assert.Equal("Renamed", active.Name);
        Assert.Equal(active.Folder, GameRunner.Environment(s, [])["MNR_SAVEDATA_DIR"]);

        // Backups keep the newest ten of this profile, and leave a profile whose name starts alike.
        Profiles.Create("Renamed_old", active);
        var alike = Profiles.List(s).First(p => p.Name == "Renamed_old");
        // One backup of the profile whose name starts the same.
        Assert.NotNull(SaveBackup.Make(alike, "test"));
        for (int i = 0; i < 12; i++) Assert.NotNull(SaveBackup.Make(active, "test" + i));
        // Twelve backups of the active profile, cut to the newest ten.
        var zips = Directory.GetFiles(SaveBackup.Dir, "Renamed_????-*.zip");
        Assert.Equal(10, zips.Length);
        Assert.Single(Directory.GetFiles(SaveBackup.Dir, "Renamed_old_*.zip"));
        // Deleting the look-alike must leave the other profile's backups alone.
        Profiles.Delete(alike, s);
        using (var zip = ZipFile.OpenRead(zips[0])) Assert.Contains(zip.Entries, e => e.FullName.EndsWith("SAVE.DAT"));

        Profiles.Delete(active, s);
        // Deleting the active profile resets it to "", the default.
        Assert.Equal("", s.ActiveProfile);
        Assert.True(Assert.Single(Profiles.List(s)).Active);
        // The Play page stores "" for the default; a profile whose folder is gone also means the default.
        s.ActiveProfile = "Renamed";
        Assert.True(Profiles.Active(s).IsDefault);
    }

    [Fact]
    public void EachFurtherAccountGetsItsOwnSavesAndRemovingTheOneInUseHandsOver()
    {
        var s = Offline();
        var first = new Account { RpcnUser = "first" };
        var second = new Account { RpcnUser = "second", PlayerName = "Racer Two" };
        s.Accounts.AddRange([first, second]);

        Accounts.Use(first, s);
        // The first account keeps the default profile.
        Assert.Equal("", first.SaveProfile);
        Accounts.Use(second, s);
        // Each further account gets a profile named after its user.
        Assert.Equal("second", second.SaveProfile);
        Assert.Equal(("second", "second", "Racer Two"), (Profiles.Active(s).Name, s.RpcnUser, s.PlayerName));
        Assert.True(Accounts.Active(s)!.Id == second.Id);

        // Removing the account in use hands over to the one left, on the default profile; the
        // removed account's saves stay.
        Accounts.Remove(second, s);
        Assert.Equal((first.Id, "first"), (s.ActiveAccount, s.RpcnUser));
        Assert.True(Profiles.Active(s).IsDefault);
        Assert.True(Directory.Exists(Path.Combine(Profiles.Dir, "second")));   // its saves stay
    }

    [Fact]
    public void SavedSettingsBecomeSwitchesOnlyWhereTheyDifferFromTheGame()
    {
        var s = Offline();
        Assert.Equal(["MNR_HLE_LENIENT"], GameRunner.Environment(s, []).Keys);

        s.FpsCap = 60; s.Resolution = 1080; s.Anisotropy = 8; s.Fxaa = true; s.Mute = true;
        s.UseController = false; s.ShowFps = false; s.OnlineEnabled = true; s.RacePort = 3659;
        s.ServerAddress = "127.0.0.1";
        // ExtraEnvironment overrides the settings: FpsCap 60 gives way to 45, the comment and the
        // line without "=" are ignored, and a line splits at its first "=" with spaces trimmed, so
        // "MNR_EXTRA = a=b" gives "a=b".
        s.ExtraEnvironment = "MNR_FPS_CAP=45\n# a note\nno equals sign\nMNR_EXTRA = a=b";
        s.Save();

        var env = GameRunner.Environment(Settings.Load(), []);
        Assert.Equal("45", env["MNR_FPS_CAP"]);
        Assert.Equal("a=b", env["MNR_EXTRA"]);
        // UseController false becomes MNR_NO_XINPUT and ShowFps false becomes MNR_NO_FPS.
        Assert.Equal(("1080", "8", "1", "1", "1", "1"), (env["MNR_RESOLUTION"], env["MNR_ANISO"], env["MNR_FXAA"], env["MNR_MUTE"], env["MNR_NO_XINPUT"], env["MNR_NO_FPS"]));
        Assert.Equal(("1", "3659"), (env["MNR_NET"], env["MNR_P2P_PORT"]));
        // The game's host name is sent to the configured address.
        Assert.Equal("modnation.ps3.playstationcloud.com=127.0.0.1", env["MNR_HOSTS"]);
        Assert.False(env.ContainsKey("MNR_NP_HELPER"));   // no account signed in
    }

    [Fact]
    public void AnUnknownSavedThemeGivesTheFirst()
    {
        new Settings { Theme = "Gone" }.Save();
        // An unknown saved name gives the first theme; a known name gives that theme itself.
        Assert.Same(Themes.All[0], Themes.Get(Settings.Load().Theme));
        Assert.Same(Themes.All[2], Themes.Get(Themes.All[2].Name));
    }
}
