/*
 * Renders the text typed into the dialog, in the colour passed to the constructor, into a
 * transparent bitmap. The constructor fills the font list and focuses the text box. Place_Click
 * checks the input, builds a typeface and lays out the text. It then draws the text with a 4-pixel
 * margin into a frozen bitmap and stores it in TextBitmap before accepting the dialog.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UOAMClient;

public partial class DrawingTextWindow : Window
{
    private readonly System.Windows.Media.Color _color;

    /// <summary>
    /// Gets the rendered text as a transparent-background bitmap once the dialog
    /// has been confirmed. Null if the dialog was cancelled.
    /// </summary>
    public BitmapSource? TextBitmap { get; private set; }

    public DrawingTextWindow(System.Windows.Media.Color color)
    {
        InitializeComponent();
        _color = color;

        FontFamilyInput.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
        FontFamilyInput.SelectedItem = new System.Windows.Media.FontFamily("Segoe UI");
        DrawingTextInput.Focus();
    }

    private void Place_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(DrawingTextInput.Text))
        {
            MessageBox.Show(this, "Enter some text first.", "Add Text", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Parsing uses the invariant culture, so "12.5" is read as twelve and a half in every
        // locale while "12,5" fails; the accepted range is 6 to 512 inclusive.
        if (!double.TryParse(FontSizeInput.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double emSize) ||
            emSize < 6 || emSize > 512)
        {
            MessageBox.Show(this, "Font size must be between 6 and 512.", "Add Text", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // When no list item is selected, the typed combo box text is used as the family name.
        var family = FontFamilyInput.SelectedItem as System.Windows.Media.FontFamily
                     ?? new System.Windows.Media.FontFamily(FontFamilyInput.Text);
        var typeface = new Typeface(family,
            ItalicInput.IsChecked == true ? FontStyles.Italic : FontStyles.Normal,
            BoldInput.IsChecked == true ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        var formattedText = new FormattedText(
            DrawingTextInput.Text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            new SolidColorBrush(_color),
            1.0);

        // The +8 is the 4-pixel margin on each side of the draw origin below; e.g. a width of
        // 100.3 gives ceil(108.3) = 109 pixels, and Max keeps a dimension from reaching zero.
        int bitmapWidth = Math.Max(1, (int)Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace + 8));
        int bitmapHeight = Math.Max(1, (int)Math.Ceiling(formattedText.Height + 8));

        var visual = new DrawingVisual();
        using (var drawingContext = visual.RenderOpen())
        {
            drawingContext.DrawText(formattedText, new System.Windows.Point(4, 4));
        }

        // At 96 DPI one device-independent unit maps to one pixel, and Pbgra32 carries alpha so
        // untouched pixels stay transparent.
        var bitmap = new RenderTargetBitmap(bitmapWidth, bitmapHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable, so callers can share it or use it on other threads.
        bitmap.Freeze();

        TextBitmap = bitmap;
        DialogResult = true;
    }
}
