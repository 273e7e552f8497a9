/*
 * Checks the configured GitHub release against the install folder, applies what is missing,
 * rebuilds the game when needed, and installs DLC packages. Check_Click saves the repository and
 * token through SaveAccount, fetches the manifest and runs Compare on a worker thread; the
 * resulting Plan is kept in a field for Apply_Click to use. Busy(true) creates the cancellation
 * source before any await reads cts!.Token, and Busy(false) disposes it, so a non-null cts also
 * means an operation is running. Progress from background work reaches the controls only through
 * Dispatcher.BeginInvoke.
 */
using System.Windows;
using System.Windows.Controls;
using MNRLauncher.Core;
using static MNRLauncher.Core.Updater;

namespace MNRLauncher.Pages;

public partial class UpdatePage : UserControl, IRefresh
{
    /// <summary>
    /// Set only by a successful check and cleared when a check starts or an apply finishes, so
    /// Apply does nothing until a fresh check has produced a plan.
    /// </summary>
    private Plan? plan;
    /// <summary>
    /// Non-null exactly between Busy(true) and Busy(false); Refresh and CheckNow read it as the
    /// "something is running" flag.
    /// </summary>
    private CancellationTokenSource? cts;

    // Title ids of the game's regions; a package for another title is refused.
    private static readonly string[] GameTitles = { "BCUS98167", "BCES00701", "BCES00764", "BCAS20112", "BCJS30040" };

    public UpdatePage()
    {
        InitializeComponent();

        Intro.Text = "The PC runtime's source and this launcher come from the releases of the public repository galdefen/mnr-pc-public. " +
                     "After an update the game is rebuilt on this PC (Setup). The game itself comes from your own files (Setup).";
        Repo.IsReadOnly = true;
        TokenState.Visibility = Visibility.Collapsed;
        TokenHelp.Text = "The access token is only needed while the repository is private (testing): a fine-grained token with Contents: Read-only on it. " +
                         "Leave it empty once the repository is public.";
    }

    public void Refresh()
    {
        if (cts != null) return; // the check is running; don't wipe what it shows
        // The settings are reloaded on every refresh, and the token box is emptied, so the page
        // only says whether a token exists and never shows it.
        var account = Updater.LoadAccount();

        Repo.Text = account.Repo;
        Token.Password = "";
        TokenState.Text = account.TokenProtected.Length > 0 ? "A token is saved (leave the box empty to keep it)." : "No token saved yet.";

        Folder.Text = Paths.Root;
        FolderState.Text = Paths.Installed ? "The game is installed here." : "Nothing installed here yet.";
    }

    private Updater.Account? SaveAccount()
    {
        var account = Updater.LoadAccount();
        account.Repo = Repo.Text.Trim().Trim('/');
        if (account.Repo.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
            account.Repo = account.Repo[19..]; // paste the repository address instead of owner/name
        // An empty box keeps the stored token, so saving the repository alone never erases it.
        if (Token.Password.Length > 0)
        {
            account.Token = Token.Password.Trim(); // no trailing character from a copy can break the token
            Token.Password = "";
        }
        Updater.SaveAccount(account);
        TokenState.Text = account.TokenProtected.Length > 0 ? "A token is saved (leave the box empty to keep it)." : "No token saved yet.";
        // Returning null tells both callers to stop before any network work.
        if (!account.Ready)
        {
            Status.Text = "Enter the repository (owner/name) and an access token.";
            return null;
        }
        return account;
    }

    // Keeping what is already installed means keeping its folder: the box can be pointed elsewhere,
    // which restarts the launcher onto that folder.
    private bool FolderChanged()
    {
        var folder = Folder.Text.Trim();
        if (folder.Length == 0) return false;
        // GetFullPath turns a relative entry into an absolute one, and both sides drop a trailing
        // backslash, so "D:\MNR\" and "D:\MNR" count as the same folder; an unusable path throws
        // and Check_Click reports it.
        if (string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), Paths.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return false; // same folder
        // The folder is created before the choice is saved, so a folder that can't be created
        // throws before anything is stored.
        Directory.CreateDirectory(folder);
        Paths.SetChosenRoot(folder);
        MessageBox.Show("The install folder is now\n" + Path.GetFullPath(folder) + "\n\nThe launcher restarts to use it; then press Check for updates again.",
                        "Install folder", MessageBoxButton.OK, MessageBoxImage.Information);
        Updater.Restart();
        return true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Install folder (about 17 GB)" };
        if (dialog.ShowDialog() == true)
            Folder.Text = System.IO.Path.Combine(dialog.FolderName, dialog.FolderName.EndsWith("MNR", StringComparison.OrdinalIgnoreCase) ? "" : "MNR");
    }

    public void CheckNow()
    {
        // Ignored while a check or apply is running, so two operations never share one
        // cancellation source.
        if (cts == null) Check_Click(this, new RoutedEventArgs());
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // A changed folder restarts the launcher, so nothing else here should run.
        // A folder that can't be resolved or created is reported and nothing else runs.
        try { if (FolderChanged()) return; } // restarting; SaveAccount runs there again
        catch (Exception ex) { Status.Text = "That install folder can't be used: " + ex.Message; return; }
        var account = SaveAccount();
        if (account == null) return;
        // Must come before the fetch: it creates the cts that the next lines read with cts!.
        Busy(true);
        ApplyButton.IsEnabled = false;
        plan = null;

        try
        {
            Status.Text = "Asking GitHub for the latest release...";
            var manifest = await FetchManifest(account, cts!.Token);
            var root = Paths.Root;
            // Paths.Root is read on the UI thread before the worker starts; the worker sends its
            // status text back through the dispatcher.
            var result = await Task.Run(() => Compare(root, manifest, text => Dispatcher.BeginInvoke(() => Status.Text = text)));
            plan = result;

            Notes.Text = manifest.Notes.Length > 0 ? $"Release {manifest.Version}: {manifest.Notes}" : $"Release {manifest.Version}";
            if (result.UpToDate)
            {
                Status.Text = "Everything is up to date.";
                return;
            }

            var names = result.Packs.Select(x => x.Name).ToList();
            if (result.LauncherUpdate) names.Add("launcher");
            // Example: 1.5e9 bytes of packs plus a 2e7-byte launcher shows "1.52 GB"; the
            // launcher's size counts only when it needs updating.
            Status.Text = $"{(Paths.Installed ? "Update" : "Install")}: {(result.DownloadBytes + (result.LauncherUpdate ? manifest.Launcher.Size : 0)) / 1e9:0.00} GB to download ({string.Join(", ", names)}).";
            ApplyButton.IsEnabled = true;
        }
        catch (OperationCanceledException) { Status.Text = "Cancelled."; }
        catch (Exception error) { Status.Text = error.Message; }
        finally { Busy(false); }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var account = SaveAccount();
        if (account == null || plan == null) return;
        if (GameRunner.IsRunning) { Status.Text = "Close the game first."; return; }
        Busy(true);
        ApplyButton.IsEnabled = false;

        // Kept in a local because the field is cleared after the apply and could be replaced by a
        // later check.
        var current = plan;
        try
        {
            var root = Paths.Root;
            var settings = MainWindow.Settings;
            // A fresh install has no saves to back up, so the backup runs only over an existing
            // game.
            if (Paths.Installed)
            {
                Status.Text = "Backing up your saves…";
                await Task.Run(() => SaveBackup.Active(settings, "before-update"));
            }
            // Progress is scaled to 0–1000, e.g. 250 of 1000 steps gives 250; a total of 0 shows 0
            // instead of dividing by zero.
            await Task.Run(() => Updater.Apply(root, account, current,
                (done, total, text) => Dispatcher.BeginInvoke(() => { Bar.Value = total > 0 ? 1000.0 * done / total : 0; Status.Text = text; }),
                cts!.Token));
            plan = null;
            // A launcher update restarts right away, so any rebuild for changed packs is not
            // started from here.
            if (current.LauncherUpdate)
            {
                MessageBox.Show("The launcher was updated and restarts now.", "Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                Updater.Restart();
                return;
            }
            Status.Text = "Installed and up to date.";
            // A rebuild needs both setup steps already done; otherwise changed packs are only
            // installed.
            if (current.Packs.Count > 0 && GameSetup.DiscDone && GameSetup.UpdateDone)
            {
                await GameSetup.EnsureTools(new GameSetup.Report((t, f) => Dispatcher.BeginInvoke(() => Status.Text = t)), cts.Token); // the helper may be new too
                // A negative fraction updates the text only; fractions from 0 to 1 move the bar up
                // to 1000.
                await GameSetup.Build(new GameSetup.Report((t, f) => Dispatcher.BeginInvoke(() => { Status.Text = t; if (f >= 0) Bar.Value = 1000 * f; })), _ => { }, cts.Token);
                Status.Text = "Updated and rebuilt.";
                MainWindow.SetupChanged();
            }
            FolderState.Text = Paths.Installed ? "The game is installed here." : "Nothing installed here yet.";
        }
        catch (OperationCanceledException) { Status.Text = "Cancelled (finished parts are kept; Check for updates continues)."; }
        catch (Exception error) { Status.Text = error.Message; }
        finally { Busy(false); }
    }

    /// <summary>
    /// Only signals the token; the running handler's OperationCanceledException branch reports it
    /// and Busy(false) cleans up.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => cts?.Cancel();

    private async void InstallPkg_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "PS3 packages (*.pkg)|*.pkg",
            Multiselect = true,
            Title = "Install DLC packages"
        };
        if (dialog.ShowDialog() != true) return;

        var lines = new List<string>();
        foreach (var file in dialog.FileNames)
        {
            try
            {
                var id = PkgInstaller.ContentId(file);
                // The content id must contain one of the regional title ids.
                if (!GameTitles.Any(title => id.Contains(title)))
                {
                    lines.Add(Path.GetFileName(file) + ": not a ModNation Racers package (" + id + ").");
                    continue;
                }
                // Reading the package runs off the UI thread; a package without licenses is sent
                // to the Mods page instead.
                if (!await Task.Run(() => PkgInstaller.IsDlc(file)))
                {
                    lines.Add(Path.GetFileName(file) + ": not DLC (no licenses); a mod package goes in with Import on the Mods page.");
                    continue;
                }
                PkgStatus.Text = "Installing " + id + "...";
                var result = await Task.Run(() => PkgInstaller.Install(file, Paths.Hdd0, false, true));
                // A file count of 0 is reported as already installed.
                lines.Add(result.ContentId + ": " + (result.Files > 0 ? $"{result.Files} file(s) added" : "already installed") + ".");
            }
            catch (Exception error)
            {
                // A failing file adds its error line and the loop goes on with the rest.
                lines.Add(Path.GetFileName(file) + ": " + error.Message);
            }
        }
        // One line per chosen file, shown together once every file has been tried.
        PkgStatus.Text = string.Join("\n", lines);
    }

    private void Busy(bool on)
    {
        if (on)
        {
            cts = new CancellationTokenSource();
        }
        else
        {
            cts?.Dispose();
            cts = null;
        }
        // Only the Check button is toggled here; callers disable Apply themselves, and a
        // successful check turns it back on.
        CheckButton.IsEnabled = !on;
        CancelButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on) Bar.Value = 0;
    }
}
