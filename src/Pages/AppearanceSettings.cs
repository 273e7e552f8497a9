/*
 * Lists every theme from Core.Themes as a clickable card with its name, its source and four colour
 * swatches, all in a wrapping panel added to the page body. The card of the current theme gets a
 * thicker border in the Accent colour. Clicking a card stores the theme's name, saves the
 * settings, applies the theme and rebuilds the page so the highlight moves to the new card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Core = MNRLauncher.Core;

namespace MNRLauncher.Pages;

public class AppearanceSettings : SettingsSection
{
    protected override void Build()
    {
        Heading("Theme");
        Note("Colours from the game's own screens. The change shows at once.");

        var grid = new WrapPanel();
        foreach (var theme in Core.Themes.All)
        {
            var swatches = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The swatches show the theme's Bg, PanelHi, Accent and Accent2 values, each parsed
            // from a colour string by ColorConverter.
            foreach (var hex in new[] { theme.Bg, theme.PanelHi, theme.Accent, theme.Accent2 })
                swatches.Children.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 6, 0),
                    BorderThickness = new Thickness(1), BorderBrush = (Brush)FindResource("Line"),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                });

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = theme.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = "From " + theme.From, Style = (Style)FindResource("Sub"), Width = 220 });
            text.Children.Add(swatches);

            // The stored S.Theme is first resolved through Themes.Get, and the card is active when
            // its name equals the name of the theme Get returns.
            bool active = theme.Name == Core.Themes.Get(S.Theme).Name;
            var card = new Border
            {
                Style = (Style)FindResource("Card"),
                Width = 262,
                Margin = new Thickness(0, 0, 10, 10),
                Cursor = Cursors.Hand,
                Child = text,
                BorderThickness = new Thickness(active ? 2 : 1),
            };
            // A resource reference rather than a fixed brush, so the border follows the Accent
            // resource when Apply changes it.
            if (active) card.SetResourceReference(Border.BorderBrushProperty, "Accent");
            string name = theme.Name;
            card.MouseLeftButtonUp += (_, _) => { S.Theme = name; S.Save(); Core.Themes.Apply(name); Refresh(); };
            grid.Children.Add(card);
        }
        Body.Children.Add(grid);
    }
}
