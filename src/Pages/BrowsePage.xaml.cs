/*
 * A WPF page that lists creations from a remote server in pages of 24, filtered by type, sort
 * order and search text, and lets the user download or remove one. Load is the single fetch path:
 * it queries the api, drops results overtaken by a newer load, records which returned ids are
 * installed locally, and builds the Row objects the tiles bind to. Selecting a row fills a detail
 * card, and ShowInstalled sets its status and buttons; Download_Click and Remove_Click call it
 * again after changing what is installed. Refresh rebuilds the api from current settings but
 * starts the first load only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MNRLauncher.Core;

namespace MNRLauncher.Pages;

public partial class BrowsePage : UserControl, IRefresh
{
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(BrowsePage),
            new PropertyMetadata(3));

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    private void List_SizeChanged(object sender, SizeChangedEventArgs e) =>
        Columns = Math.Max(1, (int)((e.NewSize.Width - 20) / 200));

    private RevivalApi api = new(MainWindow.Settings);
    private int page = 1, total, loads;
    private const int PerPage = 24;
    private bool loaded;

    public BrowsePage() { InitializeComponent(); }

    public void Refresh()
    {
        // Rebuilt on each Refresh so changed settings take effect, while the loaded flag keeps the
        // first Load from running more than once.
        api = new RevivalApi(MainWindow.Settings);
        Source.Text = "Creations shared on " + new Uri(MainWindow.Settings.BrowserUrl).Host +
            " (MNR Revival). “Download to game” downloads one the way the game does, from " +
            "the server you play on (which copies it from MNR Revival first), credited to its creator.";
        if (!loaded) { loaded = true; _ = Load(); }
    }

    /// <summary>
    /// TypeBox index 0, or any index not listed, means no type filter.
    /// </summary>
    private string Type => TypeBox.SelectedIndex switch
    {
        1 => "CHARACTER",
        2 => "KART",
        3 => "TRACK",
        _ => "ANY"
    };

    private async Task Load()
    {
        // Each load is numbered; one overtaken by a later load leaves the page to it.
        int mine = ++loads;
        Message.Text = "Loading…";
        List.ItemsSource = null;
        Prev.IsEnabled = Next.IsEnabled = false;
        try
        {
            string q = Query.Text.Trim();
            SearchResult result;
            // Sort index 2 calls the most-downloaded endpoint without the query, so the text only
            // filters the rows of this one page; Total stays the server's count, so the page info
            // can report more creations than the rows shown.
            if (SortBox.SelectedIndex == 2)
            {
                result = await api.MostDownloaded(Type, page, PerPage);
                if (q.Length > 0)
                    result.Creations = result.Creations.Where(c =>
                        c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        c.Creator.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else
            {
                // Sort index 1 passes newest false; every other index except 2 asks for newest
                // first.
                result = await api.Search(q, Type, newest: SortBox.SelectedIndex != 1, page, PerPage);
            }
            // Checked after the await: if another Load started meanwhile, its results own the page
            // and these are dropped.
            if (mine != loads) return;
            total = result.Total;
            // Replaced before ItemsSource is set, because each Row's InstalledTag reads it when
            // the tiles bind; an id whose lookup throws counts as not installed.
            InstalledCache = result.Creations
                .Where(c =>
                {
                    try { return CreationDownload.Installed(c.Id) != null; }
                    catch (Exception) { return false; }
                })
                .Select(c => c.Id).ToHashSet();
            List.ItemsSource = result.Creations.Select(c => new Row
            {
                C = c,
                Thumb = Image(api.PreviewUrl(c.Id))
            }).ToList();
            // Ceiling division: a total of 50 gives (50 + 23) / 24 = 3 pages, and 0 still gives 1
            // so the buttons work out.
            int totalPages = Math.Max(1, (total + PerPage - 1) / PerPage);
            PageInfo.Text = total == 0 ? "" : $"{total:N0} creations  ·  page {page} of {totalPages:N0}";
            Message.Text = result.Creations.Count == 0 ? "Nothing found." : "";
            Prev.IsEnabled = page > 1;
            Next.IsEnabled = page < totalPages;
        }
        catch (Exception ex)
        {
            if (mine != loads) return;
            Message.Text = "Couldn't reach the server:\n" + ex.Message;
        }
    }

    /// <summary>
    /// OnLoad reads the whole image when it loads, and DecodePixelWidth 256 decodes it at that
    /// width; any failure, such as a bad URI, yields null and the tile has no picture.
    /// </summary>
    private static ImageSource? Image(string url)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(url);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 256;
            image.EndInit();
            return image;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// One tile in the list, exposing the values its template binds to.
    /// </summary>
    public class Row
    {
        public RemoteCreation C { get; init; } = new();
        public ImageSource? Thumb { get; init; }

        public bool IsTrack => C.Type == "TRACK";
        /// <summary>
        /// Track pictures fill the tile edge to edge, cropping if needed; others are shown whole
        /// inside a margin.
        /// </summary>
        public Stretch Fit => IsTrack ? Stretch.UniformToFill : Stretch.Uniform;
        public Thickness PictureMargin => IsTrack ? new Thickness(0) : new Thickness(10, 8, 10, 4);
        public string Line2 => C.TypeName + " · by " + C.Creator;

        public string Line3
        {
            get
            {
                var bits = new List<string>();
                // Parts with no data are left out, and a "0.0" rating counts as none; the date is
                // the first ten characters of CreatedAt, used only when it is that long.
                if (!string.IsNullOrEmpty(C.Rating) && C.Rating != "0.0")
                    bits.Add("★ " + C.Rating);
                if (C.Downloads != null)
                    bits.Add($"{C.Downloads.AllTime:N0} download{(C.Downloads.AllTime == 1 ? "" : "s")}");
                if (C.CreatedAt is { Length: >= 10 })
                    bits.Add(C.CreatedAt[..10]);
                return string.Join("  ·  ", bits);
            }
        }

        /// <summary>
        /// Read from the static set at binding time, so a tile changes only when the tiles are
        /// drawn again.
        /// </summary>
        public Visibility InstalledTag => InstalledCache.Contains(C.Id) ? Visibility.Visible : Visibility.Collapsed;
    }

    // Filled in as results arrive, so the next redraw of the tiles knows what's installed.
    private static HashSet<int> InstalledCache = new();

    private void Search_Click(object sender, RoutedEventArgs e) { page = 1; _ = Load(); }
    private void Query_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) { page = 1; _ = Load(); }
    }
    /// <summary>
    /// Ignored until the first load and while the control isn't loaded, so selection changes during
    /// setup don't start a load.
    /// </summary>
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (loaded && IsLoaded) { page = 1; _ = Load(); } }
    private void Prev_Click(object sender, RoutedEventArgs e) { if (page > 1) { page--; _ = Load(); } }
    /// <summary>
    /// Not bounded here; Load disables Next on the last page.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { page++; _ = Load(); }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is not Row row) { DetailCard.Visibility = Visibility.Collapsed; return; }
        RemoteCreation c = row.C;
        DetailCard.Visibility = Visibility.Visible;
        DetailImage.Source = Image(api.PreviewUrl(c.Id));
        DetailName.Text = c.Name;
        DetailSummary.Text = c.Summary;
        DetailDesc.Text = c.Description ?? "";
        DetailTags.Text = string.IsNullOrEmpty(c.Tags) ? "" : "Tags: " + c.Tags.Replace(",", ", ");
        ShowInstalled(c);
    }

    private void ShowInstalled(RemoteCreation c)
    {
        string? installed = null;
        try { installed = CreationDownload.Installed(c.Id); } catch (Exception) { }
        DetailStatus.Text = installed == null ? "" :
            "In the game, with your downloads (" + Path.GetFileName(installed)[9..] + ")";
        DownloadButton.Content = installed == null ? "Download to game" : "Download again";
        // Downloads are blocked while the game runs; the note added below says why.
        DownloadButton.IsEnabled = !GameRunner.IsRunning;
        RemoveButton.Visibility = installed == null ? Visibility.Collapsed : Visibility.Visible;
        if (GameRunner.IsRunning)
            DetailStatus.Text += (DetailStatus.Text.Length > 0 ? "\n" : "") +
                "Close the game to download: it reads its creations when it starts.";
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Row row) return;
        DownloadButton.IsEnabled = false;
        DetailStatus.Text = "Downloading…";
        try
        {
            // Progress text is written through Dispatcher.Invoke so it reaches the status line
            // from whichever thread reports it.
            await CreationDownload.Install(MainWindow.Settings, row.C.Id, text => Dispatcher.Invoke(() => DetailStatus.Text = text));
            InstalledCache.Add(row.C.Id);
            // Updates the buttons and label first; the success message then replaces the status
            // text it set.
            ShowInstalled(row.C);
            DetailStatus.Text = $"Downloaded. It's with your downloaded {row.C.TypeName.ToLowerInvariant()}s " +
                $"the next time the game starts, credited to {row.C.Creator}.";
        }
        catch (Exception ex)
        {
            DetailStatus.Text = "Download failed: " + ex.Message;
            // Re-enabled only on failure; on success ShowInstalled sets the button from the game's
            // state.
            DownloadButton.IsEnabled = true;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Row row) return;
        try
        {
            CreationDownload.Remove(row.C.Id);
            // Removed from the set as well, so the tile's installed tag is gone when the tiles are
            // drawn again.
            InstalledCache.Remove(row.C.Id);
            ShowInstalled(row.C);
            DetailStatus.Text = "Removed from the game.";
        }
        catch (Exception ex) { DetailStatus.Text = "Couldn't remove it: " + ex.Message; }
    }
}
