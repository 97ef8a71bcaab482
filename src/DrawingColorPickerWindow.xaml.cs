/*
 * Lets the user choose an ARGB drawing color in four ways: channel sliders, a hex box, a palette
 * of hues 0 to 199 from HuesLoader, or recently applied colors. Every input converges on
 * _selectedColor. SetControls then pushes that color back to the sliders, hex box and preview,
 * while _updating suppresses the change handlers this triggers. Apply moves the color to the front
 * of a static recent list shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UOAMClient.Services;

namespace UOAMClient
{
    public partial class DrawingColorPickerWindow : Window
    {
        /// <summary>
        /// Shared by all instances for the life of the process, kept newest first, with at most 12
        /// entries and no duplicates.
        /// </summary>
        private static readonly List<System.Windows.Media.Color> RecentColors = new();
        private System.Windows.Media.Color _selectedColor;
        public System.Windows.Media.Color SelectedColor => _selectedColor;
        /// <summary>
        /// Starts true so that change events raised while InitializeComponent applies XAML values
        /// return early.
        /// </summary>
        private bool _updating = true;

        public DrawingColorPickerWindow(System.Windows.Media.Color initialColor)
        {
            InitializeComponent();
            _selectedColor = initialColor;
            _updating = false;
            SetControls(initialColor);
            PopulateRecentColors();
            PopulateUoHues();
        }

        private void SetControls(System.Windows.Media.Color color, bool writeHex = true)
        {
            _updating = true;
            RedSlider.Value   = color.R;
            GreenSlider.Value = color.G;
            BlueSlider.Value  = color.B;
            AlphaSlider.Value = color.A;
            // Alpha is written only when the color is not opaque. A=128, R=255, G=0, B=0 gives
            // "#80FF0000", while opaque red gives "#FF0000".
            if (writeHex) HexInput.Text = color.A == 255 ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            _updating = false;
            UpdatePreview();
        }

        private void ChannelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updating || Preview == null) return;
            // Rebuilt from all four sliders, since only one of them changed.
            _selectedColor = System.Windows.Media.Color.FromArgb((byte)AlphaSlider.Value, (byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
            // SetControls sets _updating, so moving the sliders again here does not re-enter this
            // handler.
            SetControls(_selectedColor);
        }

        private void HexInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating) return;
            var s = HexInput.Text.Trim().TrimStart('#');
            // Partial input is ignored until it is exactly 6 or 8 hex digits. The box keeps what was
            // typed, so six digits can be followed by two more for the eight-digit form.
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint val)) return;
            // Six digits give an opaque color: "FF8000" yields R=255, G=128, B=0, A=255. Eight
            // digits put alpha first.
            _selectedColor = s.Length == 6
                ? System.Windows.Media.Color.FromRgb((byte)(val >> 16), (byte)(val >> 8), (byte)val)
                : System.Windows.Media.Color.FromArgb((byte)(val >> 24), (byte)(val >> 16), (byte)(val >> 8), (byte)val);
            // Passing writeHex false keeps the text the user is still typing.
            SetControls(_selectedColor, writeHex: false);
        }

        private void UpdatePreview()
        {
            if (Preview != null)
                Preview.Background = new System.Windows.Media.SolidColorBrush(_selectedColor);
            if (ValueLabel != null)
                ValueLabel.Text = $"RGBA {_selectedColor.R}, {_selectedColor.G}, {_selectedColor.B}, {_selectedColor.A}";
        }

        private void PopulateUoHues()
        {
            if (UoHuesPanel == null) return;
            UoHuesPanel.Children.Clear();
            var loader = HuesLoader.Instance;
            // The shade index comes from HueShadeSlider, truncated to a whole number, and Tag
            // keeps the hue number on each swatch.
            for (ushort i = 0; i < 200; i++)
            {
                uint col = loader.GetColor(i, (ushort)HueShadeSlider.Value);
                var c = System.Windows.Media.Color.FromRgb((byte)(col >> 16), (byte)(col >> 8), (byte)col);
                var swatch = CreateSwatch(c, $"Hue {i}");
                swatch.Tag = i;
                UoHuesPanel.Children.Add(swatch);
            }
        }

        private void PopulateRecentColors()
        {
            RecentColorsPanel.Children.Clear();
            foreach (var c in RecentColors)
                RecentColorsPanel.Children.Add(CreateSwatch(c, c.ToString()));
        }

        private Border CreateSwatch(System.Windows.Media.Color color, string tooltip)
        {
            var b = new Border
            {
                Width = 28, Height = 28,
                Margin = new Thickness(2),
                Background = new System.Windows.Media.SolidColorBrush(color),
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                ToolTip = tooltip
            };
            b.MouseLeftButtonDown += Swatch_MouseLeftButtonDown;
            return b;
        }

        private void Swatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.Background is System.Windows.Media.SolidColorBrush brush)
            {
                var c = brush.Color;
                // Swatches contribute only RGB from their brush; the current alpha slider value is
                // kept.
                _selectedColor = System.Windows.Media.Color.FromArgb((byte)AlphaSlider.Value, c.R, c.G, c.B);
                SetControls(_selectedColor);
            }
        }

        private void HueShadeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // IsInitialized stays false until XAML loading ends, so slider values set in markup do
            // not build the panel before the constructor does.
            if (IsInitialized)
                PopulateUoHues();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Removing an equal entry first means a reapplied color moves to the front instead of
            // being listed twice.
            RecentColors.RemoveAll(color => color == _selectedColor);
            RecentColors.Insert(0, _selectedColor);
            if (RecentColors.Count > 12)
                RecentColors.RemoveRange(12, RecentColors.Count - 12);
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
