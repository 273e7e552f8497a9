/*
 * Drives the game setup page. Pickers fill three source boxes, and the Set up and Rebuild handlers
 * await the GameSetup steps in a fixed order while streaming progress and log lines back. The cts
 * field also serves as the busy flag: Busy(true) creates it before a run and Busy(false) disposes
 * and clears it. While it is set, Refresh leaves the page alone, and Cancel only acts when it is
 * set. Report and AddLog post their work through Dispatcher.BeginInvoke, so GameSetup steps can
 * call them from worker threads.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MNRLauncher.Core;

namespace MNRLauncher.Pages;

public partial class SetupPage : UserControl, IRefresh
{
    /// <summary>
    /// This is non-null only between Busy(true) and Busy(false), which is why the handlers can use
    /// cts! after calling Busy(true).
    /// </summary>
    private CancellationTokenSource? cts;

    public SetupPage() => InitializeComponent();

    public void Refresh()
    {
        if (cts != null) return;       // don't flip the buttons while a run is going
        DiscState.Text = GameSetup.DiscDone   ? "✓ The disc files are copied." : "Not set up yet.";
        UpdateState.Text = GameSetup.UpdateDone ? "✓ The 1.11 update is installed." : "Not installed yet.";
        VoiceState.Text = GameSetup.VoiceReady ? "✓ Found: voice chat will work." : "Not found (the game still runs; voice chat stays off until a system update file is given).";
        SetupButton.Content = GameSetup.Complete ? "Set up (everything is ready)" : "Set up";
        RebuildButton.IsEnabled = GameSetup.DiscDone && GameSetup.UpdateDone;
        Status.Text = GameSetup.Complete ? "The game is ready to play." : "";
    }

    private void PickIso_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Disc images (*.iso)|*.iso|All files|*.*", Title = "Your ModNation Racers disc image" };
        if (dlg.ShowDialog() == true) DiscSource.Text = dlg.FileName;
    }

    private void PickDiscFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "The game folder from your disc dump (containing PS3_GAME)" };
        if (dlg.ShowDialog() == true) DiscSource.Text = dlg.FolderName;
    }

    private void PickPkg_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PS3 packages (*.pkg)|*.pkg", Title = "The ModNation Racers 1.11 update package" };
        if (dlg.ShowDialog() == true) UpdateSource.Text = dlg.FileName;
    }

    private void PickPup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PS3 system update (PS3UPDAT.PUP)|*.PUP|All files|*.*", Title = "A PS3 system update file" };
        if (dlg.ShowDialog() == true) PupSource.Text = dlg.FileName;
    }

    /// <summary>
    /// A negative fraction switches the bar to indeterminate and leaves its value unchanged.
    /// Otherwise the fraction is clamped to 0..1 and scaled by 1000, so 0.25 sets Value to 250 and
    /// 1.4 sets it to 1000.
    /// </summary>
    private void Report(string text, double fraction)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Status.Text = text;
            Bar.IsIndeterminate = fraction < 0;
            if (fraction >= 0) Bar.Value = 1000.0 * Math.Clamp(fraction, 0, 1);
        });
    }

    /// <summary>
    /// A newline is added only when the log already has text, so the first line has no leading
    /// blank line.
    /// </summary>
    private void AddLog(string line) => Dispatcher.BeginInvoke(() => Log.Text = (Log.Text.Length > 0 ? Log.Text + "\n" : "") + line);

    private async void Setup_Click(object sender, RoutedEventArgs e)
    {
        if (GameRunner.IsRunning) { Status.Text = "Close the game first."; return; }
        var disc = DiscSource.Text.Trim();
        var pkg = UpdateSource.Text.Trim();
        var pup = PupSource.Text.Trim();
        // A source is demanded only for a step that is not yet done, so a rerun after a partial
        // setup can leave the finished step's box empty.
        if (!GameSetup.DiscDone && disc.Length == 0) { Status.Text = "Pick your disc image or game folder first (1)."; return; }
        if (!GameSetup.UpdateDone && pkg.Length == 0) { Status.Text = "Pick your 1.11 update package first (2)."; return; }
        // The total of 21474836480 bytes, less what is already in place, must fit in free space.
        // With 5,000,000,000 bytes present, 16,474,836,480 must be free. The message prints the
        // full total as 21474836480 / 1e9 formatted to 21.
        if (!GameSetup.Complete && GameSetup.FreeBytes() < 21474836480L - GameSetup.BytesAlreadyThere())
        {
            Status.Text = string.Format("Not enough free space on this drive: about {0:0} GB is needed (Install folder on the Updates page).", 21474836480L / 1e9);
            return;
        }
        Busy(true);
        Log.Text = "";
        string? error = null;
        try
        {
            // The system update copy runs on a worker thread. The steps after it are awaited one
            // at a time, and a cancel or exception stops the chain at the current step.
            if (pup.Length > 0) { await Task.Run(() => GameSetup.UseSystemUpdate(pup)); AddLog("System update file copied (voice chat)."); }
            if (!GameSetup.RuntimePresent)
            {
                await GameSetup.FetchRuntime(Report, cts!.Token);
                AddLog("PC runtime downloaded.");
            }
            await GameSetup.InstallDisc(disc, Report, cts!.Token);
            AddLog("Disc files copied.");
            await GameSetup.InstallUpdate(pkg, Report, cts!.Token);
            AddLog("1.11 update installed.");
            await GameSetup.EnsureTools(Report, cts!.Token);
            AddLog("Compiler ready.");
            // The build is skipped once done; Rebuild is the path that forces it again.
            if (!GameSetup.BuildDone) await GameSetup.Build(Report, AddLog, cts!.Token);
            Report("The game is ready to play.", 1);
        }
        catch (OperationCanceledException) { error = "Cancelled. Set up continues where it stopped."; }
        catch (Exception ex) { error = ex.Message; }
        finally
        {
            // Busy(false) must come before Refresh, because Refresh returns early while cts is
            // still set. SetupChanged is called whether the run succeeded or not.
            Busy(false);
            Refresh();
            // Refresh clears the status unless everything is complete, so a failed or cancelled run's
            // message is set again after it.
            if (error != null) Status.Text = error;
            MainWindow.SetupChanged();
        }
    }

    private async void Rebuild_Click(object sender, RoutedEventArgs e)
    {
        if (GameRunner.IsRunning) { Status.Text = "Close the game first."; return; }
        Busy(true);
        Log.Text = "";
        string? error = null;
        try
        {
            await GameSetup.EnsureTools(Report, cts!.Token);
            // The old executable is removed before building. An IOException, such as a locked
            // file, is ignored, and the build still runs.
            try { File.Delete(Paths.GameExe); } catch (IOException) { }
            await GameSetup.Build(Report, AddLog, cts!.Token);
        }
        catch (OperationCanceledException) { error = "Cancelled."; }
        catch (Exception ex) { error = ex.Message; }
        finally { Busy(false); Refresh(); if (error != null) Status.Text = error; MainWindow.SetupChanged(); }
    }

    /// <summary>
    /// When no run is active, cts is null and this does nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => cts?.Cancel();

    private void Busy(bool on)
    {
        if (on) cts = new CancellationTokenSource();
        else { cts?.Dispose(); cts = null; }
        SetupButton.IsEnabled = RebuildButton.IsEnabled = !on;
        CancelButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The bar starts indeterminate at 0 until a Report call with a non-negative fraction
        // arrives.
        if (on) { Bar.Value = 0; Bar.IsIndeterminate = true; }
    }
}
