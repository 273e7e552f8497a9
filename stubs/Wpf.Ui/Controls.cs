// Stand-in for the WPF-UI package (Wpf.Ui), which the registry here does not serve: only the
// controls the launcher uses, as plain WPF controls.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The main window: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>An on/off switch: a toggle button that says which state it is in.</summary>
public class ToggleSwitch : ToggleButton
{
    public ToggleSwitch()
    {
        MinWidth = 56;
        Checked += (_, _) => Content = "On";
        Unchecked += (_, _) => Content = "Off";
        Content = "Off";
    }
}

/// <summary>A text box that shows <see cref="PlaceholderText"/> while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata("", (d, _) => ((TextBox)d).placeholder?.InvalidateVisual()));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    private Placeholder? placeholder;

    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (placeholder != null) return;
            var layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null) layer.Add(placeholder = new Placeholder(this));
        };
        TextChanged += (_, _) => placeholder?.InvalidateVisual();
    }

    private sealed class Placeholder(TextBox box) : Adorner(box)
    {
        protected override void OnRender(DrawingContext dc)
        {
            if (box.Text.Length > 0 || string.IsNullOrEmpty(box.PlaceholderText)) return;
            var text = new FormattedText(box.PlaceholderText, System.Globalization.CultureInfo.CurrentUICulture,
                box.FlowDirection, new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch),
                box.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(box).PixelsPerDip);
            dc.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 2, (box.ActualHeight - text.Height) / 2));
        }
    }
}
