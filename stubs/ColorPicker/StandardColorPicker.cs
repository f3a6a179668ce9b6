/*
 * Stand-in for the ColorPicker package's StandardColorPicker, which NuGet does not serve here.
 * Only what RGBSettingsWindow uses: a Color object whose RGB_R, RGB_G, RGB_B and A channels can
 * be set, and SelectedColor, which follows them. Four plain sliders let the user pick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ColorPicker
{
    // The picker's channels, each 0 to 255; a change is reported to the picker.
    public class PickerColor
    {
        private readonly double[] _channels = { 255, 255, 255, 255 };

        internal event Action<int, double> ChannelChanged;

        public double RGB_R { get => _channels[0]; set => Set(0, value); }

        public double RGB_G { get => _channels[1]; set => Set(1, value); }

        public double RGB_B { get => _channels[2]; set => Set(2, value); }

        public double A { get => _channels[3]; set => Set(3, value); }

        internal void Set(int channel, double value)
        {
            value = Math.Clamp(value, 0, 255);
            if (_channels[channel] != value)
            {
                _channels[channel] = value;
                ChannelChanged?.Invoke(channel, value);
            }
        }
    }

    public class StandardColorPicker : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(StandardColorPicker), new PropertyMetadata(Colors.White, (d, e) => ((StandardColorPicker)d).UpdatePreview()));

        private readonly Slider[] _sliders = new Slider[4];

        private readonly Rectangle _preview = new Rectangle { Height = 60, Margin = new Thickness(0, 0, 0, 10) };

        public PickerColor Color { get; } = new PickerColor();

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public StandardColorPicker()
        {
            var panel = new StackPanel();
            panel.Children.Add(_preview);
            string[] labels = { "R", "G", "B", "A" };
            for (int i = 0; i < 4; i++)
            {
                int channel = i;
                _sliders[i] = new Slider { Minimum = 0, Maximum = 255, Value = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
                _sliders[i].ValueChanged += (s, e) => Color.Set(channel, e.NewValue);
                panel.Children.Add(new TextBlock { Text = labels[i] });
                panel.Children.Add(_sliders[i]);
            }
            Content = panel;
            Color.ChannelChanged += (channel, value) =>
            {
                _sliders[channel].Value = value;
                SelectedColor = System.Windows.Media.Color.FromArgb((byte)Color.A, (byte)Color.RGB_R, (byte)Color.RGB_G, (byte)Color.RGB_B);
            };
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            _preview.Fill = new SolidColorBrush(SelectedColor);
        }
    }
}
