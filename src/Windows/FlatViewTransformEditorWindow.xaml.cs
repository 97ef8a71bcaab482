/*
 * Edits the per-housing-type flat view transform (rotation, scale, skew, offset) kept in
 * FlatViewTransformSettings, with a slider and a text box for each value. Sliders and text boxes
 * mirror each other, and the _isUpdating flag stops one side's change events from echoing back
 * through the other. Every user edit, reset or paste is written to the store, saved at once and
 * followed by the refresh callback. Choosing a type in the combo box sets _currentMarkerType and
 * loads its values; until then edits are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Models;

namespace UOAMClient.Windows
{
    /// <summary>
    /// Interaction logic for FlatViewTransformEditorWindow.xaml
    /// </summary>
    public partial class FlatViewTransformEditorWindow : Window
    {
        /// <summary>
        /// Raised while code rather than the user changes sliders or text boxes; while set, both
        /// change handlers return early and nothing is saved.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Empty until a type is selected; the slider and input handlers and Reset do nothing while
        /// it is empty.
        /// </summary>
        private string _currentMarkerType = "";
        /// <summary>
        /// Optional; invoked after every stored change and skipped when null.
        /// </summary>
        private readonly Action? _refreshMarkersCallback;

        public FlatViewTransformEditorWindow(Dictionary<string, MarkerType> markerTypes, Action? refreshMarkersCallback)
        {
            InitializeComponent();
            _refreshMarkersCallback = refreshMarkersCallback;
            
            // Load transforms from file to ensure we have the latest
            FlatViewTransformSettings.Load();
            
            // Populate marker types (only housing types that use flat view transforms)
            // Format: lowercase with spaces (e.g., "small tower", "large house")
            var housingTypes = new List<string>
            {
                "castle", "keep", "fortress", "tower", "small tower",
                "large house", "two story house", "villa", "log cabin", "small house",
                "stone shop", "marble shop", "marble patio", "sandstone patio", "patio house", "tent"
            };
            
            // The combo lists exactly these strings, and each is passed as-is as the key to
            // FlatViewTransformSettings.
            foreach (var typeName in housingTypes)
            {
                MarkerTypeCombo.Items.Add(typeName);
            }
            
            if (MarkerTypeCombo.Items.Count > 0)
            {
                // Selecting the first entry raises SelectionChanged;
                // MarkerTypeCombo_SelectionChanged is the only place _currentMarkerType is set.
                MarkerTypeCombo.SelectedIndex = 0;
            }
        }

        private void MarkerTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MarkerTypeCombo.SelectedItem is string markerType)
            {
                _currentMarkerType = markerType;
                LoadSettingsForType(markerType);
            }
        }

        private void LoadSettingsForType(string markerType)
        {
            // Setting each slider raises ValueChanged. The guard keeps those events from saving
            // the just-loaded values and calling the refresh callback once per slider, and finally
            // clears it even if GetSetting throws.
            _isUpdating = true;
            try
            {
                var setting = FlatViewTransformSettings.GetSetting(markerType);
                
                RotationSlider.Value = setting.Rotation;
                ScaleXSlider.Value = setting.ScaleX;
                ScaleYSlider.Value = setting.ScaleY;
                SkewXSlider.Value = setting.SkewX;
                SkewYSlider.Value = setting.SkewY;
                OffsetXSlider.Value = setting.OffsetX;
                OffsetYSlider.Value = setting.OffsetY;
                
                // Text boxes are filled once, from the final slider values, which the sliders may
                // already have limited to their ranges.
                UpdateInputTexts();
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void UpdateInputTexts()
        {
            RotationInput.Text = RotationSlider.Value.ToString("F2");
            ScaleXInput.Text = ScaleXSlider.Value.ToString("F2");
            ScaleYInput.Text = ScaleYSlider.Value.ToString("F2");
            SkewXInput.Text = SkewXSlider.Value.ToString("F2");
            SkewYInput.Text = SkewYSlider.Value.ToString("F2");
            OffsetXInput.Text = OffsetXSlider.Value.ToString("F2");
            OffsetYInput.Text = OffsetYSlider.Value.ToString("F2");
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdating || string.IsNullOrEmpty(_currentMarkerType)) return;

            // The guard covers only the text update, so Input_TextChanged ignores the echo; it is
            // cleared before ApplyCurrentSettings, which reads only the sliders.
            _isUpdating = true;
            try
            {
                if (sender == RotationSlider) RotationInput.Text = RotationSlider.Value.ToString("F2");
                else if (sender == ScaleXSlider) ScaleXInput.Text = ScaleXSlider.Value.ToString("F2");
                else if (sender == ScaleYSlider) ScaleYInput.Text = ScaleYSlider.Value.ToString("F2");
                else if (sender == SkewXSlider) SkewXInput.Text = SkewXSlider.Value.ToString("F2");
                else if (sender == SkewYSlider) SkewYInput.Text = SkewYSlider.Value.ToString("F2");
                else if (sender == OffsetXSlider) OffsetXInput.Text = OffsetXSlider.Value.ToString("F2");
                else if (sender == OffsetYSlider) OffsetYInput.Text = OffsetYSlider.Value.ToString("F2");
            }
            finally
            {
                _isUpdating = false;
            }

            ApplyCurrentSettings();
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || string.IsNullOrEmpty(_currentMarkerType)) return;

            // Text that does not parse as a number in the current culture, such as a lone minus
            // sign mid-typing, is ignored and the slider keeps its value.
            if (sender is TextBox textBox && double.TryParse(textBox.Text, out double value))
            {
                _isUpdating = true;
                try
                {
                    // Typed values are clamped to the slider's range, but the box keeps the typed
                    // text: entering 5 where the slider spans 0 to 2 sets the slider to 2 and
                    // stores 2, while the box still shows 5.
                    if (sender == RotationInput) RotationSlider.Value = Math.Clamp(value, RotationSlider.Minimum, RotationSlider.Maximum);
                    else if (sender == ScaleXInput) ScaleXSlider.Value = Math.Clamp(value, ScaleXSlider.Minimum, ScaleXSlider.Maximum);
                    else if (sender == ScaleYInput) ScaleYSlider.Value = Math.Clamp(value, ScaleYSlider.Minimum, ScaleYSlider.Maximum);
                    else if (sender == SkewXInput) SkewXSlider.Value = Math.Clamp(value, SkewXSlider.Minimum, SkewXSlider.Maximum);
                    else if (sender == SkewYInput) SkewYSlider.Value = Math.Clamp(value, SkewYSlider.Minimum, SkewYSlider.Maximum);
                    else if (sender == OffsetXInput) OffsetXSlider.Value = Math.Clamp(value, OffsetXSlider.Minimum, OffsetXSlider.Maximum);
                    else if (sender == OffsetYInput) OffsetYSlider.Value = Math.Clamp(value, OffsetYSlider.Minimum, OffsetYSlider.Maximum);
                }
                finally
                {
                    _isUpdating = false;
                }

                ApplyCurrentSettings();
            }
        }

        /// <summary>
        /// Rebuilds a whole setting from all seven sliders rather than just the one that changed,
        /// then persists it; this happens on each slider step or parsed keystroke.
        /// </summary>
        private void ApplyCurrentSettings()
        {
            var setting = new FlatViewTransformSetting
            {
                Rotation = RotationSlider.Value,
                ScaleX = ScaleXSlider.Value,
                ScaleY = ScaleYSlider.Value,
                SkewX = SkewXSlider.Value,
                SkewY = SkewYSlider.Value,
                OffsetX = OffsetXSlider.Value,
                OffsetY = OffsetYSlider.Value
            };
            
            FlatViewTransformSettings.SetSetting(_currentMarkerType, setting);
            FlatViewTransformSettings.Save();
            _refreshMarkersCallback?.Invoke();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentMarkerType)) return;
            
            if (MessageBox.Show($"Reset transforms for '{_currentMarkerType}' to defaults?", "Reset", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // After Reset and Save, LoadSettingsForType pulls the defaults back into the
                // controls under the guard, so the refresh callback runs once here rather than
                // once per slider.
                FlatViewTransformSettings.Reset(_currentMarkerType);
                FlatViewTransformSettings.Save();
                LoadSettingsForType(_currentMarkerType);
                _refreshMarkersCallback?.Invoke();
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var setting = FlatViewTransformSettings.GetSetting(_currentMarkerType);
                // The clipboard carries the stored setting as JSON, the same form Paste_Click
                // reads back.
                Clipboard.SetText(System.Text.Json.JsonSerializer.Serialize(setting));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to copy to clipboard: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string json = Clipboard.GetText();
                if (string.IsNullOrEmpty(json)) return;

                var setting = System.Text.Json.JsonSerializer.Deserialize<FlatViewTransformSetting>(json);
                // Clipboard text "null" deserializes to null and is ignored without a message;
                // malformed JSON or mismatched types throw and reach the catch.
                if (setting != null)
                {
                    // A paste stores the setting as it is, without clamping; LoadSettingsForType
                    // then feeds it to the sliders, which limit only what the controls show.
                    FlatViewTransformSettings.SetSetting(_currentMarkerType, setting);
                    FlatViewTransformSettings.Save();
                    LoadSettingsForType(_currentMarkerType);
                    _refreshMarkersCallback?.Invoke();
                }
            }
            catch
            {
                MessageBox.Show("Clipboard does not contain valid transform settings.", "Paste Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
