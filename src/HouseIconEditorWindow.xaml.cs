/*
 * Holds per-house-type icon transforms (scale, offset, label offset, rotation, skew) for the
 * active icon set, lets the user edit them in a window, and serves them to other code through a
 * static lookup. The constructor fills the set picker, then loads the active set's JSON file,
 * merging it with a fixed list of house types. Each slider or text edit writes into the selected
 * setting object, saves the whole list to the set's file and raises SettingsChanged. The edited
 * list is also stored in a static cache, so GetSetting sees changes at once and can reload from
 * the file when no window has loaded it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UOAMClient.Services;

namespace UOAMClient;

public partial class HouseIconEditorWindow : Window
{
    private readonly SettingsService _settingsService;
    private List<HouseIconSetting> _settings = new();
    private HouseIconSetting? _selectedSetting;
    private string _settingsPath = string.Empty;
    /// <summary>
    /// Set while code writes slider values or the combo selection itself, so the change handlers
    /// skip those programmatic updates.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// Shared by all windows and by the static lookup; after a load or an edit it is the same list
    /// object as the open window's _settings, so edits appear here without copying.
    /// </summary>
    private static List<HouseIconSetting> _cachedSettings = new();
    private static bool _cacheLoaded = false;
    /// <summary>
    /// Set both by InitializeForSet and by a window switching sets, so static lookups read
    /// whichever set was chosen last.
    /// </summary>
    private static string _activeSet = HouseIconSetService.DefaultSet;

    public event EventHandler? SettingsChanged;
    public event EventHandler? IconSetChanged;

    public HouseIconEditorWindow(SettingsService settingsService)
    {
        _settingsService = settingsService;
        InitializeComponent();
        
        IconSetComboBox.Items.Add(new ComboBoxItem { Content = "Old", Tag = HouseIconSetService.Old });
        IconSetComboBox.Items.Add(new ComboBoxItem { Content = "Labeler's", Tag = HouseIconSetService.Labelers });
        
        // The combo is selected before loading so that LoadSettingsForSet and the picker agree on
        // the same set.
        string activeSet = HouseIconSetService.GetActiveSet(_settingsService);
        SelectIconSetInCombo(activeSet);
        
        LoadSettingsForSet(activeSet);
        PopulateList();
    }

    /// <summary>
    /// Any name other than the two known sets falls back to the default set; if that set's file is
    /// missing, empty or invalid, the previous cache is left as it is.
    /// </summary>
    public static void InitializeForSet(string setName)
    {
        _activeSet = setName == HouseIconSetService.Old || setName == HouseIconSetService.Labelers ? setName : HouseIconSetService.DefaultSet;
        LoadCacheFromFile(_activeSet);
    }

    /// <summary>
    /// Replaces the cache only when the file parses to a non-empty list, and keeps the file's
    /// entries as they are, without the name merge that LoadSettings does.
    /// </summary>
    private static void LoadCacheFromFile(string setName)
    {
        string path = HouseIconSetService.GetSettingsPath(setName);
        if (!File.Exists(path))
            return;

        try
        {
            string json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<List<HouseIconSetting>>(json);
            if (settings != null && settings.Count > 0)
            {
                _cachedSettings = settings;
                _cacheLoaded = true;
                _activeSet = setName;
                DebugLogger.LogHouseIcon("LoadCacheFromFile", $"Loaded {settings.Count} settings from {setName}");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogHouseIcon("LoadCacheFromFile-ERROR", ex.Message);
        }
    }

    private void SelectIconSetInCombo(string setName)
    {
        // WPF raises SelectionChanged while SelectedItem is being assigned, so the guard stops
        // IconSetComboBox_SelectionChanged from treating this as a user switch. If no item's tag
        // matches, the selection is left unchanged.
        _isUpdating = true;
        foreach (ComboBoxItem item in IconSetComboBox.Items)
        {
            if (item.Tag is string tag && tag == setName)
            {
                IconSetComboBox.SelectedItem = item;
                break;
            }
        }
        _isUpdating = false;
    }

    private void IconSetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdating)
            return;
        
        if (IconSetComboBox.SelectedItem is ComboBoxItem item)
        {
            string selectedSet = item.Tag as string ?? "";
            
            // Choosing the set that is already active does nothing, so no save or reload happens.
            if (string.IsNullOrEmpty(selectedSet) || selectedSet == _activeSet)
                return;
            
            // Saving must come before LoadSettingsForSet changes _settingsPath; in the other order
            // the old set's edits would be written into the new set's file.
            SaveSettings();
            
            HouseIconSetService.SetActiveSet(_settingsService, selectedSet);
            
            LoadSettingsForSet(selectedSet);
            
            HouseListView.SelectedItem = null;
            EditorGrid.IsEnabled = false;
            SelectedHouseLabel.Text = "Select a house type to edit";
            
            PopulateList();
            
            // Both events fire, so listeners on either one learn that the icons may have changed.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            IconSetChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void LoadSettingsForSet(string setName)
    {
        _activeSet = setName;
        // The path is set first because LoadSettings and SaveSettings both read _settingsPath.
        _settingsPath = HouseIconSetService.GetSettingsPath(setName);
        LoadSettings();
    }

    private void LoadSettings()
    {
        // The result always holds exactly one entry for each of the fifteen names below. File
        // entries with other names are dropped, and types missing from the file get default
        // values.
        _settings.Clear();
        
        var allHouseTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "castle", "fortress", "keep", "large house", "log cabin",
            "marble patio", "marble shop", "patio house",
            "sandstone patio", "small house", "small tower",
            "stone shop", "tower", "two story house", "villa"
        };
        
        List<HouseIconSetting>? loadedSettings = null;
        
        if (File.Exists(_settingsPath))
        {
            try
            {
                string json = File.ReadAllText(_settingsPath);
                loadedSettings = JsonSerializer.Deserialize<List<HouseIconSetting>>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading house icon settings: {ex.Message}");
            }
        }

        foreach (var typeName in allHouseTypes)
        {
            // Matching ignores case; if the file has duplicates for a type, the first one wins.
            var existingSetting = loadedSettings?.FirstOrDefault(s => 
                string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
            
            if (existingSetting != null)
            {
                // The name is rewritten to the lower-case spelling from the list, so a file entry
                // named "Castle" is stored and later saved as "castle".
                existingSetting.Name = typeName;
                _settings.Add(existingSetting);
            }
            else
            {
                // Rotation and skew are not set here, so they keep whatever defaults
                // HouseIconSetting gives them.
                _settings.Add(new HouseIconSetting { Name = typeName, ScaleX = 1.0, ScaleY = 1.0, OffsetX = 0, OffsetY = 0, LabelOffsetX = 0, LabelOffsetY = 0 });
            }
        }
        
        // Sorting builds a new list, and the cache is pointed at that list so the static lookups
        // and the editor share it.
        _settings = _settings.OrderBy(s => s.Name).ToList();
        _cachedSettings = _settings;
        _cacheLoaded = true;
    }

    private void PopulateList()
    {
        // The list is not observable, so ItemsSource is cleared and reassigned to make the
        // ListView show changed values. Clearing it also drops the selection, so the index is
        // remembered and restored when it is still in range.
        int selectedIndex = HouseListView.SelectedIndex;
        
        HouseListView.ItemsSource = null;
        HouseListView.ItemsSource = _settings;
        
        if (selectedIndex >= 0 && selectedIndex < _settings.Count)
        {
            HouseListView.SelectedIndex = selectedIndex;
        }
    }

    private void HouseListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedSetting = HouseListView.SelectedItem as HouseIconSetting;
        
        if (_selectedSetting != null)
        {
            EditorGrid.IsEnabled = true;
            SelectedHouseLabel.Text = $"Editing: {_selectedSetting.Name}";
            UpdateUIFromSelectedSetting();
        }
        else
        {
            EditorGrid.IsEnabled = false;
            SelectedHouseLabel.Text = "Select a house type to edit";
        }
    }

    private void UpdateUIFromSelectedSetting()
    {
        if (_selectedSetting == null) return;

        // Slider_ValueChanged reads every slider, so without this guard the first assignment would
        // copy the other sliders' old values into the setting before they were updated.
        _isUpdating = true;

        ScaleXSlider.Value = _selectedSetting.ScaleX;
        ScaleYSlider.Value = _selectedSetting.ScaleY;
        OffsetXSlider.Value = _selectedSetting.OffsetX;
        OffsetYSlider.Value = _selectedSetting.OffsetY;
        LabelOffsetXSlider.Value = _selectedSetting.LabelOffsetX;
        LabelOffsetYSlider.Value = _selectedSetting.LabelOffsetY;
        RotationSlider.Value = _selectedSetting.Rotation;

        ScaleXText.Text = _selectedSetting.ScaleX.ToString("F2");
        ScaleYText.Text = _selectedSetting.ScaleY.ToString("F2");
        OffsetXText.Text = _selectedSetting.OffsetX.ToString("F2");
        OffsetYText.Text = _selectedSetting.OffsetY.ToString("F2");
        LabelOffsetXText.Text = _selectedSetting.LabelOffsetX.ToString("F2");
        LabelOffsetYText.Text = _selectedSetting.LabelOffsetY.ToString("F2");
        RotationText.Text = _selectedSetting.Rotation.ToString("F2") + "°";

        SkewXSlider.Value = _selectedSetting.SkewX;
        SkewYSlider.Value = _selectedSetting.SkewY;
        SkewXText.Text = _selectedSetting.SkewX.ToString("F2");
        SkewYText.Text = _selectedSetting.SkewY.ToString("F2");

        _isUpdating = false;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Any slider change re-reads all nine sliders, so one handler can serve every slider.
        if (_isUpdating || _selectedSetting == null) return;

        // Values are rounded to two decimals, so a slider at 1.236 stores 1.24 and shows "1.24".
        _selectedSetting.ScaleX = Math.Round(ScaleXSlider.Value, 2);
        _selectedSetting.ScaleY = Math.Round(ScaleYSlider.Value, 2);
        _selectedSetting.OffsetX = Math.Round(OffsetXSlider.Value, 2);
        _selectedSetting.OffsetY = Math.Round(OffsetYSlider.Value, 2);
        _selectedSetting.LabelOffsetX = Math.Round(LabelOffsetXSlider.Value, 2);
        _selectedSetting.LabelOffsetY = Math.Round(LabelOffsetYSlider.Value, 2);
        _selectedSetting.Rotation = Math.Round(RotationSlider.Value, 2);

        ScaleXText.Text = _selectedSetting.ScaleX.ToString("F2");
        ScaleYText.Text = _selectedSetting.ScaleY.ToString("F2");
        OffsetXText.Text = _selectedSetting.OffsetX.ToString("F2");
        OffsetYText.Text = _selectedSetting.OffsetY.ToString("F2");
        LabelOffsetXText.Text = _selectedSetting.LabelOffsetX.ToString("F2");
        LabelOffsetYText.Text = _selectedSetting.LabelOffsetY.ToString("F2");
        RotationText.Text = _selectedSetting.Rotation.ToString("F2") + "°";

        _selectedSetting.SkewX = Math.Round(SkewXSlider.Value, 2);
        _selectedSetting.SkewY = Math.Round(SkewYSlider.Value, 2);
        SkewXText.Text = _selectedSetting.SkewX.ToString("F2");
        SkewYText.Text = _selectedSetting.SkewY.ToString("F2");

        // The selected setting is an element of _settings, so the cache already reflects the edit;
        // this assignment keeps the cache pointing at the current list.
        _cachedSettings = _settings;
        _cacheLoaded = true;
        
        DebugLogger.LogHouseIcon("SliderChanged", $"{_selectedSetting.Name}: SX={_selectedSetting.ScaleX:F2}, SY={_selectedSetting.ScaleY:F2}");

        // The whole list is written to disk on every slider movement, not only when the user
        // finishes dragging.
        PopulateList();
        SaveSettings();

        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ValueText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_selectedSetting == null) return;
        SyncTextToSlider();
    }

    private void ValueText_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the text and clears focus. Clearing focus then raises LostFocus, which
        // runs SyncTextToSlider again on text that has already been normalized.
        if (e.Key == Key.Enter)
        {
            if (_selectedSetting == null) return;
            SyncTextToSlider();
            Keyboard.ClearFocus();
        }
    }

    private void SyncTextToSlider()
    {
        if (_selectedSetting == null) return;

        // Each box is parsed on its own, so text that does not parse leaves only that value and
        // its box unchanged. Parsing uses the current culture's number format.
        try
        {
            // The guard is set while the sliders are moved, so Slider_ValueChanged does not
            // overwrite these values with the other sliders' values; finally clears it even if
            // saving or a listener throws.
            _isUpdating = true;

            if (double.TryParse(ScaleXText.Text, out double newScaleX))
            {
                // Scale is limited to 0.1–3.0: entering "5" rounds to 5, Math.Min gives 3.0,
                // Math.Max keeps 3.0, and the box then shows "3.00".
                _selectedSetting.ScaleX = Math.Max(0.1, Math.Min(3.0, Math.Round(newScaleX, 2)));
                ScaleXSlider.Value = _selectedSetting.ScaleX;
                ScaleXText.Text = _selectedSetting.ScaleX.ToString("F2");
            }

            if (double.TryParse(ScaleYText.Text, out double newScaleY))
            {
                _selectedSetting.ScaleY = Math.Max(0.1, Math.Min(3.0, Math.Round(newScaleY, 2)));
                ScaleYSlider.Value = _selectedSetting.ScaleY;
                ScaleYText.Text = _selectedSetting.ScaleY.ToString("F2");
            }

            if (double.TryParse(OffsetXText.Text, out double newOffsetX))
            {
                // Icon and label offsets are each limited to -100 to 100.
                _selectedSetting.OffsetX = Math.Max(-100, Math.Min(100, Math.Round(newOffsetX, 2)));
                OffsetXSlider.Value = _selectedSetting.OffsetX;
                OffsetXText.Text = _selectedSetting.OffsetX.ToString("F2");
            }

            if (double.TryParse(OffsetYText.Text, out double newOffsetY))
            {
                _selectedSetting.OffsetY = Math.Max(-100, Math.Min(100, Math.Round(newOffsetY, 2)));
                OffsetYSlider.Value = _selectedSetting.OffsetY;
                OffsetYText.Text = _selectedSetting.OffsetY.ToString("F2");
            }

            if (double.TryParse(LabelOffsetXText.Text, out double newLabelOffsetX))
            {
                _selectedSetting.LabelOffsetX = Math.Max(-100, Math.Min(100, Math.Round(newLabelOffsetX, 2)));
                LabelOffsetXSlider.Value = _selectedSetting.LabelOffsetX;
                LabelOffsetXText.Text = _selectedSetting.LabelOffsetX.ToString("F2");
            }

            if (double.TryParse(LabelOffsetYText.Text, out double newLabelOffsetY))
            {
                _selectedSetting.LabelOffsetY = Math.Max(-100, Math.Min(100, Math.Round(newLabelOffsetY, 2)));
                LabelOffsetYSlider.Value = _selectedSetting.LabelOffsetY;
                LabelOffsetYText.Text = _selectedSetting.LabelOffsetY.ToString("F2");
            }

            // The degree sign added for display is removed before parsing; rotation is limited to
            // -180 to 180.
            if (double.TryParse(RotationText.Text.Replace("°", "").Trim(), out double newRotation))
            {
                _selectedSetting.Rotation = Math.Max(-180, Math.Min(180, Math.Round(newRotation, 2)));
                RotationSlider.Value = _selectedSetting.Rotation;
                RotationText.Text = _selectedSetting.Rotation.ToString("F2") + "°";
            }

            if (double.TryParse(SkewXText.Text, out double newSkewX))
            {
                // Skew on each axis is limited to -90 to 90.
                _selectedSetting.SkewX = Math.Max(-90, Math.Min(90, Math.Round(newSkewX, 2)));
                SkewXSlider.Value = _selectedSetting.SkewX;
                SkewXText.Text = _selectedSetting.SkewX.ToString("F2");
            }

            if (double.TryParse(SkewYText.Text, out double newSkewY))
            {
                _selectedSetting.SkewY = Math.Max(-90, Math.Min(90, Math.Round(newSkewY, 2)));
                SkewYSlider.Value = _selectedSetting.SkewY;
                SkewYText.Text = _selectedSetting.SkewY.ToString("F2");
            }

            _cachedSettings = _settings;
            _cacheLoaded = true;

            PopulateList();
            SaveSettings();

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    /// <summary>
    /// Writes the full list as indented JSON to the current set's file, creating its folder if
    /// needed. Failures are only written to the console, so edits stay in memory but not on disk.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(_settings, options);
            string dir = Path.GetDirectoryName(_settingsPath)!;
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_settingsPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving house icon settings: {ex.Message}");
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The list is rebuilt from the file on disk, and the selection is cleared, so the editor
        // starts with no house selected.
        LoadSettings();
        
        PopulateList();
        HouseListView.SelectedItem = null;
        EditorGrid.IsEnabled = false;
        SelectedHouseLabel.Text = "Select a house type to edit";
        
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSetting == null) return;

        // Only the selected house type is reset, and only after the user confirms with Yes.
        var result = MessageBox.Show(
            $"Reset settings for '{_selectedSetting.Name}' to defaults?",
            "Confirm Reset",
            MessageBoxButton.YesNo);

        if (result == MessageBoxResult.Yes)
        {
            _selectedSetting.ScaleX = 1.0;
            _selectedSetting.ScaleY = 1.0;
            _selectedSetting.OffsetX = 0;
            _selectedSetting.OffsetY = 0;
            _selectedSetting.LabelOffsetX = 0;
            _selectedSetting.LabelOffsetY = 0;
            _selectedSetting.Rotation = 0;
            _selectedSetting.SkewX = 0;
            _selectedSetting.SkewY = 0;

            // The UI is refreshed under the update guard, so the new slider positions do not
            // trigger edits before the defaults are saved.
            UpdateUIFromSelectedSetting();
            SaveSettings();
            PopulateList();

            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Used by other code to get a house's transform. It returns null for a blank name, when no
    /// settings can be loaded, or when no entry matches.
    /// </summary>
    public static HouseIconSetting? GetSetting(string houseName)
    {
        if (string.IsNullOrWhiteSpace(houseName))
            return null;

        var cachedSettings = GetCachedSettings();
        return cachedSettings == null ? null : FindSetting(cachedSettings, houseName);
    }

    /// <summary>
    /// Loads from the active set's file only when the cache is empty or has not been loaded, and
    /// returns null when that load also gives no entries.
    /// </summary>
    private static List<HouseIconSetting>? GetCachedSettings()
    {
        if (_cacheLoaded && _cachedSettings.Count > 0)
        {
            return _cachedSettings;
        }

        LoadCacheFromFile(_activeSet);
        if (_cacheLoaded && _cachedSettings.Count > 0)
        {
            return _cachedSettings;
        }

        return null;
    }

    private static HouseIconSetting? FindSetting(List<HouseIconSetting> settings, string houseName)
    {
        // An exact case-insensitive name match is tried first.
        var setting = settings.FirstOrDefault(s => 
            s.Name.Equals(houseName, StringComparison.OrdinalIgnoreCase));
        
        if (setting != null)
        {
            return setting;
        }

        // If there is no exact match, the name is mapped to a house category and looked up again.
        // When the mapping returns the same name, that name has already failed above, so the
        // method returns null without searching again.
        var classified = MultiDetectionHelper.ClassifyHouseType(houseName);
        if (classified.Equals(houseName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return settings.FirstOrDefault(s => 
            s.Name.Equals(classified, StringComparison.OrdinalIgnoreCase));
    }
}
