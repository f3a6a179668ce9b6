/*
 * Dialog offering three screen orientations. The caller shows it and then reads GetSelection after
 * it closes, since OK only closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// RotatScreenSelectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RotatScreenSelectWindow : Window
    {
        public RotatScreenSelectWindow()
        {
            InitializeComponent();

            List<string> items = new List<string>() { "Horizontal", "Vertical-LeftHand", "Vertical-RightHand" };
            _ui_rotae_combo.ItemsSource = items;
        }

        public void Selection_Changed(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Index into the list built in the constructor: 0 Horizontal, 1 Vertical-LeftHand, 2
        /// Vertical-RightHand, or -1 when nothing was picked.
        /// </summary>
        public int GetSelection()
        {
            return _ui_rotae_combo.SelectedIndex;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
