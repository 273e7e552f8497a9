/*
 * Prompt builds a modal text-input window in code and returns the trimmed text, or null if the
 * dialog isn't confirmed. SavesPage lists save profiles and lets the user switch, create,
 * duplicate, rename, delete, back up and open them. Actions that change the active profile's
 * folder or name first call GameRunningWarning and stop while the game runs. After each change the
 * settings are saved and Refresh reloads the list, keeping the previous selection by folder.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MNRLauncher.Core;

namespace MNRLauncher.Pages;

/// <summary>A small “new/rename” dialog with a text box.</summary>
public static class Prompt
{
    /// <summary>
    /// Enter triggers OK through IsDefault and Escape triggers Cancel through IsCancel. In
    /// multiline mode the box accepts Return, wraps text and is 90 high; otherwise a NaN height
    /// lets it size to its content.
    /// </summary>
    public static string? Ask(string title, string label, string initial = "", bool multiline = false)
    {
        var box = new TextBox
        {
            Text = initial, Margin = new Thickness(0, 8, 0, 14),
            AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 90 : double.NaN
        };
        var ok = new Button { Content = "OK", IsDefault = true, Style = (Style)Application.Current.Resources["Primary"], MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(0) };
        var win = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current.MainWindow, Background = (Brush)Application.Current.Resources["Bg"],
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Children = { new TextBlock { Text = label }, box,
                             new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                              Children = { ok, cancel } } }
            }
        };
        // Setting DialogResult to true closes the window. Cancel and the close box leave it false.
        ok.Click += (_, _) => win.DialogResult = true;
        // The text is focused and selected on load, so typing replaces the suggested name.
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // ShowDialog returns a nullable bool, and only true counts as confirmed.
        return win.ShowDialog() == true ? box.Text.Trim() : null;
    }
}

public partial class SavesPage : UserControl, IRefresh
{
    public SavesPage()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        // The previous selection is found again by folder. If that folder is gone, the active
        // profile is selected instead.
        var keep = ((Profile?)List.SelectedItem)?.Folder;
        var profiles = Profiles.List(MainWindow.Settings);
        List.ItemsSource = profiles;
        List.SelectedItem = profiles.FirstOrDefault(p => p.Folder == keep) ?? profiles.First(p => p.Active);
    }

    /// <summary>
    /// Returns true after showing the notice when the game is running, and callers then abort.
    /// </summary>
    private bool GameRunningWarning()
    {
        if (!GameRunner.IsRunning)
        {
            return false;
        }

        System.Windows.MessageBox.Show("Close the game first: it is using the current profile.",
            "Save profiles", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Profile p || GameRunningWarning())
        {
            return;
        }

        // A backup is made only when switching to another profile, not when re-selecting the
        // active one.
        if (!p.Active)
        {
            SaveBackup.Active(MainWindow.Settings, "before-switch");
        }

        MainWindow.Settings.ActiveProfile = p.Name;
        MainWindow.Settings.Save();
        Refresh();
    }

    private void New_Click(object sender, RoutedEventArgs e) => Make(null);

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the active profile is backed up. A null zip path means the
        // profile had no saves to pack.
        Profile p = List.SelectedItem as Profile ?? Profiles.Active(MainWindow.Settings);
        try
        {
            string? zip = SaveBackup.Make(p, "manual");
            System.Windows.MessageBox.Show(
                zip == null ? "“" + p.DisplayName + "” has no saves yet."
                            : "Saved " + Path.GetFileName(zip) + ".\n\nBackups are also made before updates and before " +
                              "switching profiles; the newest 10 of each profile are kept.",
                "Back up saves");
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Couldn't back up the saves");
        }
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(SaveBackup.Dir);
        System.Diagnostics.Process.Start("explorer.exe", SaveBackup.Dir);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is Profile p)
        {
            Make(p);
        }
    }

    private void Make(Profile? from)
    {
        // A new profile suggests "Fresh start". Duplicating "Race" suggests "Race copy", and
        // duplicating the default suggests "Default copy".
        string? name = Prompt.Ask(from == null ? "New profile" : "Duplicate profile", "Name of the new profile:",
            from == null ? "Fresh start" : (from.IsDefault ? "Default" : from.Name) + " copy");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            string folder = Profiles.Create(name, from);
            // The profile is created even if the user then declines or the game is running. Only
            // the switch is skipped.
            if (System.Windows.MessageBox.Show("Use “" + Path.GetFileName(folder) + "” now?", "Save profiles",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes && !GameRunningWarning())
            {
                // The active profile is set to the name of the folder that Create returned, not to
                // the typed text.
                MainWindow.Settings.ActiveProfile = Path.GetFileName(folder);
                MainWindow.Settings.Save();
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Couldn't create the profile", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Refresh runs on both success and failure, so the list shows whatever Create left on
        // disk.
        Refresh();
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        // The default profile can't be renamed or deleted, and both actions wait for the game to
        // close.
        if (List.SelectedItem is not Profile p || p.IsDefault || GameRunningWarning())
        {
            return;
        }

        string? name = Prompt.Ask("Rename profile", "New name:", p.Name);
        // An empty name, or one identical to the current name, leaves the profile untouched.
        if (string.IsNullOrWhiteSpace(name) || name == p.Name)
        {
            return;
        }

        try
        {
            Profiles.Rename(p, name, MainWindow.Settings);
            MainWindow.Settings.Save();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Rename failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Refresh();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Profile p || p.IsDefault || GameRunningWarning())
        {
            return;
        }

        // The confirmation shows the folder path so the user can see exactly which saves will be
        // removed.
        if (System.Windows.MessageBox.Show($"Delete the profile “{p.Name}” and its saves? This can't be undone.\n{p.Folder}",
                "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Profiles.Delete(p, MainWindow.Settings);
            MainWindow.Settings.Save();
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Refresh();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Profile p)
        {
            return;
        }

        // The folder is created first so that Explorer can open a profile that has no saves yet.
        Directory.CreateDirectory(p.Folder);
        System.Diagnostics.Process.Start("explorer.exe", p.Folder);
    }
}
