using System.Windows;
using System.Windows.Media;
using MNRLauncher.Core;

namespace MNRLauncher;

/// <summary>
/// The start: the saved theme's brushes, then the main window. Started as
/// <c>MNRLauncher --shots FOLDER</c> it captures every page into FOLDER once the window has
/// loaded, then closes.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Themes.Apply(Settings.Load().Theme);
        var window = new MainWindow { Title = "MNR Launcher", Width = 1180, Height = 760, Foreground = Brushes.WhiteSmoke };
        window.SetResourceReference(Window.BackgroundProperty, "Bg");
        int shots = Array.IndexOf(e.Args, "--shots");
        if (shots >= 0 && shots + 1 < e.Args.Length)
            window.Loaded += (_, _) => { window.SaveShots(e.Args[shots + 1]); Shutdown(); };
        MainWindow = window;
        window.Show();
    }
}
