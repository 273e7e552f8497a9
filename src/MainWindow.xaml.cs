/*
 * The launcher's main window: the constructor loads settings, runs one-time repairs, builds a
 * table of page factories keyed by navigation radio buttons, and selects Play or Setup depending
 * on whether game setup is complete. Checking a navigation button creates its page through the
 * factory the first time, caches it, refreshes it if it implements IRefresh, and shows it. A
 * static reference to the window lets SetupChanged refresh an already built Play page from
 * elsewhere. After loading, a quiet update check may reveal an update notice, and a screenshot
 * routine can render every page and tab to numbered PNG files.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MNRLauncher.Core;
using MNRLauncher.Pages;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace MNRLauncher;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Static so other code reads the same settings; the constructor replaces this default instance
    /// with the loaded one.
    /// </summary>
    public static Settings Settings { get; private set; } = new();
    /// <summary>
    /// Factories rather than instances, so a page is only constructed when its button is first
    /// checked; it stays null until late in the constructor, which Nav_Checked relies on.
    /// </summary>
    private readonly Dictionary<RadioButton, Func<UserControl>> pages;

    /// <summary>
    /// The setup state changed. Refresh the Play page if it has been made.
    /// </summary>
    public static void SetupChanged()
    {
        // current is only set at the end of the constructor, so calls made before a window exists
        // do nothing.
        if (current == null) return;
        foreach (var control in current.made.Values)
            if (control is PlayPage play) play.Refresh();
    }

    /// <summary>
    /// Pages built so far, one per navigation button, reused on later visits so each page keeps its
    /// state.
    /// </summary>
    private readonly Dictionary<RadioButton, UserControl> made = new();
    private static MainWindow? current;

    public MainWindow()
    {
        InitializeComponent();
        Paths.EnsureFolders();
        Settings = Settings.Load();
        Accounts.Migrate(Settings);
        // Replace thumbnails that older versions saved too small.
        try { CreationInstaller.FixSmallThumbnails(); } catch { }
        // Restore names that older versions cut short.
        try { CreationInstaller.FixCutNames(); } catch { }
        // Clear the compressed composite cache once.
        if (Settings.CompositeCacheReset < 1)
        {
            // If any step throws, CompositeCacheReset stays below 1 and the cleanup is tried again
            // on the next start.
            try
            {
                string p = Path.Combine(Paths.InstalledUsrdir, "DATA", "COMPOSITES", "LOCAL_2", "COMPRESSED");
                // Only files directly inside the folder are deleted; subfolders are left in place.
                if (Directory.Exists(p)) foreach (string f in Directory.GetFiles(p)) File.Delete(f);
                Settings.CompositeCacheReset = 1;
                Settings.Save();
            }
            catch { }
        }
        Version.Text = "Launcher " + LauncherVersion + "\n" + Paths.Root;
        pages = new()
        {
            [NavPlay] = () => new PlayPage(),
            [NavCreations] = () => new TabsPage(("Browse online", () => new BrowsePage()),
                                                ("Installed and mine", () => new CreationsPage())),
            [NavMods] = () => new ModsPage(),
            [NavProfiles] = () => new TabsPage(("Accounts", () => new AccountsPage()),
                                               ("Save profiles", () => new SavesPage())),
            [NavSettings] = () => new TabsPage(("Game", () => new GameSettings()),
                                               ("Graphics", () => new GraphicsSettings()),
                                               ("Audio and voice", () => new AudioSettings()),
                                               ("Controls", () => new ControlsPage()),
                                               ("Online", () => new OnlineSettings()),
                                               ("Appearance", () => new AppearanceSettings()),
                                               ("Advanced", () => new AdvancedSettings())),
            [NavUpdate] = () => new UpdatePage(),
        };
        // The setup page is added after the initializer and its button is made visible.
        pages[NavSetup] = () => new SetupPage();
        NavSetup.Visibility = Visibility.Visible;
        current = this;

        Updater.CleanUpOldLauncher();
        // Checking a button raises Nav_Checked; pages is assigned by now, so the first page is
        // built and shown here.
        if (GameSetup.Complete) NavPlay.IsChecked = true; else NavSetup.IsChecked = true;
        // Saving on close keeps changes made during the session, including the release data stored
        // by the update check.
        Closing += (_, _) => Settings.Save();
        // The check starts only once the window has loaded; its errors are caught inside, so none
        // reach the event.
        Loaded += async (_, _) => await CheckForUpdatesQuietly();
    }

    /// <summary>
    /// The launcher's version, read from its informational version without build metadata,
    /// or else from the assembly version.
    /// </summary>
    public static string LauncherVersion
    {
        get
        {
            var assembly = typeof(MainWindow).Assembly;
            string? v = (System.Attribute.GetCustomAttribute(assembly,
                typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion;
            if (!string.IsNullOrEmpty(v))
            {
                // The text from the plus sign onward is dropped, so "1.4.2+abc" becomes "1.4.2"; a
                // plus at index 0 keeps the whole string.
                int plus = v.IndexOf('+');
                return plus > 0 ? v[..plus] : v;
            }
            // Falls back to the assembly version, or "?" if that is missing too.
            return assembly.GetName().Version?.ToString() ?? "?";
        }
    }

    /// <summary>
    /// At startup, look once at whether an update is waiting, so the navigation can say so.
    /// </summary>
    private async Task CheckForUpdatesQuietly()
    {
        var account = Updater.LoadAccount();
        // No network request is made unless the update account is ready and the game is installed.
        if (!account.Ready || !Paths.Installed) return;
        try
        {
            var manifest = await Updater.FetchManifest(account);
            string root = Paths.Root;
            // The manifest data is saved before the comparisons below, so it is kept even if they
            // throw.
            Settings.LatestRelease = manifest.Version;
            Settings.LatestNotes = manifest.Notes;
            Settings.Save();
            // If the Play page is open, refresh it.
            if (made.TryGetValue(NavPlay, out var playControl) && playControl is PlayPage play
                && NavPlay.IsChecked == true)
            {
                play.Refresh();
            }
            // Use the installed release if it is known; otherwise compare the files.
            string? installed = Updater.InstalledRelease(root);
            // The slow checks run on the thread pool; each await resumes on the UI thread, so the
            // notice controls below are set from the right thread.
            bool launcherUpdate = await Task.Run(() => Updater.LauncherOutdated(manifest));
            // With a recorded release, any version mismatch counts as a game update; without one,
            // the file comparison counts as an update when it returns at least one pack.
            bool gameUpdate = installed != null
                ? installed != manifest.Version
                : (await Task.Run(() => Updater.Compare(root, manifest))).Packs.Count > 0;
            if (!gameUpdate && !launcherUpdate) return;
            // For example, if only the launcher is outdated, the tooltip reads "New launcher:
            // release" followed by the manifest version.
            string what = gameUpdate && launcherUpdate ? "game and launcher" : launcherUpdate ? "launcher" : "game";
            UpdateNotice.Content = "Update available";
            UpdateNotice.ToolTip = $"New {what}: release {manifest.Version}"
                + (manifest.Notes.Length > 0 ? "\n" + manifest.Notes : "");
            UpdateNotice.Visibility = Visibility.Visible;
        }
        catch { }
    }

    private void UpdateNotice_Click(object sender, RoutedEventArgs e)
    {
        // Checking the button runs Nav_Checked, which builds the page if needed, so the lookup
        // below finds it.
        NavUpdate.IsChecked = true;
        if (made.TryGetValue(NavUpdate, out var control) && control is UpdatePage page)
            page.CheckNow();
    }

    // ------------------------------------------------------------------ screenshots
    // Captures every page (tabs included) to a folder.

    private struct ShotState
    {
        /// <summary>
        /// Folder that receives the PNG files.
        /// </summary>
        public string folder;
        /// <summary>
        /// Running counter used as the file name prefix; passed by ref so each capture's increment
        /// carries over to the next.
        /// </summary>
        public int n;
    }

    /// <summary>
    /// Invoking an empty action at ApplicationIdle priority blocks until the dispatcher has handled
    /// higher-priority work such as layout and rendering.
    /// </summary>
    private void PumpDispatcher() =>
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    private void Capture(string name, ref ShotState shots)
    {
        PumpDispatcher();      // let the dispatcher draw before measuring
        UpdateLayout();
        PumpDispatcher();      // and measure after that draw
        // Rendering at 96 DPI makes the bitmap's pixel size equal the content's size in
        // device-independent units.
        var content = (FrameworkElement)Content;
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)content.ActualWidth, (int)content.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(content);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The two-digit prefix keeps files in capture order; for example, the third capture of a
        // page named Play is "02_Play.png".
        using var fs = File.Create(Path.Combine(shots.folder, $"{shots.n++:00}_{name}.png"));
        enc.Save(fs);
    }

    private void Wait(int ms)   // pump the dispatcher for at least ms
    {
        var stop = DateTime.Now.AddMilliseconds(ms);
        // Sleeps 50 ms between pumps, so the window keeps processing messages while the UI thread
        // waits.
        while (DateTime.Now < stop) { PumpDispatcher(); Thread.Sleep(50); }
    }

    public void SaveShots(string folder)
    {
        var shots = new ShotState { folder = folder };
        Directory.CreateDirectory(shots.folder);
        // Record the themes, some resource values and the sources of the merged dictionaries.
        File.WriteAllText(Path.Combine(shots.folder, "theme.txt"),
            $"app theme {ApplicationThemeManager.GetAppTheme()}, system {ApplicationThemeManager.GetSystemTheme()}\n" +
            $"window bg {Background}, Bg {TryFindResource("Bg")}, ApplicationBackgroundBrush {TryFindResource("ApplicationBackgroundBrush")}, TextFillColorPrimaryBrush {TryFindResource("TextFillColorPrimaryBrush")}\n" +
            string.Join("\n", Application.Current.Resources.MergedDictionaries.Select(d =>
                d.GetType().Name + " " + d.Source + " / " + string.Join(", ", d.MergedDictionaries.Select(x => x.Source)))));
        shots.n = 0;
        foreach (var pair in pages)
        {
            // Checking the button builds the page through Nav_Checked, so made has an entry for it
            // on the next line.
            pair.Key.IsChecked = true;
            if (made[pair.Key] is TabsPage tabs)
            {
                for (int i = 0; i < tabs.Count; i++)
                {
                    tabs.Select(i);
                    if (tabs.Current is BrowsePage b)
                    {
                        // Waits up to 100 times 100 ms, about ten seconds, for the online list to
                        // fill, then selects the first item and allows three seconds for it to
                        // display.
                        for (int t = 0; t < 100 && b.List.Items.Count == 0; t++) Wait(100);
                        b.List.SelectedIndex = 0;
                        Wait(3000);
                    }
                    // Tab captures are named by the button's content and the tab index, such as
                    // "Settings_2".
                    Capture($"{pair.Key.Content}_{i}", ref shots);
                }
            }
            else Capture($"{pair.Key.Content}", ref shots);
        }
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        var nav = (RadioButton)sender;
        if (pages == null) return;          // during InitializeComponent
        if (!made.TryGetValue(nav, out var control))
            made[nav] = control = pages[nav]();
        // Refresh runs on every visit, including the first, right after construction.
        if (control is IRefresh r) r.Refresh();
        Page.Content = control;
    }
}
