/*
 * Hosts a tab control whose pages are created lazily. Each tab starts empty, and the first time it
 * is shown its factory runs and the page is cached in made at the same index. Each Show of a page
 * that implements IRefresh also refreshes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MNRLauncher.Pages;

// A page with tabs along the top.
// Built on first open, then kept so nothing on it is typed twice.
public class TabsPage : UserControl, IRefresh
{
    private readonly TabControl tabs;
    private readonly Func<UserControl>[] makers;
    private readonly UserControl?[] made;

    public TabsPage(params (string Title, Func<UserControl> Make)[] pages)
    {
        tabs = new TabControl { Margin = new Thickness(24, 10, 24, 0), BorderThickness = new Thickness(0) };
        makers = pages.Select(p => p.Make).ToArray();
        made = new UserControl?[pages.Length];
        foreach (var (title, _) in pages) tabs.Items.Add(new TabItem { Header = title });
        // Only a SelectionChanged raised by this TabControl counts. The event bubbles, so a
        // selection change inside a page's own controls would otherwise trigger Show.
        tabs.SelectionChanged += (s, e) => { if (ReferenceEquals(e.Source, tabs)) Show(); };
        Content = tabs;
    }

    public int Count => makers.Length;
    public UserControl? Current => tabs.SelectedIndex < 0 ? null : made[tabs.SelectedIndex];

    public void Select(int index)
    {
        tabs.SelectedIndex = index;
        Show();
    }

    private void Show()
    {
        var i = tabs.SelectedIndex;
        if (i < 0) return;
        var item = (TabItem)tabs.Items[i];
        if (made[i] is null) item.Content = made[i] = makers[i]();
        if (made[i] is IRefresh r) r.Refresh();
    }

    public void Refresh()
    {
        // With nothing selected, setting index 0 raises SelectionChanged, which already calls
        // Show. Returning here avoids a second refresh.
        if (tabs.SelectedIndex < 0) { tabs.SelectedIndex = 0; return; }
        Show();
    }
}
