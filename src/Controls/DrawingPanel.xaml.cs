using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UOAMClient.Models;
using UOAMClient.Services;

namespace UOAMClient.Controls;

/// <summary>
/// The side panel of draw mode: tool, brush size and colour, image and text placement, layers,
/// undo and redo, save state, import and export. It only edits through DrawingService and raises
/// events; MainWindow joins it to the overlay.
/// </summary>
public partial class DrawingPanel : UserControl
{
    /// <summary>
    /// One row of the layer list.
    /// </summary>
    private sealed record LayerItem(Guid Id, string Name, bool IsVisible);

    private DrawingService? _service;
    /// <summary>
    /// Set while the panel writes its own controls, so their change events raise nothing.
    /// </summary>
    private bool _updating;

    public DrawingTool SelectedTool { get; private set; } = DrawingTool.Brush;
    public int BrushSize { get; private set; } = 6;
    public Color SelectedColor { get; private set; } = Colors.Red;
    public Guid? SelectedLayerId => (LayersList.SelectedItem as LayerItem)?.Id;
    public double PlacementWidthValue { get; private set; }
    public double PlacementHeightValue { get; private set; }
    public double PlacementAngleValue { get; private set; }

    /// <summary>
    /// Raised when the tool, brush size or colour changes.
    /// </summary>
    public event EventHandler? ToolChanged;
    public event EventHandler? ImageRequested;
    public event EventHandler? TextRequested;
    public event EventHandler? ApplyPlacementRequested;
    public event EventHandler? CancelPlacementRequested;
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised only when the user edits the placement fields, never by SetPlacement.
    /// </summary>
    public event EventHandler? PlacementValuesChanged;
    public event EventHandler? ImportRequested;
    public event EventHandler? ExportRequested;

    public DrawingPanel()
    {
        InitializeComponent();
        ShowToolValues();
    }

    public void Initialize(DrawingService service, DrawingTool tool, int brushSize, Color color)
    {
        if (_service != null)
        {
            _service.DocumentChanged -= Service_Changed;
            _service.HistoryChanged -= Service_Changed;
            _service.SaveStateChanged -= Service_SaveStateChanged;
        }

        _service = service;
        SelectedTool = tool;
        BrushSize = Math.Clamp(brushSize, 1, 128);
        SelectedColor = color;
        // Save state changes come from the autosave thread, so every service event is posted. They
        // only update the save state, so a layer name being typed is not reset.
        _service.DocumentChanged += Service_Changed;
        _service.HistoryChanged += Service_Changed;
        _service.SaveStateChanged += Service_SaveStateChanged;
        ShowToolValues();
        RefreshFromService();
    }

    /// <summary>
    /// Selects the tool and raises ToolChanged; MainWindow uses it to return to the brush after a
    /// placement.
    /// </summary>
    public void ActivateTool(DrawingTool tool)
    {
        SelectedTool = tool;
        ShowToolValues();
        ToolChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows the placement's size and angle, or hides the fields for null. Raises nothing.
    /// </summary>
    public void SetPlacement(DrawingPlacement? placement)
    {
        PlacementGroup.Visibility = placement == null ? Visibility.Collapsed : Visibility.Visible;
        if (placement == null)
            return;

        PlacementWidthValue = placement.Width;
        PlacementHeightValue = placement.Height;
        PlacementAngleValue = placement.Angle;
        _updating = true;
        ShowNumber(PlacementWidthBox, placement.Width);
        ShowNumber(PlacementHeightBox, placement.Height);
        ShowNumber(PlacementAngleBox, placement.Angle);
        _updating = false;
    }

    /// <summary>
    /// A field that already reads the value is left alone, so typing is not rewritten under the
    /// caret.
    /// </summary>
    private static void ShowNumber(TextBox box, double value)
    {
        if (TryReadNumber(box, out var current) && Math.Abs(current - value) < 0.05)
            return;
        box.Text = value.ToString("0.#", CultureInfo.CurrentCulture);
    }

    private static bool TryReadNumber(TextBox box, out double value) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

    private void ShowToolValues()
    {
        _updating = true;
        BrushTool.IsChecked = SelectedTool == DrawingTool.Brush;
        EraserTool.IsChecked = SelectedTool == DrawingTool.Eraser;
        FillTool.IsChecked = SelectedTool == DrawingTool.Fill;
        ImageTool.IsChecked = SelectedTool == DrawingTool.Image;
        TextTool.IsChecked = SelectedTool == DrawingTool.Text;
        BrushSizeSlider.Value = BrushSize;
        BrushSizeText.Text = BrushSize.ToString(CultureInfo.CurrentCulture);
        ColorSwatch.Background = new SolidColorBrush(SelectedColor);
        _updating = false;
    }

    private void Service_Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(RefreshFromService);

    private void Service_SaveStateChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(ShowSaveState);

    /// <summary>
    /// Rebuilds the layer list (last layer, drawn on top, first), the undo and redo buttons and
    /// the save state from the service.
    /// </summary>
    private void RefreshFromService()
    {
        if (_service == null)
            return;

        var document = _service.Document;
        _updating = true;
        LayersList.ItemsSource = document.Layers.AsEnumerable().Reverse()
            .Select(layer => new LayerItem(layer.Id, layer.Name, layer.IsVisible)).ToList();
        LayersList.SelectedItem = ((List<LayerItem>)LayersList.ItemsSource).FirstOrDefault(item => item.Id == document.ActiveLayerId);
        LayerNameBox.Text = document.ActiveLayer?.Name ?? string.Empty;
        _updating = false;

        UndoButton.IsEnabled = _service.CanUndo;
        UndoButton.ToolTip = _service.CanUndo ? $"Undo {_service.UndoDescription}" : null;
        RedoButton.IsEnabled = _service.CanRedo;
        RedoButton.ToolTip = _service.CanRedo ? $"Redo {_service.RedoDescription}" : null;
        ShowSaveState();
    }

    private void ShowSaveState()
    {
        if (_service == null)
            return;

        SaveStateText.Text = _service.SaveState switch
        {
            DrawingSaveState.Saving => "Saving...",
            DrawingSaveState.Error => $"Save failed: {_service.LastSaveError}",
            _ => "All drawings saved"
        };
        SaveStateText.Foreground = _service.SaveState == DrawingSaveState.Error ? Brushes.OrangeRed : Brushes.LightGray;
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string name } || !Enum.TryParse<DrawingTool>(name, out var tool))
            return;

        ActivateTool(tool);
        // Image and text first ask for what to place; MainWindow returns to the brush if nothing
        // is chosen.
        if (tool == DrawingTool.Image)
            ImageRequested?.Invoke(this, EventArgs.Empty);
        else if (tool == DrawingTool.Text)
            TextRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BrushSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || BrushSizeText == null)
            return;
        BrushSize = (int)Math.Round(e.NewValue);
        BrushSizeText.Text = BrushSize.ToString(CultureInfo.CurrentCulture);
        ToolChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        var picker = new DrawingColorPickerWindow(SelectedColor) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true)
            return;
        SelectedColor = picker.SelectedColor;
        ShowToolValues();
        ToolChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => _service?.Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => _service?.Redo();

    private void PlacementBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating || PlacementAngleBox == null)
            return;
        // Nothing is sent while a field does not hold a number, e.g. while it is being retyped.
        if (!TryReadNumber(PlacementWidthBox, out var width) || !TryReadNumber(PlacementHeightBox, out var height)
            || !TryReadNumber(PlacementAngleBox, out var angle))
            return;
        PlacementWidthValue = width;
        PlacementHeightValue = height;
        PlacementAngleValue = angle;
        PlacementValuesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyPlacement_Click(object sender, RoutedEventArgs e) => ApplyPlacementRequested?.Invoke(this, EventArgs.Empty);

    private void CancelPlacement_Click(object sender, RoutedEventArgs e) => CancelPlacementRequested?.Invoke(this, EventArgs.Empty);

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void Import_Click(object sender, RoutedEventArgs e) => ImportRequested?.Invoke(this, EventArgs.Empty);

    private void Export_Click(object sender, RoutedEventArgs e) => ExportRequested?.Invoke(this, EventArgs.Empty);

    private void AddLayer_Click(object sender, RoutedEventArgs e) => _service?.AddLayer();

    private void DeleteLayer_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedLayerId is Guid id)
            _service?.DeleteLayer(id);
    }

    /// <summary>
    /// Up moves the layer toward the top of the drawing, which is the end of the layer order.
    /// </summary>
    private void MoveLayerUp_Click(object sender, RoutedEventArgs e) => MoveSelectedLayer(+1);

    private void MoveLayerDown_Click(object sender, RoutedEventArgs e) => MoveSelectedLayer(-1);

    private void MoveSelectedLayer(int step)
    {
        if (_service == null || SelectedLayerId is not Guid id)
            return;
        var index = _service.Document.Layers.FindIndex(layer => layer.Id == id);
        _service.MoveLayer(id, index + step);
    }

    private void RenameLayer_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedLayerId is Guid id)
            _service?.RenameLayer(id, LayerNameBox.Text);
    }

    private void LayerNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            RenameLayer_Click(sender, e);
    }

    private void LayersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || SelectedLayerId is not Guid id)
            return;
        _service?.SelectLayer(id);
    }

    private void LayerVisible_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: Guid id } box)
            _service?.SetLayerVisibility(id, box.IsChecked == true);
    }
}
