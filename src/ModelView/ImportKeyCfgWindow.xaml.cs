/*
 * Lets the user pick one key setup, either from their saved list or from a preset category tab,
 * and copies it onto the key given to the constructor. The constructor fills the saved list and
 * builds one tab per preset subfolder. Every preset tab's ListView shares one selection handler,
 * and a map from each ListView to its helper tells the dialog which category the chosen index
 * belongs to. A selection in any list clears the other lists' highlight and resets the other
 * area's index to -1, so Import_Click sees at most one valid source, the one shown selected.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using ObdaRia.Model;
using ObdaRia.utilities;
using System.Windows.Media.Imaging;

namespace ObdaRia.ModelView;

public partial class ImportKeyCfgWindow : Window
{
    /// <summary>
    /// Row view model bound by PresetItemTemplate through Title and ImageData. Idx keeps the item's
    /// position in the list it was built from, so it stays correct after the duplicate filter
    /// removes earlier rows.
    /// </summary>
    public class CfgItem
    {
        private string _Title;
        private BitmapImage _ImageData;
        public int Idx;

        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
            }
        }

        public BitmapImage ImageData
        {
            get
            {
                return _ImageData;
            }
            set
            {
                _ImageData = value;
            }
        }
    }

    /// <summary>
    /// DevId, ProfileId and KeyId name the key that an import writes to, and they are only passed
    /// through to CopyTo.
    /// </summary>
    private string DevId;

    private int ProfileId;

    private int KeyId;

    private MyCfgHelper Cm;
    private PresetsCfgHelper Pcm;
    private PresetsCfgHelper officeHelper;
    private PresetsCfgHelper photoshopHelper;
    private PresetsCfgHelper davinciHelper;
    private PresetsCfgHelper obsHelper;
    private PresetsCfgHelper navigationHelper;
    private PresetsCfgHelper othersHelper;

    private int SelectedCfgIdx = -1;
    private int SelectedPresetsCfgIdx = -1;

    /// <summary>
    /// Links each dynamically built preset ListView to the helper that produced its rows, so a
    /// selection can be resolved back to its category.
    /// </summary>
    private System.Collections.Generic.Dictionary<ListView, PresetsCfgHelper> _listViewHelperMap = new System.Collections.Generic.Dictionary<ListView, PresetsCfgHelper>();

    public ImportKeyCfgWindow(string dev_id, int profile_Id, int key_id)
    {
        InitializeComponent();
        DevId = dev_id;
        ProfileId = profile_Id;
        KeyId = key_id;
        Cm = new MyCfgHelper();
        try
        {
            ResourceManager resourceManager = new ResourceManager("ObdaRia.Properties.Resource", Assembly.GetExecutingAssembly());
            // GetString returns null for a missing entry and can throw when the resource set is
            // absent, so both cases fall back to the English label.
            ui_filter_duplicates.Content = resourceManager.GetString("HideDuplicatePresetNames") ?? "Hide Duplicated";
        }
        catch
        {
            ui_filter_duplicates.Content = "Hide Duplicated";
        }

        UpdateMyCfgListView();
        UpdatePresetsCfgListView();
    }

    private BitmapImage LoadImage(string filename)
    {
        return new BitmapImage(new System.Uri("pack://application:,,,/" + filename));
    }

    /// <summary>
    /// Returns null for a missing, empty or undecodable path, so the caller shows the tab name
    /// alone. The bytes are copied into memory and decoded with OnLoad caching, so the file is not
    /// held open once EndInit returns. Freeze makes the bitmap read-only.
    /// </summary>
    private static BitmapSource? LoadBitmapFromFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return null;
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(filePath));
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine($"import for {DevId}.{ProfileId}.{KeyId} my={SelectedCfgIdx} preset={SelectedPresetsCfgIdx}");
        // A saved-list choice wins over a preset choice. Because the selection handlers clear the
        // other index, normally only one branch can apply. If neither index is set, the dialog
        // just closes.
        if (SelectedCfgIdx >= 0)
        {
            Cm.CopyTo(DevId, ProfileId, KeyId, SelectedCfgIdx);
        }
        else if (SelectedPresetsCfgIdx >= 0)
        {
            // Pcm is the helper of the tab whose list was last clicked, so the index is read from
            // the same category it was chosen in.
            Pcm.CopyTo(DevId, ProfileId, KeyId, SelectedPresetsCfgIdx);
        }
        Close();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine($"export idx ={SelectedCfgIdx}");
        // Export applies only to the saved list, and only while one of its rows is the current
        // choice.
        if (SelectedCfgIdx >= 0)
        {
            Cm.Export(SelectedCfgIdx);
        }
    }

    private void EnableImport()
    {
        ui_import.IsEnabled = true;
    }

    private void Cfg_Selected(object sender, RoutedEventArgs e)
    {
        // SelectedIndex is the display position (possibly filtered); we need
        // the original index into MyCfgHelper.
        var item = ui_key_cfg_list.SelectedItem as CfgItem;
        if (item != null)
        {
            // The handlers these clears raise run before this choice is recorded below.
            foreach (ListView presetList in _listViewHelperMap.Keys)
            {
                presetList.SelectedIndex = -1;
            }
        }
        // When the selection is cleared (for example after the list is rebuilt), SelectedItem is
        // null and SelectedIndex is -1, so the stored index also becomes -1.
        SelectedCfgIdx = item != null ? item.Idx : ui_key_cfg_list.SelectedIndex;
        System.Diagnostics.Trace.WriteLine($"Cfg_Selected displayIdx={ui_key_cfg_list.SelectedIndex} originalIdx={SelectedCfgIdx}");
        SelectedPresetsCfgIdx = -1;
        EnableImport();
    }

    private void Presets_Cfg_Selected(object sender, RoutedEventArgs e)
    {
        if (sender is ListView listView)
        {
            var item = listView.SelectedItem as CfgItem;
            if (item != null)
            {
                // The handlers these clears raise run before this choice is recorded below.
                ui_key_cfg_list.SelectedIndex = -1;
                foreach (ListView presetList in _listViewHelperMap.Keys)
                {
                    if (presetList != listView)
                    {
                        presetList.SelectedIndex = -1;
                    }
                }
            }
            // The same rule as the saved list applies: Idx is the position in the category's own
            // list, not the display position.
            SelectedPresetsCfgIdx = item != null ? item.Idx : listView.SelectedIndex;
            System.Diagnostics.Trace.WriteLine($"Preset_Selected displayIdx={listView.SelectedIndex} originalIdx={SelectedPresetsCfgIdx}");
            SelectedCfgIdx = -1;
            
            if (_listViewHelperMap.TryGetValue(listView, out var helper))
            {
                // Pcm is switched together with the index, so a later Import copies from the tab
                // the user actually clicked.
                Pcm = helper;
            }
            EnableImport();
        }
    }

    private void PresetManagement_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SetPresetsLibPath();
        if (dlg.ShowDialog() == true)
        {
            // Rebuilds every tab only when the library dialog reports success, because its changes
            // may add, remove or rename category folders.
            UpdatePresetsCfgListView();
        }
    }

    private void FilterDuplicates_Changed(object sender, RoutedEventArgs e)
    {
        UpdateMyCfgListView();
    }

    private void UpdateMyCfgListView()
    {
        // Rows are built before any filtering so each Idx records its position in the full list.
        var cfgs = Cm.GetCfgs().Select((c, i) => new CfgItem
        {
            Title = c.Title,
            ImageData = c.IconBitmap,
            Idx = i
        }).ToList();
        // The null-conditional treats a checkbox that does not exist yet as unchecked.
        if (ui_filter_duplicates?.IsChecked == true && cfgs.Count > 0)
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for a title it has already seen (ignoring case), so the
            // first occurrence is kept. For example, titles Copy(0), copy(1), Paste(2) are shown
            // as Copy(0) and Paste(2).
            cfgs = cfgs.Where(x => seen.Add(x.Title)).ToList();
        }
        ui_key_cfg_list.ItemsSource = cfgs;
    }

    private void UpdatePresetsCfgListView()
    {
        // Create presets directory if not exists
        string presetsDir = System.IO.Path.Combine(ObdaRia.Communication.Utilities.GetExecutableDir(), "presets");
        if (!System.IO.Directory.Exists(presetsDir))
        {
            System.IO.Directory.CreateDirectory(presetsDir);
        }

        // The tabs and the map are cleared together so that no list view left over from a previous
        // scan still resolves to a helper, and a preset chosen in them is no longer imported.
        ui_presets_tabcontrol.Items.Clear();
        _listViewHelperMap.Clear();
        SelectedPresetsCfgIdx = -1;
        Pcm = null;
        officeHelper = null;
        photoshopHelper = null;
        davinciHelper = null;
        obsHelper = null;
        navigationHelper = null;
        othersHelper = null;

        if (System.IO.Directory.Exists(presetsDir))
        {
            var subDirs = System.IO.Directory.GetDirectories(presetsDir);
            string[] preferred = { "office", "photoshop", "davinci", "obs", "navigation", "others" };
            var sortedNames = subDirs.Select(d => System.IO.Path.GetFileName(d)).ToList();
            // Known category names come first, in the order of the preferred array, and all other
            // names follow alphabetically, ignoring case. For example, Zoom, OBS, audio and office
            // sort as office, OBS, audio, Zoom.
            sortedNames.Sort((a, b) =>
            {
                int ia = Array.IndexOf(preferred, a.ToLower());
                int ib = Array.IndexOf(preferred, b.ToLower());
                if (ia >= 0 && ib >= 0) return ia.CompareTo(ib);
                if (ia >= 0) return -1;
                if (ib >= 0) return 1;
                return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
            });

            foreach (var dirName in sortedNames)
            {
                var tempHelper = new PresetsCfgHelper(presetsDir, dirName);
                var cfgList = tempHelper.GetCfgs().Select((c, i) => new CfgItem
                {
                    Title = c.Title,
                    ImageData = c.IconBitmap,
                    Idx = i
                }).ToList();
                
                // A folder with no entries gets no tab.
                if (cfgList != null && cfgList.Count > 0)
                {
                    var listView = new ListView();
                    // WPF only accepts identifier-like values for Name, so every character that is
                    // not a letter or digit becomes an underscore. For example, "Photo Shop-2"
                    // becomes ui_presets_photo_shop_2.
                    string safeName = new string(dirName.ToLower().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
                    listView.Name = "ui_presets_" + safeName;
                    listView.HorizontalAlignment = HorizontalAlignment.Center;
                    listView.VerticalAlignment = VerticalAlignment.Top;
                    listView.SelectionMode = SelectionMode.Single;
                    // All preset lists share this handler, which relies on _listViewHelperMap to
                    // tell them apart.
                    listView.SelectionChanged += Presets_Cfg_Selected;
                    
                    var panelTemplate = (ItemsPanelTemplate)this.FindResource("PresetsItemsPanelTemplate");
                    listView.ItemsPanel = panelTemplate;
                    listView.ItemTemplate = (DataTemplate)this.FindResource("PresetItemTemplate");
                    listView.ItemsSource = cfgList;

                    // Build tab header: icon (if present) + directory name
                    var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
                    string dirPath = System.IO.Path.Combine(presetsDir, dirName);
                    string? iconPath = null;
                    string pngPath = System.IO.Path.Combine(dirPath, "icon.png");
                    string jpgPath = System.IO.Path.Combine(dirPath, "icon.jpg");
                    // icon.png is used in preference to icon.jpg when both exist.
                    if (System.IO.File.Exists(pngPath)) iconPath = pngPath;
                    else if (System.IO.File.Exists(jpgPath)) iconPath = jpgPath;
                    if (iconPath != null)
                    {
                        var bmp = LoadBitmapFromFile(iconPath);
                        if (bmp != null)
                        {
                            var iconImg = new Image
                            {
                                Source = bmp,
                                Width = 24,
                                Height = 24,
                                Margin = new Thickness(0, 0, 6, 0),
                                Stretch = System.Windows.Media.Stretch.Uniform
                            };
                            // Inserting at index 0 places the icon to the left of the name text,
                            // which is added afterwards.
                            headerPanel.Children.Insert(0, iconImg);
                        }
                    }
                    headerPanel.Children.Add(new TextBlock { Text = dirName, VerticalAlignment = VerticalAlignment.Center });
                    var tabItem = new TabItem { Header = headerPanel };
                    tabItem.Content = listView;
                    ui_presets_tabcontrol.Items.Add(tabItem);

                    _listViewHelperMap[listView] = tempHelper;

                    // Remember the helpers of the well-known preset categories
                    switch (dirName.ToLower())
                    {
                        case "office": officeHelper = tempHelper; break;
                        case "photoshop": photoshopHelper = tempHelper; break;
                        case "davinci": davinciHelper = tempHelper; break;
                        case "obs": obsHelper = tempHelper; break;
                        case "navigation": navigationHelper = tempHelper; break;
                        case "others": othersHelper = tempHelper; break;
                    }
                }
            }
        }
    }
}
