/*
 * Base class for the settings pages. A subclass fills Body in Build using the helpers: Heading and
 * Note append text, and Card appends a titled row holding a control. Toggle, Choice and Text make
 * controls that call a setter and then Save. Refresh clears Body and runs Build with Loading set,
 * and Save writes the shared settings only while Loading is clear. Elements appear on the page in
 * the order the helpers are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MNRLauncher.Pages;

/// <summary>
/// One page per settings section: a scrolling page of cards under headings. Rebuilt from
/// <see cref="Refresh"/> when it is shown.
/// </summary>
public abstract class SettingsSection : UserControl, IRefresh
{
    protected readonly StackPanel Body;
    protected bool Loading;

    protected SettingsSection()
    {
        Body = new StackPanel
        {
            Margin = new Thickness(8, 12, 24, 24),
            MaxWidth = 860,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Body };
    }

    protected abstract void Build();

    /// <summary>
    /// Every page reads and writes the one settings object held by MainWindow.
    /// </summary>
    protected static Core.Settings S => MainWindow.Settings;

    public void Refresh()
    {
        Loading = true;
        Body.Children.Clear();
        Build();
        Loading = false;
    }

    protected void Save() { if (!Loading) S.Save(); }

    protected TextBlock Sub(string text)
        => new() { Text = text, Style = (Style)FindResource("Sub") };

    protected void Heading(string text)
        => Body.Children.Add(new TextBlock { Text = text.ToUpperInvariant(), Style = (Style)FindResource("H2") });

    protected void Note(string text)
        => Body.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("Sub"),
            Margin = new Thickness(2, 0, 0, 10),
        });

    /// <summary>A card: a title and description on the left, a control on the right, plus any extra block
    /// below.</summary>
    protected Border Card(string title, string? description, UIElement control, UIElement? below = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(description))
        {
            var d = Sub(description);
            d.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(d);
        }
        grid.Children.Add(text);

        // Only a FrameworkElement is placed in the right-hand column.
        if (control is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 1);
            grid.Children.Add(fe);
        }

        var content = new StackPanel();
        content.Children.Add(grid);
        if (below != null) content.Children.Add(below);

        var border = new Border { Style = (Style)FindResource("Card"), Child = content };
        Body.Children.Add(border);
        // The returned card is already in Body. It is returned so callers can adjust it further.
        return border;
    }

    protected Wpf.Ui.Controls.ToggleSwitch Toggle(bool value, Action<bool> set)
    {
        var t = new Wpf.Ui.Controls.ToggleSwitch { IsChecked = value };
        // Click is raised by user toggles, not by setting IsChecked here, so building the switch
        // calls no setter.
        t.Click += (_, _) => { set(t.IsChecked == true); Save(); };
        return t;
    }

    protected ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T current, Action<T> set, double width = 220)
    {
        var list = items.ToList();
        var c = new ComboBox { MinWidth = width };
        foreach (var (label, _) in list) c.Items.Add(label);
        // FindIndex returns -1 when no value equals current, and Math.Max turns that into the
        // first item. The handler is attached after this line, so the initial selection calls no
        // setter.
        c.SelectedIndex = Math.Max(0, list.FindIndex(i => Equals(i.Value, current)));
        c.SelectionChanged += (_, _) =>
        {
            // A negative index, as when the selection is cleared, is skipped.
            if (c.SelectedIndex >= 0) { set(list[c.SelectedIndex].Value); Save(); }
        };
        return c;
    }

    protected TextBox Text(string value, Action<string> set, double width = 300)
    {
        var t = new TextBox { Text = value, Width = width };
        // The text is committed, trimmed, when the box loses focus rather than on each keystroke.
        // The setter decides whether to keep it.
        t.LostFocus += (_, _) => { set(t.Text.Trim()); Save(); };
        return t;
    }

    protected static Button Btn(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = text };
        // The method is static, so the style comes from application resources instead of the
        // page's FindResource.
        if (primary) b.Style = (Style)Application.Current.Resources["Primary"];
        b.Click += (_, _) => click();
        return b;
    }

    protected static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }
}
