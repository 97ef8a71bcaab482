/*
 * Runs a dialog that creates a new map marker or edits an existing one, and stores the result
 * through MarkerService. SetupNewMarker or EditMarker fills the fields, and the _targetMarker
 * field they set decides whether Save_Click adds a new marker or changes the existing object in
 * place. Save_Click checks the input, resolves the target category and saves the affected category
 * files. It also remembers the chosen category in the settings when adding. Changing the type or
 * the icon text refreshes the icon preview and hides the tilt/scale option for boat markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using UOAMClient.Models;
using UOAMClient.Services;
using Microsoft.Win32;
using System.IO;

namespace UOAMClient
{
    public partial class MarkerEditWindow : Window
    {
        /// <summary>
        /// Supplies the type list, the category list and the category lookups, moves and saves used
        /// by Save_Click.
        /// </summary>
        private readonly MarkerService _markerService;
        /// <summary>
        /// Optional; when null, the last-used category is neither read nor written.
        /// </summary>
        private readonly SettingsService? _settingsService;
        /// <summary>
        /// Null means add mode. Otherwise it is the live marker object, which Save_Click edits
        /// directly rather than copying.
        /// </summary>
        private MapMarker? _targetMarker;

        public MarkerEditWindow(MarkerService markerService, IEnumerable<string>? availableIcons = null, SettingsService? settingsService = null)
        {
            // Must run first, because the statements below use the XAML controls it creates.
            InitializeComponent();
            _markerService = markerService;
            _settingsService = settingsService;
            
            // Populate types from the marker service, or fall back to the given list
            TypeInput.ItemsSource = markerService.AvailableTypes.Any() 
                ? markerService.AvailableTypes.ToList() 
                : (availableIcons ?? new[] { "point", "bank", "inn", "mage", "provisioner", "tailor", "stable", "healer", "dungeon", "moongate" }); // Fallback
            
            // Add event handler for type changes to update icon preview
            TypeInput.SelectionChanged += (s, e) => 
            {
                // The icon preview may fall back to the type's default icon, and the boat check
                // depends on the type, so both are refreshed on every type change.
                UpdateIconPreview();
                UpdateTiltScaleVisibility();
            };
            
            // Categories are listed by name, so SelectedItem is a string that later lookups treat
            // as a category name.
            CategoryInput.ItemsSource = _markerService.GetCategories().Select(c => c.Name).ToList();
        }

        public void SetupNewMarker(int x, int y)
        {
            // Clears any marker from an earlier EditMarker call so that Save_Click adds instead of
            // overwriting it.
            _targetMarker = null;
            NameInput.Text = "New Marker";
            XInput.Text = x.ToString();
            YInput.Text = y.ToString();
            TypeInput.SelectedItem = "point";
            ColorInput.Text = "white";
            IconInput.Text = string.Empty; // User can browse to set, otherwise default is used
            ZoomInput.Text = "0.0";
            // Null leaves the tilt/scale choice unset instead of forcing true or false.
            TiltScaleInput.IsChecked = null;
            UpdateTiltScaleVisibility();
            
            Title = "New Marker";
            // Restores the last-used category only if it is still in the list; otherwise it picks
            // the first entry.
            if (CategoryInput.Items.Count > 0)
            {
                var lastUsedCategory = _settingsService?.Settings.LastMarkerCategory;
                if (!string.IsNullOrEmpty(lastUsedCategory) && CategoryInput.Items.Contains(lastUsedCategory))
                {
                    CategoryInput.SelectedItem = lastUsedCategory;
                }
                else
                {
                    CategoryInput.SelectedIndex = 0;
                }
            }
        }

        public void EditMarker(MapMarker marker)
        {
            _targetMarker = marker;
            NameInput.Text = marker.Name;
            XInput.Text = marker.X.ToString();
            YInput.Text = marker.Y.ToString();
            TypeInput.SelectedItem = marker.Type;
            ColorInput.Text = marker.Color;
            IconInput.Text = marker.IconFile;
            ZoomInput.Text = marker.MinimumZoom.ToString();
            TiltScaleInput.IsChecked = marker.IconTiltsAndScales;
            UpdateTiltScaleVisibility();
            
            Title = "Edit Marker";
            // The marker's category is found by matching its SourceFile to a category FileName; if
            // nothing matches, the current selection stays as it is.
            var currentCategory = _markerService.GetCategories().FirstOrDefault(c => c.FileName == marker.SourceFile);
            if (currentCategory != null) CategoryInput.SelectedItem = currentCategory.Name;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameInput.Text)) { MessageBox.Show("Please enter a name."); return; }
            // Both values must parse as whole numbers, so input such as "12.5" is rejected and the
            // window stays open.
            if (!int.TryParse(XInput.Text, out int x) || !int.TryParse(YInput.Text, out int y)) { MessageBox.Show("Invalid coordinates."); return; }

            // With nothing selected the marker goes to the "Custom.csv" category.
            string? categoryName = CategoryInput.SelectedItem as string ?? "Custom.csv";
            // Can be null when no category has this name; the add branch creates it, and the
            // update branch falls back to the marker's own category.
            var category = _markerService.GetCategory(categoryName);

            // Parse zoom value
            if (!double.TryParse(ZoomInput.Text, out double minZoom)) minZoom = 0.0;
            // Boat markers always store null for tilt/scale, whatever the checkbox shows.
            // Unparsable zoom text such as "abc" is saved as 0.0.
            var iconTiltsAndScales = IsEditingBoatMarker() ? null : TiltScaleInput.IsChecked;

            if (_targetMarker == null)
            {
                // ADD NEW MARKER
                var newMarker = new MapMarker 
                { 
                    Name = NameInput.Text,
                    X = x, 
                    Y = y, 
                    Type = TypeInput.SelectedItem as string ?? "point",
                    Color = ColorInput.Text,
                    IconFile = ResolveIconFileForSave(IconInput.Text, TypeInput.SelectedItem as string),
                    MinimumZoom = minZoom,
                    IconTiltsAndScales = iconTiltsAndScales,
                    IsVisible = true
                };

                // A missing category (a new install has no marker file) is created as a CSV file
                // in Data/, which the next start loads again.
                category ??= _markerService.GetOrCreateCategory(categoryName);
                category.Markers.Add(newMarker);
                // The category is enabled before saving, so a category that was switched off still
                // shows the new marker.
                _markerService.SetCategoryEnabled(category.Name, true); // ensure it's on
                _markerService.SaveCategory(category.Name);
                
                // Remember the selected category for next time
                if (_settingsService != null)
                {
                    // Saves the name that was actually used, which may be the "Custom.csv"
                    // fallback.
                    _settingsService.Settings.LastMarkerCategory = categoryName;
                    _settingsService.SaveSettings();
                }
            }
            else
            {
                // UPDATE EXISTING
                _targetMarker.Name = NameInput.Text;
                _targetMarker.X = x;
                _targetMarker.Y = y;
                _targetMarker.Type = TypeInput.SelectedItem as string ?? "point";
                _targetMarker.Color = ColorInput.Text;
                _targetMarker.IconFile = ResolveIconFileForSave(IconInput.Text, TypeInput.SelectedItem as string);
                _targetMarker.MinimumZoom = minZoom;
                _targetMarker.IconTiltsAndScales = iconTiltsAndScales;

                // The edits are saved to the category that holds the marker. A category picked in
                // the box moves the marker there, and MoveMarker saves both files.
                var ownCategory = _markerService.GetCategories().FirstOrDefault(c => c.Markers.Contains(_targetMarker));
                // The marker is moved only when its owning category is known, the box has a
                // selection, that category exists and it differs from the owner. Otherwise the
                // owning category, or failing that the picked one, is saved. If neither is found,
                // nothing is written even though the marker object was already changed.
                if (ownCategory != null && category != null && CategoryInput.SelectedItem != null && ownCategory != category)
                    _markerService.MoveMarker(_targetMarker, ownCategory.Name, category.Name);
                else if ((ownCategory ?? category) is { } savedCategory)
                    _markerService.SaveCategory(savedCategory.Name);
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Non-blank text typed by the user wins and is trimmed; blank text takes the default icon
        /// of the type. For example, an empty field with type "bank" gives
        /// GetDefaultType("bank").Icon, and with no type selected it uses "point".
        /// </summary>
        private static string ResolveIconFileForSave(string iconInput, string? typeName)
        {
            if (!string.IsNullOrWhiteSpace(iconInput))
            {
                return iconInput.Trim();
            }

            return MarkerType.GetDefaultType(typeName ?? "point").Icon;
        }

        private bool IsEditingBoatMarker()
        {
            // Uses the combo box text when nothing is selected, so a typed type name is still
            // checked.
            var selectedType = TypeInput.SelectedItem as string ?? TypeInput.Text;
            // Passes the icon as it would be saved and the existing marker's MultiGraphic (null in
            // add mode), so the check matches what Save_Click will store.
            return MultiDetectionHelper.UsesBoatMarker(selectedType, ResolveIconFileForSave(IconInput.Text, selectedType), _targetMarker?.MultiGraphic);
        }

        private void UpdateTiltScaleVisibility()
        {
            // Called after every field change, so the option is hidden for boat markers and shown
            // again for others.
            var showTiltScale = !IsEditingBoatMarker();
            var visibility = showTiltScale ? Visibility.Visible : Visibility.Collapsed;
            TiltScaleLabel.Visibility = visibility;
            TiltScaleInput.Visibility = visibility;

            if (!showTiltScale)
                TiltScaleInput.IsChecked = null;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void BrowseIcon_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Icon files (*.cur;*.png;*.gif;*.ico)|*.cur;*.png;*.gif;*.ico|All files (*.*)|*.*";
            dlg.InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (dlg.ShowDialog() == true)
            {
                // Extract just the filename
                string selectedFile = Path.GetFileName(dlg.FileName);
                IconInput.Text = selectedFile;
            }
        }

        private void IconInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The boat check uses the resolved icon, so editing the icon text can also change
            // whether tilt/scale is shown.
            UpdateIconPreview();
            UpdateTiltScaleVisibility();
        }

        /// <summary>
        /// Tries each source in order and stops at the first file that exists: the icon field, the
        /// type's default icon, the type name with each extension, then point.png. If none exists,
        /// the preview is cleared.
        /// </summary>
        private void UpdateIconPreview()
        {
            try
            {
                string iconFileName = IconInput.Text;
                string? typeName = TypeInput.SelectedItem as string;
                
                // First, try the icon field if it's set
                if (!string.IsNullOrEmpty(iconFileName))
                {
                    string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", iconFileName);
                    
                    // A missing file is not an error; lookup falls through to the type-based icons
                    // below.
                    if (File.Exists(iconPath))
                    {
                        IconPreview.Source = new BitmapImage(new System.Uri(iconPath));
                        return;
                    }
                }
                
                // If icon field is empty, use the Type's default icon
                if (!string.IsNullOrEmpty(typeName))
                {
                    var markerType = MarkerType.GetDefaultType(typeName);
                    if (!string.IsNullOrEmpty(markerType.Icon))
                    {
                        string typePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", markerType.Icon);
                        if (File.Exists(typePath))
                        {
                            IconPreview.Source = new BitmapImage(new System.Uri(typePath));
                            return;
                        }
                    }
                    
                    // Fallback: Try to load default type icon by naming convention
                    // For types like "point", look for "point.cur", "point.png", etc.
                    string[] extensions = { ".cur", ".png", ".gif", ".ico" };
                    foreach (var ext in extensions)
                    {
                        // Lowercases the type, so type "Bank" tries bank.cur, bank.png, bank.gif
                        // and then bank.ico in the Data folder.
                        string defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", typeName.ToLower() + ext);
                        if (File.Exists(defaultPath))
                        {
                            IconPreview.Source = new BitmapImage(new System.Uri(defaultPath));
                            return;
                        }
                    }
                }
                
                // Ultimate fallback: try to find point.png
                string pointPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "point.png");
                if (File.Exists(pointPath))
                {
                    IconPreview.Source = new BitmapImage(new System.Uri(pointPath));
                }
                else
                {
                    IconPreview.Source = null; // No preview available
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable image, is written to the console only and
                // leaves the preview empty instead of interrupting editing.
                Console.WriteLine($"Error updating icon preview: {ex.Message}");
                IconPreview.Source = null;
            }
        }
    }
}
