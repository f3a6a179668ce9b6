/*
 * Lists every configuration from MyCfgHelper.GetCfgs with its title and icon, and exports the ones
 * selected in the multi-select list. Each item carries its position in GetCfgs order as Idx, which
 * is what Export receives.
 */
using ObdaRia.Model;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// ExportKeyCfgWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ExportKeyCfgWindow : Window
    {
        /// <summary>
        /// Created in LoadData and kept so that exporting uses the helper whose list produced the
        /// indexes.
        /// </summary>
        MyCfgHelper Cm;
        public ExportKeyCfgWindow()
        {
            InitializeComponent();
            LoadData();
        }
        private void LoadData()
        {
            Cm = new MyCfgHelper();
            var cfgs = Cm.GetCfgs();

            var items = new List<ImportKeyCfgWindow.CfgItem>();
            // Idx counts from 0 in GetCfgs order, so the third config gets Idx 2.
            int idx = 0;
            foreach (var cfg in cfgs)
            {
                items.Add(new ImportKeyCfgWindow.CfgItem
                {
                    Title = cfg.Title,
                    ImageData = cfg.IconBitmap,
                    Idx = idx
                });
                idx++;
            }

            IconList.ItemsSource = items;
        }
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Exports each chosen item by its Idx in selection order, then shows one message
            // joining all their titles.
            var selected = IconList.SelectedItems.Cast<ImportKeyCfgWindow.CfgItem>().ToList();
            if (selected.Count > 0)
            {
                foreach (var item in selected)
                    Cm.Export(item.Idx);

                string titles = string.Join(", ", selected.Select(i => i.Title));
                MessageBox.Show($"Exporting: {titles}", "Export Success");
            }
            else
            {
                MessageBox.Show("Please select at least one item to export.", "No Selection");
            }
        }
    }
}
