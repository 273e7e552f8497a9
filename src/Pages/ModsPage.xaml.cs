/*
 * Lists the mods that ModManager.Scan finds and keeps the enabled ones, in list order, in
 * Settings.EnabledMods. The mods field holds the order shown on screen. Toggle and Move rearrange
 * it, then call SaveOrder, which writes the enabled Ids in that order and saves the settings.
 * Enabled and disabled mods form two groups: toggling moves a mod to the end of its new group, and
 * Up/Down only swap neighbours within the same group. The remaining handlers import, export,
 * create, reveal and delete mod folders, and those that change them end with Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MNRLauncher.Core;
using Microsoft.Win32;

namespace MNRLauncher.Pages
{
    public partial class ModsPage : UserControl, IRefresh
    {
        private List<Mod> mods = new();

        public ModsPage() => InitializeComponent();

        public void Refresh()
        {
            // The selection is remembered by Id because Scan returns new Mod objects. If that Id
            // is no longer found, the selection ends up empty.
            var keep = (List.SelectedItem as Mod)?.Id;
            mods = ModManager.Scan(MainWindow.Settings);
            // Clearing ItemsSource first makes the list rebind fully instead of keeping stale
            // items.
            List.ItemsSource = null;
            List.ItemsSource = mods;
            List.SelectedItem = mods.FirstOrDefault(m => m.Id == keep);
            Empty.Visibility = mods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveOrder()
        {
            // Only enabled mods are saved, in their current list order; disabled mods leave no
            // trace in the settings.
            MainWindow.Settings.EnabledMods = mods.Where(m => m.Enabled).Select(m => m.Id).ToList();
            MainWindow.Settings.Save();
        }

        private void Toggle(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox)?.DataContext is not Mod m) return;
            bool on = (sender as CheckBox).IsChecked == true;
            // If the mod already has this state, nothing is reordered or saved.
            if (m.Enabled == on) return;
            m.Enabled = on;

            // Rebuilds the list as: other enabled mods, then m if it was enabled, then other
            // disabled mods, then m if it was disabled. For example, with [A✓, B✓, C✗, D✗],
            // enabling D gives [A, B, D, C], and disabling A gives [B, C, D, A].
            mods = mods.Where(x => x.Enabled && x != m).Concat(on ? new[] { m } : Array.Empty<Mod>())
                       .Concat(mods.Where(x => !x.Enabled && x != m)).Concat(on ? Array.Empty<Mod>() : new[] { m }).ToList();
            SaveOrder();
            Refresh();
        }

        private void Move(int d)
        {
            if (List.SelectedItem is not Mod m) return;
            int i = mods.IndexOf(m), j = i + d;
            // A swap only happens with an existing neighbour in the same group. For example, Down
            // on the last enabled mod does nothing when the next one is disabled.
            if (j < 0 || j >= mods.Count || mods[j].Enabled != m.Enabled) return;
            (mods[i], mods[j]) = (mods[j], mods[i]);
            SaveOrder();
            // The list is swapped in place and a List raises no change notice, so the source is
            // reset to show the new order. The moved mod is then reselected so repeated Up/Down
            // clicks keep working.
            List.ItemsSource = null;
            List.ItemsSource = mods;
            List.SelectedItem = m;
        }

        private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
        private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog {
                Filter = "ModNation mods (*.mnrmod;*.zip;*.pkg)|*.mnrmod;*.zip;*.pkg",
                Multiselect = true,
            };
            if (dlg.ShowDialog() != true) return;
            foreach (var file in dlg.FileNames)
            {
                try
                {
                    // .pkg files are extracted into the mods folder by PkgInstaller. A message
                    // appears only when entries were left out, listing the first 15. Other
                    // extensions go to ModManager.Import.
                    if (file.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                    {
                        var res = PkgInstaller.ExtractMod(file, Paths.ModsDir);
                        if (res.Skipped.Count > 0)
                            MessageBox.Show($"Imported “{res.Name}” ({res.Files} files). Left out:\n" +
                                            string.Join("\n", res.Skipped.Take(15)) +
                                            (res.Skipped.Count > 15 ? $"\n... and {res.Skipped.Count - 15} more" : ""),
                                            "Imported package", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else ModManager.Import(file);
                }
                catch (Exception ex) { MessageBox.Show(System.IO.Path.GetFileName(file) + ": " + ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            Refresh();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Mod m) return;
            var dlg = new SaveFileDialog { Filter = "ModNation mod (*.mnrmod)|*.mnrmod",
                                           FileName = ModManager.SafeName(m.DisplayName) + ".mnrmod" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                ModManager.Export(m, dlg.FileName);
                MessageBox.Show("Saved " + Path.GetFileName(dlg.FileName) + ".", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            string? name = Prompt.Ask("New mod", "Name of the mod:", "My mod", false);
            // A cancelled or blank name creates nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            // CreateEmpty returns the new mod's folder. The list is refreshed before that folder
            // opens in Explorer.
            string dir = ModManager.CreateEmpty(name, Accounts.ExportName(MainWindow.Settings));
            Refresh();
            Process.Start("explorer.exe", dir);
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is Mod m) Process.Start("explorer.exe", m.Folder);
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(Paths.ModsDir);
            Process.Start("explorer.exe", Paths.ModsDir);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Mod m) return;
            if (MessageBox.Show($"Delete the mod “{m.DisplayName}” and its folder?\n{m.Folder}",
                    "Delete mod", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // If the folder can't be deleted, the error is shown, but the Id is still removed from
            // EnabledMods and the settings saved. Remove does nothing when the Id wasn't enabled.
            try { Directory.Delete(m.Folder, true); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Delete failed"); }
            MainWindow.Settings.EnabledMods.Remove(m.Id);
            MainWindow.Settings.Save();
            Refresh();
        }
    }
}
