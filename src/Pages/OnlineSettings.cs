/*
 * Builds the online page: the online switch, a server list with a free-text entry, the race port
 * and the creation browser site. Opening the page or picking a server starts an asynchronous HTTP
 * request to the server's caps path and writes the outcome under the list. The outcome of a check
 * whose address is no longer the chosen one is dropped.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MNRLauncher.Pages;

public class OnlineSettings : SettingsSection
{
    /// <summary>The servers offered in the server list.</summary>
    public static readonly (string Name, string Address)[] Servers =
    {
        ("MNR PC", "mnr.example"),
    };

    protected override void Build()
    {
        Heading("Online");

        Card("Play online", "The game signs in with the account chosen on the Profiles page.",
            Toggle(S.OnlineEnabled, v => S.OnlineEnabled = v));

        // An address that is not in Servers after trimming counts as custom. The list then selects
        // "Other…" and shows the text box holding that address.
        bool custom = !Servers.Any(x => x.Address == S.ServerAddress.Trim());
        // An empty entry is ignored, so clearing the box keeps the last address.
        var customRow = Text(custom ? S.ServerAddress : "", v => { if (v.Length > 0) S.ServerAddress = v; }, 200);
        customRow.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        var status = new TextBlock { Style = (Style)FindResource("Sub"), Margin = new Thickness(0, 6, 0, 0) };
        var pick = Choice(
            Servers.Select(x => ($"{x.Name} ({x.Address})", x.Address)).Append(("Other…", "")),
            custom ? "" : S.ServerAddress.Trim(),
            v =>
            {
                // "Other…" carries the empty value. Picking it shows the text box and leaves the
                // address unchanged, so the check then tests the existing address.
                customRow.Visibility = v.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (v.Length > 0) S.ServerAddress = v;
                _ = Check(status);
            }, 260);
        Card("Server", "Where the game goes online. Everyone you race with must be on the same one.", Row(pick, customRow), status);
        _ = Check(status);

        // A stored port of 0 or less shows as 3658. Typed values that are not numbers, or fall
        // outside 1024–65535, are ignored.
        var port = Text((S.RacePort > 0 ? S.RacePort : 3658).ToString(),
            v => { if (int.TryParse(v, out var p) && p is >= 1024 and <= 65535) S.RacePort = p; }, width: 90);
        Card("Race port (UDP)", "3658, as on a PS3. Two PCs on the same network playing at once each need their own (3658 and 3659).", port);

        Card("Creation browser site", "The site the Creations page browses.",
            Text(S.BrowserUrl, v => { if (Uri.TryCreate(v, UriKind.Absolute, out _)) S.BrowserUrl = v; }));
    }

    /// <summary>A quick check of the chosen server, shown under the server list.</summary>
    private static async Task Check(TextBlock status)
    {
        string addr = MainWindow.Settings.ServerAddress.Trim();
        int port = MainWindow.Settings.ServerPort > 0 ? MainWindow.Settings.ServerPort : 10050;
        status.Text = $"Checking {addr}…";
        status.Foreground = (Brush)status.FindResource("SubText");
        try
        {
            // A six-second timeout bounds the wait. A timeout, a failed connection and an error
            // status all end in the catch below.
            using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var r = await h.GetAsync($"http://{addr}:{port}/mnrpc/caps");
            // A check overtaken by a later pick leaves the status to that one.
            if (addr != MainWindow.Settings.ServerAddress.Trim()) return;
            r.EnsureSuccessStatusCode();   // an error status is no answer from the server
            bool ours = (await r.Content.ReadAsStringAsync()).StartsWith("mnrpc adopt");
            status.Text = ours ? "Online · characters and karts you wear are shared automatically" : "Online";
            status.Foreground = (Brush)status.FindResource("Good");
        }
        catch (Exception)
        {
            if (addr != MainWindow.Settings.ServerAddress.Trim()) return;
            status.Text = "Can't reach the server right now";
            status.Foreground = (Brush)status.FindResource("Warn");
        }
    }
}
