/*
 * Adds a chosen profile layout preset to a device as a new profile. The layout comes from either
 * the System tab or the Mine tab, and the dialog previews that layout's keys. Both lists are
 * filled on Loaded. Any tab or list selection change recomputes whether Import is enabled and
 * rebuilds the preview from the selected preset's folder. Import appends a profile, copies the
 * layout into it, makes it active and closes the dialog with DialogResult true.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.utilities;
using ObdaRia.Communication;
using ObdaRia.Properties;

namespace ObdaRia.ModelView;

public partial class ImportProfilePresetsWindow : Window
{
    /// <summary>
    /// Row bound by the preview template. HasConfig is not displayed and is used only to trim
    /// trailing empty keys.
    /// </summary>
    private sealed class ProfileLayoutKeyPreviewItem
    {
        public int KeyIndex { get; set; }
        public string Name { get; set; } = "";
        public System.Windows.Media.Imaging.BitmapImage? Icon { get; set; }
        public bool HasConfig { get; set; }
    }

    private readonly Device _dev;

    public ImportProfilePresetsWindow(Device dev)
    {
        InitializeComponent();
        _dev = dev;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Nothing is selected yet, so the following refresh clears the preview.
        ui_system_list.ItemsSource = ProfileLayoutPresetScanner.ScanSystemPresets();
        ui_mine_list.ItemsSource = ProfileLayoutPresetScanner.ScanMyLayoutsFromConfigs();
        RefreshKeyPreview();
    }

    private ProfileLayoutPresetInfo? GetSelectedPresetInfo()
    {
        if (ui_tabs.SelectedIndex == 0)
            return ui_system_list.SelectedItem as ProfileLayoutPresetInfo;
        if (ui_tabs.SelectedIndex == 1)
            return ui_mine_list.SelectedItem as ProfileLayoutPresetInfo;
        return null;
    }

    private void RefreshKeyPreview()
    {
        var info = GetSelectedPresetInfo();
        if (info == null || string.IsNullOrEmpty(info.SourceDirectory) || !Directory.Exists(info.SourceDirectory))
        {
            ui_key_preview.ItemsSource = null;
            return;
        }

        var list = new List<ProfileLayoutKeyPreviewItem>();
        var dir = info.SourceDirectory;
        var exeDir = Communication.Utilities.GetExecutableDir();
        // Keys 1 through 18 are read from profile 1 files in the preset folder. Icons come from
        // app_icons/<IconDeviceId> when that id is set, and from the preset folder otherwise.
        for (var keyIndex = 1; keyIndex <= 18; keyIndex++)
        {
            var cfgFile = Path.Combine(dir, "profile_1_key_" + keyIndex + ".txt");
            var iconFile = !string.IsNullOrEmpty(info.IconDeviceId)
                ? Path.Combine(exeDir, "app_icons", info.IconDeviceId, "profile_1_key_" + keyIndex + ".png")
                : Path.Combine(dir, "profile_1_key_" + keyIndex + ".png");
            if (!File.Exists(cfgFile))
            {
                // A key without a config still gets a placeholder cell, so gaps keep their
                // numbered position.
                list.Add(new ProfileLayoutKeyPreviewItem { KeyIndex = keyIndex, Name = "—", Icon = null, HasConfig = false });
                continue;
            }

            var cfg = new Cfg("", cfgFile, iconFile);
            var name = string.IsNullOrWhiteSpace(cfg.Title) ? "—" : cfg.Title.Trim();
            list.Add(new ProfileLayoutKeyPreviewItem { KeyIndex = keyIndex, Name = name, Icon = cfg.IconBitmap, HasConfig = true });
        }

        // Only trailing keys without a config are dropped. For example, if only keys 1, 2 and 5
        // exist, cells 1 to 5 are shown (3 and 4 as placeholders) and cells 6 to 18 are removed.
        // If no key exists, the list ends up empty.
        while (list.Count > 0 && !list[list.Count - 1].HasConfig)
            list.RemoveAt(list.Count - 1);

        ui_key_preview.ItemsSource = list;
    }

    private void UiTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so this handler also runs after a list's selection changes.
        // The button state is always taken from the current tab's list.
        var list = ui_tabs.SelectedIndex == 0 ? ui_system_list : ui_mine_list;
        ui_import.IsEnabled = list.SelectedItem is ProfileLayoutPresetInfo;
        RefreshKeyPreview();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ui_import.IsEnabled = (sender as ListView)?.SelectedItem is ProfileLayoutPresetInfo;
        RefreshKeyPreview();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        ProfileLayoutPresetInfo? info = null;
        if (ui_tabs.SelectedIndex == 0)
            info = ui_system_list.SelectedItem as ProfileLayoutPresetInfo;
        else if (ui_tabs.SelectedIndex == 1)
            info = ui_mine_list.SelectedItem as ProfileLayoutPresetInfo;
        if (info == null || string.IsNullOrEmpty(info.SourceDirectory))
        {
            System.Windows.MessageBox.Show(ObdaRia.Properties.Resource.ProfilePresetsSelectFirst, ObdaRia.Properties.Resource.ImportProfilePresetsWindow, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The limit of 25 is checked before adding, so a full device is never changed.
        if (_dev.GetNumOfProfiles() >= 25)
        {
            System.Windows.MessageBox.Show(string.Format(ObdaRia.Properties.Resource.ProfilePresetsImportMaxProfiles, 25), ObdaRia.Properties.Resource.ImportProfilePresetsWindow, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (!_dev.AddProfile())
        {
            System.Windows.MessageBox.Show(ObdaRia.Properties.Resource.ProfilePresetsImportAddFailed, ObdaRia.Properties.Resource.ImportProfilePresetsWindow, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // This assumes the new profile is numbered last, so its id is the new count. For example,
        // 3 profiles become 4, and the layout is copied into profile 4.
        var newProfileid = _dev.GetNumOfProfiles();
        ProfileLayoutImporter.CopyToDevice(info.SourceDirectory, _dev.Id, newProfileid, info.IconDeviceId);

        _dev.SetActiveProfileId(newProfileid);
        System.Windows.MessageBox.Show(string.Format(ObdaRia.Properties.Resource.ProfilePresetsImportSuccess, newProfileid), ObdaRia.Properties.Resource.ImportProfilePresetsWindow, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        // Setting DialogResult tells the caller that a profile was added.
        DialogResult = true;
        Close();
    }
}
