using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MNRLauncher.Core;

// One creation found in the game's folders, its files and its picture.
// The picture can be missing.
public class Creation
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";   // the game's menu sections: CHARACTER, VEHICLE or TRACK
    public List<string> Files { get; init; } = [];
    public string Thumbnail { get; init; }
    public string Source { get; init; } = "";
    public long Bytes { get; init; }
    public DateTime Modified { get; init; }

    public ImageSource ThumbnailImage
    {
        get
        {
            if (Thumbnail == null) return null;
            try
            {
                // Opening with ReadWrite and Delete sharing keeps this read from failing while the
                // game holds the file open.
                var image = new BitmapImage();   // the game may still be reading these
                using (var stream = new FileStream(Thumbnail, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    image.BeginInit();
                    // OnLoad decodes everything before the stream is closed at the end of the
                    // using block, so the image doesn't need the file afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    // Decoding at 144 pixels wide keeps the memory small; the height follows the
                    // aspect ratio.
                    image.DecodePixelWidth = 144;
                    image.EndInit();
                }
                // Freezing lets the image be used on a thread other than the one that made it; any
                // failure gives no picture rather than an error.
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Sizes are shown in KB with at most one decimal place, e.g. 1536 bytes shows as "1.5 KB".
    /// </summary>
    public string Summary => $"{(Source.Length > 0 ? Source + " " : "")}{Kind}  ·  {Files.Count} file{(Files.Count == 1 ? "" : "s")}  ·  {Bytes / 1024.0:0.#} KB  ·  {Modified:yyyy-MM-dd HH:mm}";
}

// Describes a creation package and the files in it.
public class CreationManifest
{
    public string Format { get; set; } = "mnrcreation";
    public int Version { get; set; } = 1;
    public string Game { get; set; } = "BCUS98167";   // serial of the game the files are from
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Files { get; set; } = [];
}
