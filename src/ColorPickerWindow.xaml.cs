/*
 * Shows a 10-by-20 grid of hue swatches from the shared HuesLoader and lets the user pick one hue.
 * LoadColors makes sure hue data is present, fills _colorGridItems with one ColorItem per hue and
 * binds it to ColorGrid. Moving the brightness slider changes _graduation and rebuilds the whole
 * grid. Clicking a swatch records the hue in _selectedHue and the input box. Apply then copies it
 * through SelectedHue into the static GlobalSelectedHue before closing with a true DialogResult.
 * Steps and failures along the way are appended to a debug log file.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UOAMClient
{
    public partial class ColorPickerWindow : Window
    {
        private static readonly string LogFilePath = Services.AppLogPaths.Get("colorpicker_debug.log");
        
        /// <summary>
        /// Appends one timestamped line to the log; any I/O error is swallowed, so logging can
        /// never interrupt the picker.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                System.IO.File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }
        private readonly Services.HuesLoader _huesLoader;
        /// <summary>
        /// Serves two roles: it is the shade index passed to GetColor, and it is the offset of the
        /// first hue in the grid. It starts at 2 to match the slider value set in the constructor.
        /// </summary>
        private double _graduation = 2;
        private readonly ObservableCollection<ColorItem> _colorGridItems;

        // Global static property for the currently selected hue
        public static ushort GlobalSelectedHue { get; set; } = 0;
        /// <summary>
        /// Holds the hue chosen in this window. Swatch clicks write this field directly, so
        /// GlobalSelectedHue only changes when the SelectedHue setter runs, as it does in
        /// Apply_Click.
        /// </summary>
        private ushort _selectedHue;
        public ushort SelectedHue 
        { 
            get => _selectedHue;
            // Keeps three places in step: the field, the static GlobalSelectedHue that any code
            // can read, and the HueInput text.
            set
            {
                _selectedHue = value;
                GlobalSelectedHue = value;
                HueInput.Text = value.ToString();
                try { System.IO.File.AppendAllText(Services.AppLogPaths.Get("colorpicker_debug.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SelectedHue setter called with value: {value}\n"); } catch { }
            }
        }
        /// <summary>
        /// Returns the RGB of the selected hue at shade 0, whatever the brightness slider shows.
        /// </summary>
        public uint SelectedColor 
        { 
            get => _huesLoader.GetColor(_selectedHue, 0);
        }

        public ColorPickerWindow()
        {
            try
            {
                Log("ColorPickerWindow constructor started");
                InitializeComponent();
                _huesLoader = Services.HuesLoader.Instance;
                Log($"HuesLoader instance created: {_huesLoader != null}");
                _colorGridItems = new ObservableCollection<ColorItem>();
                _selectedHue = 0;
                // This matches the initial _graduation of 2, so BrightnessSlider_ValueChanged sees
                // no change and does not rebuild. The grid stays empty until LoadColors is called.
                BrightnessSlider.Value = 2;
                DataContext = this;
                Log("ColorPickerWindow constructor completed successfully");
            }
            catch (Exception ex)
            {
                Log($"Exception in ColorPickerWindow constructor: {ex.Message}\n{ex.StackTrace}");
                // Rethrows after logging, so whoever creates the window still sees the failure.
                throw;
            }
        }

    public async System.Threading.Tasks.Task LoadColors(int startHue = 0, int count = 200)
        {
            try
            {
                Log($"LoadColors called with graduation {_graduation}, count={count}");
                if (_huesLoader == null)
                {
                    Log("ERROR: HuesLoader is null!");
                    MessageBox.Show("HuesLoader is null!", "Debug Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Log($"HuesLoader state - HuesCount: {_huesLoader.HuesCount}, HuesRange: {_huesLoader.HuesRange?.Length ?? -1}");
                
                // Hues are loaded synchronously on first use, when the range or the count is
                // empty. A load failure returns before the grid is cleared, so any earlier
                // swatches stay.
                if (_huesLoader.HuesRange == null || _huesLoader.HuesRange.Length == 0 || _huesLoader.HuesCount == 0)
                {
                    Log("Hues not loaded, attempting to load...");
                    try
                    {
                        _huesLoader.Load();
                        Log("Loading completed, back on UI thread");
                        Log($"Hues loaded successfully - HuesCount: {_huesLoader.HuesCount}");
                        Log($"HuesRange length: {_huesLoader.HuesRange?.Length ?? -1}");
                        
                        // Verify the cache is populated
                        Log("Control returned to LoadColors after await");
                        Log($"Verification - HuesCount: {_huesLoader.HuesCount}");
                        Log($"Verification - HuesRange null: {_huesLoader.HuesRange == null}");
                        if (_huesLoader.HuesRange != null)
                        {
                            Log($"Verification - HuesRange[0] null: {_huesLoader.HuesRange[0].Entries == null}");
                            if (_huesLoader.HuesRange[0].Entries != null)
                            {
                                Log($"Verification - First entry ColorTable null: {_huesLoader.HuesRange[0].Entries[0].ColorTable == null}");
                            }
                        }
                    }
                    catch (Exception loadEx)
                    {
                        Log($"Failed to load hues: {loadEx.Message}\n{loadEx.StackTrace}");
                        MessageBox.Show($"Failed to load hues: {loadEx.Message}\n\nStack trace:\n{loadEx.StackTrace}", "Hue Loading Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    Log("Hues already loaded, skipping loading");
                }

                // Load can finish and still leave zero hues; without this check every cell below
                // would fail the bounds test and the grid would come up blank with no message.
                if (_huesLoader.HuesCount == 0)
                {
                    Log("ERROR: No hues were loaded");
                    MessageBox.Show("No hues were loaded. Check UO data path and hues.mul file.", "No Hues Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Log($"Starting to load colors - HuesCount: {_huesLoader.HuesCount}");
                _colorGridItems.Clear();

                // Create 10 rows and 20 columns per row
                int rows = 10;
                int columns = 20;
                
                // The first hue depends on the brightness. With _graduation 2, loadStart is 3 and
                // the 200 cells cover hues 3, 8, 13 up to 998. A fractional slider value is
                // truncated by the cast.
                ushort loadStart = (ushort)(_graduation + 1);
                Log($"Loading colors with graduation {_graduation}, starting at hue {loadStart}");
                
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < columns; col++)
                    {
                        int hueIndex = (row * columns) + col;
                        // Each cell advances by 5 hues
                        ushort hue = (ushort)(loadStart + (hueIndex * 5));
                        
                        // Check bounds (must be > 0 and below HuesCount)
                        if (hue == 0 || hue >= _huesLoader.HuesCount)
                        {
                            if (hueIndex < 5) // Only log first few for debugging
                            {
                                Log($"Skipping hue {hue} (0 or >= HuesCount {_huesLoader.HuesCount})");
                            }
                            // Out-of-range cells are skipped rather than filled, so the grid holds
                            // fewer than 200 items when HuesCount is smaller than the last
                            // computed hue.
                            continue;
                        }

                        if (hueIndex < 5) // Only log first few for debugging
                        {
                            Log($"Loading hue {hue} (row={row}, col={col})");
                        }
                        else if (hueIndex == 5)
                        {
                            Log($"Skipping detailed logging for remaining hues...");
                        }

                        // The same _graduation is also the shade within each hue, truncated to a
                        // whole index.
                        uint color = _huesLoader.GetColor(hue, (ushort)_graduation);
                        Log($"Got color 0x{color:X8} for hue {hue} with graduation {_graduation}");
                        
                        // The color is read as red, green and blue in the low 24 bits. For
                        // example, 0x00FF8000 gives R=255, G=128, B=0, which is shown as "FF8000".
                        byte r = (byte)((color >> 16) & 0xFF);
                        byte g = (byte)((color >> 8) & 0xFF);
                        byte b = (byte)(color & 0xFF);
                        Log($"RGB components: R={r}, G={g}, B={b}");

                        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                        Log($"Created SolidColorBrush for hue {hue}");
                        
                        // HueDisplay pads to four digits, so hue 8 becomes "Hue 0008".
                        _colorGridItems.Add(new ColorItem
                        {
                            Hue = hue,
                            Color = brush,
                            HueDisplay = $"Hue {hue:D4}",
                            RGBDisplay = $"{r:X2}{g:X2}{b:X2}"
                        });
                        Log($"Successfully added ColorItem for hue {hue}");
                    }
                }

                // The same ObservableCollection instance is reused across loads, so later Clear
                // and Add calls update the bound grid.
                ColorGrid.ItemsSource = _colorGridItems;
                Log($"Successfully loaded {_colorGridItems.Count} colors");
            }
            catch (Exception ex)
            {
                // Any other failure is reported in a dialog instead of propagating, so the window
                // stays open.
                Log($"Exception in LoadColors: {ex.Message}\n{ex.StackTrace}");
                MessageBox.Show($"Error loading colors: {ex.Message}\n\nStack trace:\n{ex.StackTrace}", "Color Picker Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Scales each RGB channel by brightness/50, so 50 leaves the color unchanged, and values
        /// outside 0 to 100 fall back to 50. For example, brightness 75 gives a factor of 1.5, so a
        /// red of 200 becomes 300 and is clamped to 255. The top byte of the input is not carried
        /// into the result.
        /// </summary>
        private uint ApplyBrightness(uint color, double brightness)
        {
            if (brightness < 0 || brightness > 100)
                brightness = 50;

            double factor = brightness / 50.0;

            byte r = (byte)((color >> 16) & 0xFF);
            byte g = (byte)((color >> 8) & 0xFF);
            byte b = (byte)(color & 0xFF);

            r = (byte)Math.Min(255, Math.Max(0, r * factor));
            g = (byte)Math.Min(255, Math.Max(0, g * factor));
            b = (byte)Math.Min(255, Math.Max(0, b * factor));

            return ((uint)r << 16) | ((uint)g << 8) | b;
        }

        private void ColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a Border whose DataContext is a ColorItem counts as a swatch; clicks on
            // anything else are ignored.
            if (sender is System.Windows.Controls.Border border && border.DataContext is ColorItem item)
            {
                Log($"ColorSwatch_MouseLeftButtonDown called: hue={item.Hue}, displayedColor={item.Color}");
                _selectedHue = (ushort)item.Hue;
                HueInput.Text = item.Hue.ToString();
                if (HueLabel != null)
                {
                    HueLabel.Text = item.Hue.ToString();
                }
            }
        }

        private void ColorGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hover label is visible only while the pointer is over the grid; Hidden, unlike
            // Collapsed, keeps its layout space.
            if (HueLabel != null)
            {
                HueLabel.Visibility = Visibility.Visible;
            }
        }

        private void ColorGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (HueLabel != null)
            {
                HueLabel.Visibility = Visibility.Hidden;
            }
        }

        private void ColorGrid_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point position = e.GetPosition(this);
            // Hit-tests the whole window at the pointer. The label updates only when the topmost
            // element is the swatch Border itself, not a child inside it.
            if (InputHitTest(position) is System.Windows.Controls.Border border && border.DataContext is ColorItem ci)
            {
                if (HueLabel != null)
                    HueLabel.Text = ci.Hue.ToString();
            }
        }

        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignoring an unchanged value avoids rebuilding all 200 cells.
            if (e.NewValue != _graduation)
            {
                _graduation = e.NewValue;
                RefreshColors();
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Routing the field through the setter is what publishes the hue to GlobalSelectedHue.
            SelectedHue = _selectedHue;
            Log($"Apply clicked: setting GlobalSelectedHue to {_selectedHue}");
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void RefreshColors()
        {
            // Rebuilds the whole grid using the current _graduation.
            LoadColors(0, 200);
        }
    }

    /// <summary>
    /// Binding source for one grid cell: the hue number, its brush, and two display strings.
    /// </summary>
    public class ColorItem
    {
        public int Hue { get; set; }
        public SolidColorBrush Color { get; set; }
        public string HueDisplay { get; set; }
        public string RGBDisplay { get; set; }
    }
}
