using System.Windows;
using System.Windows.Media;

namespace MNRLauncher.Core;

/// <summary>A colour scheme taken from one of the game's screens (colours as #RRGGBB).</summary>
public record Theme(string Name, string From, string Bg, string PanelHi, string Accent, string Accent2);

/// <summary>The launcher's colour themes, applied as application-wide brushes.</summary>
public static class Themes
{
    public static readonly IReadOnlyList<Theme> All = new[]
    {
        new Theme("Modspot", "the Modspot hub menus", "#15182E", "#262B52", "#F5A623", "#3FB8F0"),
        new Theme("Track Studio", "the track studio's tools", "#10241C", "#1F4132", "#8CD23C", "#F2D03B"),
        new Theme("Kart Studio", "the kart and character studio", "#2A1630", "#472650", "#FF5FA2", "#59D8E6"),
        new Theme("Career", "the career mode race cards", "#1C1C20", "#34343C", "#E8412C", "#F5C04A"),
    };

    /// <summary>The theme of that name; an unknown name gives the first.</summary>
    public static Theme Get(string name) => All.FirstOrDefault(t => t.Name == name) ?? All[0];

    /// <summary>Sets the brushes on the application, so DynamicResource users change at once.</summary>
    public static void Apply(string name)
    {
        var t = Get(name);
        var r = Application.Current.Resources;
        SolidColorBrush Brush(string hex, byte alpha = 0xFF)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            c.A = alpha;
            return new SolidColorBrush(c);
        }
        r["Bg"] = Brush(t.Bg);
        r["Panel"] = Brush(t.PanelHi);
        r["CardBackgroundFillColorDefaultBrush"] = Brush(t.PanelHi);
        r["Line"] = Brush(t.Accent2, 0x50);
        r["Accent"] = Brush(t.Accent);
        r["SubText"] = Brush("#A8ADC0");
        r["Good"] = Brush("#5BC86B");
        r["Warn"] = Brush("#F0A030");
    }
}
