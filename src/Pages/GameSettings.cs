/*
 * Builds the game options page with one frame-rate choice and four switches, each writing straight
 * to S and saving through the base helpers.
 */
using System.Windows;

namespace MNRLauncher.Pages;

public class GameSettings : SettingsSection
{
    protected override void Build()
    {
        Heading("Game");

        // Any stored cap above 30 shows as the 60 fps choice, so a stored 45 selects 60 without
        // changing the setting.
        Card("Frame rate",
            "30 is the console's; 60 is experimental (some menus and physics may run fast).",
            Choice(new[] { ("30 fps", 30), ("60 fps (experimental)", 60) }, S.FpsCap <= 30 ? 30 : 60, v => S.FpsCap = v));

        Card("Show the frame rate", "In the window title.", Toggle(S.ShowFps, v => S.ShowFps = v));

        Card("Use a game controller",
            "Xbox layout: A = Cross, B = Circle, X = Square, Y = Triangle. Wheels and other devices: the Controls tab.",
            Toggle(S.UseController, v => S.UseController = v));

        Card("Unlock all career tracks",
            "Any track an online room picks will load; a save keeps them unlocked once it saves.",
            Toggle(S.UnlockAllTracks, v => S.UnlockAllTracks = v));

        Card("Allow remixing downloaded creations",
            "Open them in the studios and publish them to the server, for online races.",
            Toggle(S.AllowRemix, v => S.AllowRemix = v));
    }
}
