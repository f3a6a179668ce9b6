/*
 * Lets the user pick one key from three lists, numpad, function and other keys, and hands back its
 * script keyword and code. In every list the first entry is blank and serves as the cleared state.
 * Choosing in one list resets the other two to index 0 and records the chosen entry through
 * UpdateSelection. The caller shows the dialog, then reads the result through
 * GetSelectedSpecialKey, whose return value tells whether any selection was made before the OK
 * button closed it.
 */
using System.Windows;
using System.Windows.Controls;
using ObdaRia.Properties;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// Interaction logic for SpecialKeySelectionWindow.xaml
    /// </summary>
    public partial class SpecialKeySelectionWindow : Window
    {
        /// <summary>
        /// One list entry: Display is what the combo shows through DisplayMemberPath, while HidCode
        /// (the key's USB HID keyboard usage) and ScriptKeyword are what the caller receives.
        /// </summary>
        public class ComboData
        {
            public int Id { get; set; }
            public string Display { get; set; }
            public ushort HidCode { get; set; }
            public string ScriptKeyword { get; set; }
        }

        /// <summary>
        /// Hold the last recorded entry; they stay null and 0 until a selection is made, which
        /// _selected reports.
        /// </summary>
        private string _selectedSpecialKeyScriptKeyword = null;
        private ushort _selectedSpecialKeyHidCode = 0;
        /// <summary>
        /// Set by UpdateSelection and never cleared, so once any list changes it stays true for the
        /// life of the window.
        /// </summary>
        private bool _selected = false;

        /// <summary>
        /// Builds a new list on each call, so each combo gets its own entries.
        /// </summary>
        private List<ComboData> CreateNumpad()
        {
            // The blank entry must stay at index 0, because the selection handlers reset the other
            // lists by index 0.
            return new List<ComboData>() {
                new ComboData() { HidCode = 0, Display = "", ScriptKeyword = "" },
                new ComboData() { HidCode = 0x53, Display = Resource.SKNumLock, ScriptKeyword = "NUMLOCK" },
                new ComboData() { HidCode = 0x54, Display = "/", ScriptKeyword = "KP_SLASH" },
                new ComboData() { HidCode = 0x55, Display = "*", ScriptKeyword = "KP_ASTERISK" },
                new ComboData() { HidCode = 0x56, Display = "-", ScriptKeyword = "KP_MINUS" },
                new ComboData() { HidCode = 0x57, Display = "+", ScriptKeyword = "KP_PLUS" },
                new ComboData() { HidCode = 0x58, Display = Resource.SKKpEnter, ScriptKeyword = "KP_ENTER" },

                new ComboData() { HidCode = 0x59, Display = "1", ScriptKeyword = "KP_1" },
                new ComboData() { HidCode = 0x5A, Display = "2", ScriptKeyword = "KP_2" },
                new ComboData() { HidCode = 0x5B, Display = "3", ScriptKeyword = "KP_3" },
                new ComboData() { HidCode = 0x5C, Display = "4", ScriptKeyword = "KP_4" },
                new ComboData() { HidCode = 0x5D, Display = "5", ScriptKeyword = "KP_5" },
                new ComboData() { HidCode = 0x5E, Display = "6", ScriptKeyword = "KP_6" },

                new ComboData() { HidCode = 0x5F, Display = "7", ScriptKeyword = "KP_7" },
                new ComboData() { HidCode = 0x60, Display = "8", ScriptKeyword = "KP_8" },
                new ComboData() { HidCode = 0x61, Display = "9", ScriptKeyword = "KP_9" },
                new ComboData() { HidCode = 0x62, Display = "0", ScriptKeyword = "KP_0" },
                new ComboData() { HidCode = 0x63, Display = ".", ScriptKeyword = "KP_DOT" },
                new ComboData() { HidCode = 0x67, Display = "=", ScriptKeyword = "KP_EQUAL" },
            };
        }

        /// <summary>
        /// Function keys F1 to F24, in order after the blank entry.
        /// </summary>
        private List<ComboData> CreateFn()
        {
            return new List<ComboData>() {
                new ComboData() { HidCode = 0, Display = "", ScriptKeyword = "" },
                new ComboData() { HidCode = 0x3A, Display = "F1", ScriptKeyword = "F1" },
                new ComboData() { HidCode = 0x3B, Display = "F2", ScriptKeyword = "F2" },
                new ComboData() { HidCode = 0x3C, Display = "F3", ScriptKeyword = "F3" },
                new ComboData() { HidCode = 0x3D, Display = "F4", ScriptKeyword = "F4" },
                new ComboData() { HidCode = 0x3E, Display = "F5", ScriptKeyword = "F5" },
                new ComboData() { HidCode = 0x3F, Display = "F6", ScriptKeyword = "F6" },
                new ComboData() { HidCode = 0x40, Display = "F7", ScriptKeyword = "F7" },
                new ComboData() { HidCode = 0x41, Display = "F8", ScriptKeyword = "F8" },
                new ComboData() { HidCode = 0x42, Display = "F9", ScriptKeyword = "F9" },
                new ComboData() { HidCode = 0x43, Display = "F10", ScriptKeyword = "F10" },
                new ComboData() { HidCode = 0x44, Display = "F11", ScriptKeyword = "F11" },
                new ComboData() { HidCode = 0x45, Display = "F12", ScriptKeyword = "F12" },
                new ComboData() { HidCode = 0x68, Display = "F13", ScriptKeyword = "F13" },
                new ComboData() { HidCode = 0x69, Display = "F14", ScriptKeyword = "F14" },
                new ComboData() { HidCode = 0x6A, Display = "F15", ScriptKeyword = "F15" },
                new ComboData() { HidCode = 0x6B, Display = "F16", ScriptKeyword = "F16" },
                new ComboData() { HidCode = 0x6C, Display = "F17", ScriptKeyword = "F17" },
                new ComboData() { HidCode = 0x6D, Display = "F18", ScriptKeyword = "F18" },
                new ComboData() { HidCode = 0x6E, Display = "F19", ScriptKeyword = "F19" },
                new ComboData() { HidCode = 0x6F, Display = "F20", ScriptKeyword = "F20" },
                new ComboData() { HidCode = 0x70, Display = "F21", ScriptKeyword = "F21" },
                new ComboData() { HidCode = 0x71, Display = "F22", ScriptKeyword = "F22" },
                new ComboData() { HidCode = 0x72, Display = "F23", ScriptKeyword = "F23" },
                new ComboData() { HidCode = 0x73, Display = "F24", ScriptKeyword = "F24" },
            };
        }

        /// <summary>
        /// Editing and navigation keys first, then the four arrow keys.
        /// </summary>
        private List<ComboData> CreateOther()
        {
            return new List<ComboData>() {
                new ComboData() { HidCode = 0, Display = "", ScriptKeyword = "" },
                new ComboData() { HidCode = 0x2B, Display = "Tab", ScriptKeyword = "TAB" },
                new ComboData() { HidCode = 0x2C, Display = Resource.SKSpace, ScriptKeyword = "SPACE" },
                new ComboData() { HidCode = 0x29, Display = "Esc", ScriptKeyword = "ESC" },
                new ComboData() { HidCode = 0x28, Display = Resource.SKEnter, ScriptKeyword = "ENTER" },
                new ComboData() { HidCode = 0x2A, Display = "Backspace", ScriptKeyword = "BACKSPACE" },
                new ComboData() { HidCode = 0x4D, Display = "End", ScriptKeyword = "END" },
                new ComboData() { HidCode = 0x4B, Display = Resource.SKPageUp, ScriptKeyword = "PAGEUP" },
                new ComboData() { HidCode = 0x4E, Display = Resource.SKPageDown, ScriptKeyword = "PAGEDOWN" },
                new ComboData() { HidCode = 0x4C, Display = Resource.SKDelete, ScriptKeyword = "DELETE" },
                new ComboData() { HidCode = 0x49, Display = Resource.SKInsert, ScriptKeyword = "INSERT" },
                new ComboData() { HidCode = 0x46, Display = "Print Screen", ScriptKeyword = "PRINTSCREEN" },
                new ComboData() { HidCode = 0x4A, Display = "Home", ScriptKeyword = "HOME" },

                new ComboData() { HidCode = 0x52, Display = Resource.ArrowKeyUp, ScriptKeyword = "UP" },
                new ComboData() { HidCode = 0x51, Display = Resource.ArrowKeyDown, ScriptKeyword = "DOWN" },
                new ComboData() { HidCode = 0x50, Display = Resource.ArrowKeyLeft, ScriptKeyword = "LEFT" },
                new ComboData() { HidCode = 0x4F, Display = Resource.ArrowKeyRight, ScriptKeyword = "RIGHT" },
            };
        }
        public SpecialKeySelectionWindow()
        {
            InitializeComponent();

            // Each combo is given the table built for it on this call.
            _ui_numpad_combo.ItemsSource = CreateNumpad();
            _ui_fn_combo.ItemsSource = CreateFn();
            _ui_other_combo.ItemsSource = CreateOther();
        }
        
        /// <summary>
        /// Overwrites any earlier choice, and sets the flag even when data is a blank first entry,
        /// so the flag says only that some selection was recorded.
        /// </summary>
        private void UpdateSelection(ComboData data)
        {
            _selectedSpecialKeyScriptKeyword = data.ScriptKeyword;
            _selectedSpecialKeyHidCode = data.HidCode;
            _selected = true;
        }

        public void Numpad_Selection_Changed(object sender, RoutedEventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem as ComboData;
            // The other lists are reset before this item is recorded, so any handler those resets
            // raise runs first and the numpad choice is the one that stays recorded.
            _ui_fn_combo.SelectedIndex = 0;
            _ui_other_combo.SelectedIndex = 0;
            UpdateSelection(item);
            (sender as ComboBox).SelectedItem = item;
        }

        public void Fn_Selection_Changed(object sender, RoutedEventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem as ComboData;
            // Records the chosen function key, then clears the other two lists to their blank
            // entry so only one list shows a choice.
            UpdateSelection(item);
            _ui_numpad_combo.SelectedIndex = 0;
            _ui_other_combo.SelectedIndex = 0;
            (sender as ComboBox).SelectedItem = item;
        }

        public void Other_Selection_Changed(object sender, RoutedEventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem as ComboData;
            // Same steps as the function-key handler, applied to the other-keys list.
            UpdateSelection(item);
            _ui_numpad_combo.SelectedIndex = 0;
            _ui_fn_combo.SelectedIndex = 0;
            (sender as ComboBox).SelectedItem = item;
        }

        /// <summary>
        /// Returns true once any selection has been recorded; the out values are then the last
        /// recorded keyword and code, or null and 0 when nothing was recorded.
        /// </summary>
        public bool GetSelectedSpecialKey(out string ScriptKeyword, out ushort HidCode)
        {
            ScriptKeyword = _selectedSpecialKeyScriptKeyword;
            HidCode = _selectedSpecialKeyHidCode;
            return _selected;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing keeps the recorded fields, so the caller can still read the choice after the
            // dialog ends.
            this.Close();
        }
    }
}
