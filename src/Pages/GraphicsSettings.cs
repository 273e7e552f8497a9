/*
 * Builds the graphics page, whose resolution, FXAA and texture filtering controls write to S and
 * save through the base helpers.
 */
using System.Windows;

namespace MNRLauncher.Pages;

public class GraphicsSettings : SettingsSection
{
    protected override void Build()
    {
        Heading("Graphics");

        // A stored value that is not in the list, such as 900, shows as the first entry until a
        // choice is made. The filtering levels below behave the same way.
        Card("Resolution",
            "The 3D scene and HUD are drawn at this size and fitted to the window. Above your screen's size it works as anti-aliasing. Higher needs more from the graphics card.",
            Choice(new[] { ("720p (as on the console)", 720), ("1080p", 1080), ("1440p", 1440), ("4K (2160p)", 2160) },
                S.Resolution, v => S.Resolution = v));

        Card("Anti-aliasing (FXAA)",
            "Smooths jagged edges, at almost no cost. Text in the HUD gets slightly softer.",
            Toggle(S.Fxaa, v => S.Fxaa = v));

        Card("Texture filtering",
            "Anisotropic filtering keeps roads and ground sharp at a distance.",
            Choice(new[] { ("Off (as on the console)", 0), ("2x", 2), ("4x", 4), ("8x", 8), ("16x", 16) },
                S.Anisotropy, v => S.Anisotropy = v));

        Note("Changes apply the next time the game starts.");
    }
}
