/*
 * Shows what a launch will use and starts the game. Refresh builds a one-line status summary,
 * refills the account, save-profile and server pickers, and shows or hides the crash, news and
 * problem cards. While it refills the pickers, loadingAccounts is set so that the three selection
 * handlers ignore those changes. A one-second timer keeps the Play button in step with whether the
 * game is running. Play_Click syncs creations with the server, checks mod conflicts in load order,
 * then saves settings and starts the game, with an early-exit handler attached only once per
 * process.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MNRLauncher.Core;

namespace MNRLauncher.Pages;

public partial class PlayPage : UserControl, IRefresh
{
    public PlayPage()
    {
        InitializeComponent();

        // The background image is set only when the file exists; otherwise the art area keeps
        // whatever the XAML gives it.
        string artPath = System.IO.Path.Combine(Paths.GameData, "PIC1.PNG");
        if (System.IO.File.Exists(artPath))
        {
            Art.Background = new ImageBrush(new BitmapImage(new System.Uri(artPath)))
            {
                // UniformToFill crops the image to fill the area, and right alignment keeps the
                // right edge of the image in view when it is cropped.
                Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right
            };
        }

        // Each tick calls UpdateRunning, so the button follows a game that starts or exits without
        // any action on this page.
        timer.Tick += (_, _) => UpdateRunning();
        timer.Start();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the timer already exists when the
    /// constructor hooks Tick.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer =
        new() { Interval = System.TimeSpan.FromSeconds(1) };

    public void Refresh()
    {
        Settings s = MainWindow.Settings;
        var mods = ModManager.Scan(s).Where(m => m.Enabled).ToList();
        var bits = new List<string>
        {
            "Version 1.11",
            s.FpsCap == 30 ? "30 fps (as on the console)" : $"{s.FpsCap} fps cap (experimental)"
        };
        // For example, no enabled mods gives "no mods", one gives "1 mod: " plus its name, and
        // three gives "3 mods".
        bits.Add(mods.Count == 0 ? "no mods" : mods.Count == 1 ? "1 mod: " + mods[0].DisplayName : $"{mods.Count} mods");
        Profile profile = Profiles.Active(s);
        bits.Add(profile.IsDefault ? "default saves" : "save profile: " + profile.Name);
        if (s.Mute)
        {
            bits.Add("muted");
        }

        // A resolution is listed only above 720, so 1080 adds "1080p" and 720 adds nothing.
        if (s.Resolution > 720)
        {
            bits.Add($"{s.Resolution}p");
        }

        Status.Text = string.Join("   ·   ", bits);

        // Setting ItemsSource, SelectedItem and SelectedIndex below raises the pickers'
        // SelectionChanged events. This flag makes those handlers return early, so refilling a
        // picker doesn't switch accounts or profiles and doesn't save a server.
        loadingAccounts = true;
        var accountList = Accounts.List(s);
        AccountPick.ItemsSource = accountList;
        AccountPick.SelectedItem = accountList.FirstOrDefault(a => a.Active);
        // The account row is hidden when the list is empty.
        AccountRow.Visibility = accountList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var profiles = Profiles.List(s);
        ProfilePick.ItemsSource = profiles;
        ProfilePick.SelectedItem = profiles.FirstOrDefault(p => p.Active);

        // The items are cleared first so that repeated refreshes don't pile up duplicate names.
        ServerPick.Items.Clear();
        foreach ((string Name, string Address) preset in OnlineSettings.Servers)
        {
            ServerPick.Items.Add(preset.Name);
        }

        // The trimmed stored address is matched against the presets. If no preset matches, the
        // address is appended as an extra last item, at an index equal to Servers.Length.
        // ServerPick_Changed ignores that index.
        int serverIndex = System.Array.FindIndex(OnlineSettings.Servers,
            x => x.Address == s.ServerAddress.Trim());
        if (serverIndex < 0)
        {
            ServerPick.Items.Add(s.ServerAddress.Trim());
            serverIndex = ServerPick.Items.Count - 1;
        }

        ServerPick.SelectedIndex = serverIndex;
        loadingAccounts = false;

        var crash = BugReport.LastCrash();
        // The card shows only when the latest crash's key differs from the one stored by
        // Dismiss_Click. A crash that has already been dismissed stays hidden.
        CrashCard.Visibility = crash != null && Seen(crash.Value) != s.CrashSeen ? Visibility.Visible : Visibility.Collapsed;
        if (crash != null)
        {
            CrashText.Text = $"The session of {crash.Value.Time:d MMM, HH:mm} ended in a crash. " +
                             "A bug report gathers its log and settings (no passwords) in a zip to send.";
        }
        string? installed = Updater.InstalledRelease(Paths.Root);
        NewsCard.Visibility = s.LatestNotes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // "New: release" is used only when the installed release is known and differs from
        // LatestRelease. The news card itself shows only when there are notes.
        NewsTitle.Text = installed != null && installed != s.LatestRelease
            ? "New: release " + s.LatestRelease
            : "What's new in " + s.LatestRelease;
        NewsText.Text = s.LatestNotes;

        // A non-null problem is shown here and also keeps Play disabled through UpdateRunning.
        string? problem = GameRunner.Problem();
        Problem.Text = problem ?? "";
        Problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;

        UpdateRunning();
    }

    private bool loadingAccounts;

    private static bool earlyHooked;

    /// <summary>
    /// Returns for programmatic changes and for a re-pick of the active account. If the game is
    /// running, Refresh puts the picker back on the active account.
    /// </summary>
    private void AccountPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (loadingAccounts || AccountPick.SelectedItem is not Account a || a.Active)
        {
            return;
        }

        if (GameRunner.IsRunning)
        {
            System.Windows.MessageBox.Show("Close the game first: it is signed in with the current account.",
                "Accounts", MessageBoxButton.OK, MessageBoxImage.Information);
            Refresh();
            return;
        }

        Accounts.Use(a, MainWindow.Settings);
        MainWindow.Settings.Save();
        Refresh();
    }

    /// <summary>
    /// The current saves are backed up under "before-switch" before the switch. The default profile
    /// is stored as an empty ActiveProfile.
    /// </summary>
    private void ProfilePick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (loadingAccounts || ProfilePick.SelectedItem is not Profile p || p.Active)
        {
            return;
        }

        if (GameRunner.IsRunning)
        {
            System.Windows.MessageBox.Show("Close the game first: it is using the current saves.", "Saves");
            Refresh();
            return;
        }

        SaveBackup.Active(MainWindow.Settings, "before-switch");
        MainWindow.Settings.ActiveProfile = p.IsDefault ? "" : p.Name;
        MainWindow.Settings.Save();
        Refresh();
    }

    private void ServerPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only preset indices are saved. The appended custom address lies past the end of Servers,
        // so picking it leaves ServerAddress as it is.
        if (loadingAccounts || ServerPick.SelectedIndex < 0 || ServerPick.SelectedIndex >= OnlineSettings.Servers.Length)
        {
            return;
        }

        MainWindow.Settings.ServerAddress = OnlineSettings.Servers[ServerPick.SelectedIndex].Address;
        MainWindow.Settings.Save();
    }

    private void Report_Click(object sender, RoutedEventArgs e) => BugReport.MakeAndShow();

    // A crash as Settings.CrashSeen remembers it: its log's name and write time, since every run
    // writes last_run.txt.
    private static string Seen((string File, DateTime Time) crash) => $"{crash.File} {crash.Time:O}";

    /// <summary>
    /// Storing the crash's key keeps the card hidden on later refreshes until a crash with another
    /// log name or write time appears.
    /// </summary>
    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        var crash = BugReport.LastCrash();
        if (crash != null)
        {
            MainWindow.Settings.CrashSeen = Seen(crash.Value);
            MainWindow.Settings.Save();
        }
        CrashCard.Visibility = Visibility.Collapsed;
    }

    private void UpdateRunning()
    {
        bool running = GameRunner.IsRunning;
        PlayButton.Content = running ? "RUNNING" : "PLAY";
        // Play is enabled only when the game isn't running and GameRunner reports no problem.
        PlayButton.IsEnabled = !running && GameRunner.Problem() == null;
    }

    /// <summary>
    /// The button is disabled at once so that repeated clicks don't start a second sync. Progress
    /// text is passed to the UI thread with Dispatcher.Invoke.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        Settings s = MainWindow.Settings;
        PlayButton.IsEnabled = false;
        PlayButton.Content = "…";
        try
        {
            List<string> fetched = await CreationSync.Prepare(s, t => Dispatcher.Invoke(() => Status.Text = t));
            if (fetched.Count > 0)
            {
                // At most 12 entries are listed. With 15 fetched, 12 are shown, followed by "…and
                // 3 more."
                System.Windows.MessageBox.Show(
                    string.Join("\n\n", fetched.Take(12)) + (fetched.Count > 12 ? $"\n\n…and {fetched.Count - 12} more." : ""),
                    "Your creations on this server");
            }
        }
        catch (System.Exception ex)
        {
            // A failed sync is only reported. The launch still goes on to the mod checks.
            Status.Text = "Couldn't check your creations with the server: " + ex.Message;
        }
        finally
        {
            // Restores the button's normal text and enabled state whether the sync succeeded or
            // failed.
            UpdateRunning();
        }

        // Load order is each mod's position in EnabledMods. A mod missing from that list gets
        // IndexOf -1 and sorts first.
        var enabled = ModManager.Scan(s).Where(m => m.Enabled).OrderBy(m => s.EnabledMods.IndexOf(m.Id)).ToList();
        var conflicts = ModManager.Conflicts(enabled);
        if (conflicts.Count > 0)
        {
            // At most 8 conflicting files are listed. Any answer but Yes cancels the launch.
            if (System.Windows.MessageBox.Show(
                    $"{conflicts.Count} file(s) are replaced by more than one mod; the first in load order wins:\n\n" +
                    string.Join("\n", conflicts.Take(8)) + (conflicts.Count > 8 ? "\n..." : "") +
                    "\n\nPlay anyway?", "Mod conflicts",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The handler is attached before Start, so an exit reported right after the process starts
        // is still caught.
        HookEarlyExit();
        try
        {
            s.Save();
            GameRunner.Start(s, enabled);
            UpdateRunning();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Couldn't start the game", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// earlyHooked is static, so the handler is subscribed once per process even if several pages
    /// are created. It uses the Dispatcher of the first page that hooks it, and BeginInvoke moves
    /// the message box onto that UI thread.
    /// </summary>
    private void HookEarlyExit()
    {
        if (earlyHooked)
        {
            return;
        }

        earlyHooked = true;
        GameRunner.EarlyExit += msg => Dispatcher.BeginInvoke(() =>
        {
            UpdateRunning();
            System.Windows.MessageBox.Show(msg, "The game stopped right after starting",
                MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means Explorer opens an existing folder.
        System.IO.Directory.CreateDirectory(Paths.LogsDir);
        System.Diagnostics.Process.Start("explorer.exe", Paths.LogsDir);
    }

    private void Folder_Click(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start("explorer.exe", Paths.Root);
}
