/*
 * Shows the creations that CreationStore.Scan finds and lets the user export the selected one to a
 * .mnrcreation file, import several files, check them, or open their folder in Explorer. Refresh
 * rebuilds the list and shows the Empty placeholder when nothing is found. Import and Check both
 * finish with Refresh, so the list shows whatever they changed on disk.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MNRLauncher.Core;
using Microsoft.Win32;

namespace MNRLauncher.Pages
{
    public partial class CreationsPage : UserControl, IRefresh
    {
        public CreationsPage() => InitializeComponent();

        public void Refresh()
        {
            var list = CreationStore.Scan();
            List.ItemsSource = list;
            Empty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a selected Creation. With nothing selected, the click does nothing.
            if (List.SelectedItem is not Creation c) return;
            var dlg = new SaveFileDialog { Filter = "ModNation creation (*.mnrcreation)|*.mnrcreation",
                                           FileName = ModManager.SafeName(c.Name) + ".mnrcreation" };
            if (dlg.ShowDialog() != true) return;

            // A null answer from the prompt becomes an empty description, so the export still goes
            // ahead without one.
            string desc = Prompt.Ask("Export", "Description (optional):", "", true) ?? "";
            try
            {
                // Any exception from the store is shown in an error box, and the page is left as
                // it was.
                CreationStore.Export(c, dlg.FileName, Accounts.ExportName(MainWindow.Settings), desc);
                MessageBox.Show($"Saved {Path.GetFileName(dlg.FileName)}. Anyone can import it in their launcher.",
                                "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "ModNation creations (*.mnrcreation)|*.mnrcreation",
                Multiselect = true,
            };
            if (dlg.ShowDialog() != true) return;

            foreach (var file in dlg.FileNames)
            {
                // Each file gets its own try, so a failing file is reported by name and the
                // remaining files are still imported.
                try
                {
                    // The box lists at most the first 6 clashing names but reports the full count.
                    // Answering No skips only this file, and the loop moves on to the next one.
                    var clashes = CreationStore.Collisions(file);
                    if (clashes.Count > 0 &&
                        MessageBox.Show($"{Path.GetFileName(file)} would replace {clashes.Count} existing file(s):\n" +
                                        string.Join("\n", clashes.Take(6)) + "\n\nReplace them?",
                                        "Import", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        continue;

                    CreationStore.Import(file);
                }
                catch (System.Exception ex)
                { MessageBox.Show(Path.GetFileName(file) + ": " + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            // The list is refreshed once, after all files, even when every file was skipped or
            // failed.
            Refresh();
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            // Only the creation's first file is selected in Explorer, and a creation with no files
            // does nothing. The path is quoted so spaces in it don't split the argument.
            if (List.SelectedItem is Creation c && c.Files.Count > 0)
                Process.Start("explorer.exe", "/select,\"" + Path.Combine(Paths.CreationsDir, c.Files[0]) + "\"");
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            var findings = CreationInstaller.Check();
            // At most 20 findings are shown. For example, 23 findings show the first 20 followed
            // by "…and 3 more."
            MessageBox.Show(string.Join("\n\n", findings.Take(20)) + (findings.Count > 20 ? $"\n\n…and {findings.Count - 20} more." : ""),
                            "Check my creations");
            Refresh();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created if it is missing so that Explorer opens it instead of failing.
            // If it already exists, this does nothing.
            Directory.CreateDirectory(Paths.CreationsDir);
            Process.Start("explorer.exe", Paths.CreationsDir);
        }
    }
}
