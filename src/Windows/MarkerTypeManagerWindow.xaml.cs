/*
 * Lets the user view and edit per-type marker display settings (name, color, font, size, icon,
 * minimum zoom and visibility flags) and save them to Data/marker_types.json under the application
 * folder. At construction the saved types are read, the built-in names and any types used by
 * existing markers are added for whatever is missing, and the sorted keys fill the type list.
 * Selecting a type rebuilds the property editors on the right; each editor writes straight into
 * the selected MarkerType object through UpdateProperty. Edits live only in memory until Save
 * serializes the whole dictionary and closes the window with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Models;
using Microsoft.Win32;

namespace UOAMClient.Windows
{
    public partial class MarkerTypeManagerWindow : Window
    {
        /// <summary>
        /// Keyed by type name; holds the MarkerType objects that the editors change in place, so
        /// this dictionary is the only copy that Save writes out.
        /// </summary>
        private Dictionary<string, MarkerType> _markerTypes = new Dictionary<string, MarkerType>();
        /// <summary>
        /// The entry shown in the property panel; UpdateProperty writes into it, and it stays null
        /// until a list item is selected.
        /// </summary>
        private MarkerType _currentType = null;
        /// <summary>
        /// Optional; when null, EnsureDefaultTypes adds only the built-in names and does not scan
        /// existing markers.
        /// </summary>
        private readonly Services.MarkerService _markerService;

        public MarkerTypeManagerWindow(Services.MarkerService markerService = null)
        {
            InitializeComponent();
            _markerService = markerService;
            // Loading has to come before filling the list, because PopulateTypeList shows only the
            // keys already in _markerTypes.
            LoadMarkerTypes();
            PopulateTypeList();
        }

        private void LoadMarkerTypes()
        {
            // Resolved from the executable's folder, not the working directory, so it matches the
            // path that SaveButton_Click writes.
            string markerTypesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "marker_types.json");
            
            // With no file, the dictionary stays empty and EnsureDefaultTypes below supplies every
            // entry.
            if (File.Exists(markerTypesPath))
            {
                try
                {
                    string json = File.ReadAllText(markerTypesPath);
                    // A JSON literal null gives back null, which the check below turns into
                    // keeping the empty dictionary.
                    var loadedTypes = JsonSerializer.Deserialize<Dictionary<string, MarkerType>>(json);
                    if (loadedTypes != null)
                    {
                        _markerTypes = loadedTypes;
                    }
                }
                catch (Exception ex)
                {
                    // A read or parse error is only reported; loading goes on with the empty
                    // dictionary, so the defaults still appear.
                    MessageBox.Show($"Error loading marker types: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Add any missing default marker types
            EnsureDefaultTypes();
        }

        /// <summary>
        /// Adds a default entry for each known type name that has no key yet; existing entries,
        /// loaded or edited, are never overwritten.
        /// </summary>
        private void EnsureDefaultTypes()
        {
            // Get all unique marker types from the various sources
            HashSet<string> allTypes = new HashSet<string>();

            // Built-in types - Master list
            string[] hardcodedTypes = new string[] {
                "agapite", "body of water", "bronze", "castle", "copper", "dull",
                "dungeon", "fortress", "gold", "graveyard", "iron", "island",
                "keep", "landmark", "large house", "log cabin", "marble patio",
                "marble shop", "Minax's Fortress", "moongate", "patio house",
                "ruins", "sandstone patio", "scenic", "shadow", "shrine",
                "small house", "small tower", "stone shop", "teleporter",
                "tent", "Terrain", "tower", "town", "treasure", "two story house", "valorite", "vertie", "villa", "rogues guild", "point"
            };
            
            // The HashSet merges duplicates, so a name present both here and on a marker gets one
            // entry.
            foreach (var type in hardcodedTypes)
            {
                // Keys made here are lowercase, e.g. "Minax's Fortress" becomes "minax's
                // fortress"; the lookup below is exact, so a stored key differing only in case
                // does not count as present.
                allTypes.Add(type.ToLower()); // Use lowercase for consistency
            }

            // Get all unique types from existing markers
            if (_markerService != null)
            {
                // Collects every type string used by current markers so that each one has
                // something to configure.
                var categories = _markerService.GetCategories();
                foreach (var category in categories)
                {
                    foreach (var marker in category.Markers)
                    {
                        // Markers with a null or empty type are skipped, so no entry with an empty
                        // key is created.
                        if (!string.IsNullOrEmpty(marker.Type))
                        {
                            allTypes.Add(marker.Type.ToLower()); // Use lowercase for consistency
                        }
                    }
                }
            }

            // Create missing types
            foreach (var type in allTypes)
            {
                if (!_markerTypes.ContainsKey(type))
                {
                    // MarkerType.GetDefaultType provides the starting settings for a name that has
                    // no saved entry.
                    _markerTypes[type] = MarkerType.GetDefaultType(type);
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds the list from the dictionary keys, so every add or reset shows up
        /// after calling this.
        /// </summary>
        private void PopulateTypeList()
        {
            TypeListBox.Items.Clear();
            
            // Ordered by key with the default string comparison, so the list is alphabetical
            // whatever the dictionary order is.
            var sortedTypes = _markerTypes.Keys.OrderBy(k => k);
            foreach (var type in sortedTypes)
            {
                TypeListBox.Items.Add(type);
            }
        }

        private void TypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection happens after the list is cleared or when ResetDefaultsButton_Click
            // calls this directly; a placeholder replaces the stale editors.
            if (TypeListBox.SelectedItem == null)
            {
                PropertiesPanel.Children.Clear();
                PropertiesPanel.Children.Add(new TextBlock { Text = "Select a type to configure", FontStyle = FontStyles.Italic, Foreground = System.Windows.Media.Brushes.Gray });
                return;
            }

            // List items are the dictionary keys themselves, so the string always resolves with
            // the indexer below.
            string selectedType = TypeListBox.SelectedItem.ToString();
            _currentType = _markerTypes[selectedType];
            
            // The panel is built again on each selection so its editors are bound to the new
            // _currentType.
            CreatePropertiesPanel();
        }

        /// <summary>
        /// Builds one editor row for each MarkerType setting; the order of the calls is the order
        /// of the rows on screen.
        /// </summary>
        private void CreatePropertiesPanel()
        {
            // Guards direct calls made before any selection.
            if (_currentType == null) return;

            // The old editors have to go, or their change handlers would stay on screen beside the
            // new ones.
            PropertiesPanel.Children.Clear();

            // Name field
            AddProperty("Name", "Name:", _currentType.Name, false);

            // Color field with color picker
            AddColorProperty("Color", "Color:", _currentType.Color);

            // Font field
            AddProperty("Font", "Font:", _currentType.Font);

            // Font Size
            AddNumericProperty("FontSize", "Font Size:", _currentType.FontSize, 6, 24);

            // Icon
            AddIconProperty("Icon", "Icon:", _currentType.Icon);
            
            // Minimum Zoom
            AddZoomProperty("MinimumZoom", "Minimum Zoom:", _currentType.MinimumZoom);

            // IconTiltsAndScales - not for boat markers (they have their own)
            if (!Services.MultiDetectionHelper.UsesBoatMarker(_currentType.Name, _currentType.Icon))
            {
                // Left out when the helper reports that this name or icon uses a boat marker, so
                // that setting is not editable for those types.
                AddBooleanProperty("IconTiltsAndScales", "Icon Tilts and Scales:", _currentType.IconTiltsAndScales);
            }

            // IsVisible
            AddBooleanProperty("IsVisible", "Is Visible:", _currentType.IsVisible);

            // HideLabels
            AddBooleanProperty("HideLabels", "Hide Labels:", _currentType.HideLabels);
        }

        /// <summary>
        /// Generic text row; editable is false for Name, so a type's name cannot be changed here
        /// and stays equal to its key.
        /// </summary>
        private void AddProperty(string propertyName, string label, string value, bool editable = true)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            var textBox = new TextBox { Text = value, Width = 200, IsEnabled = editable };
            // Attached after Text is set, so building the row does not write the same value back
            // into the type.
            textBox.TextChanged += (s, e) => UpdateProperty(propertyName, textBox.Text);
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(textBox);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Text row for an icon file name, with a Browse button and a 48x48 preview that follows
        /// every change to the text.
        /// </summary>
        private void AddIconProperty(string propertyName, string label, string value)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            // The text is a file name relative to Data/MapIcons, not a full path.
            var textBox = new TextBox { Text = value, Width = 120, Height = 22 };
            
            // Preview Border
            var iconPreview = new System.Windows.Controls.Border
            {
                Width = 48,
                Height = 48,
                Margin = new Thickness(5, 0, 0, 0),
                BorderBrush = System.Windows.Media.Brushes.Gold,
                BorderThickness = new Thickness(1),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30))
            };
            // Draws the preview once for the starting value, because the TextChanged handler runs
            // only on later edits.
            UpdateIconPreview(iconPreview, value);
            
            // Browse button
            var browseButton = new Button
            {
                Content = "Browse...",
                Width = 60,
                Height = 22,
                Margin = new Thickness(5, 0, 0, 0)
            };
            // The dialog writes into this row's text box, which in turn fires the handler below.
            browseButton.Click += (s, e) => BrowseForIcon(textBox, iconPreview);
            
            // Each keystroke stores the raw text on the type and redraws the preview, even when
            // the file does not exist yet.
            textBox.TextChanged += (s, e) => 
            {
                UpdateProperty(propertyName, textBox.Text);
                UpdateIconPreview(iconPreview, textBox.Text);
            };
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(textBox);
            stackPanel.Children.Add(browseButton);
            stackPanel.Children.Add(iconPreview);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Fills the icon text box from a file picker, starting in Data/MapIcons.
        /// </summary>
        private void BrowseForIcon(TextBox textBox, System.Windows.Controls.Border iconPreview)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Icon File",
                Filter = "Icon Files (*.cur;*.png)|*.cur;*.png|Cursor Files (*.cur)|*.cur|PNG Files (*.png)|*.png|All Files (*.*)|*.*",
                InitialDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "MapIcons")
            };

            // ShowDialog returns a nullable bool; only an explicit true counts as a pick, so
            // cancel leaves the text as it was.
            if (dialog.ShowDialog() == true)
            {
                // Use just the filename, not the full path
                string fileName = System.IO.Path.GetFileName(dialog.FileName);
                // Only the name is kept, so a file chosen outside Data/MapIcons gets stored but
                // will preview as "Not Found".
                textBox.Text = fileName;
                UpdateIconPreview(iconPreview, fileName);
            }
        }

        /// <summary>
        /// Puts into the preview one of four things: the image, "No Icon", "Not Found" or "Error".
        /// </summary>
        private void UpdateIconPreview(System.Windows.Controls.Border preview, string iconFileName)
        {
            // Cleared first so an earlier image or message does not stay when the new name
            // resolves to nothing.
            preview.Child = null; // Clear previous content
            
            // Empty and null names both show "No Icon" without touching the disk.
            if (string.IsNullOrEmpty(iconFileName))
            {
                // No icon - show default text
                var noIconText = new TextBlock
                {
                    Text = "No Icon",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                preview.Child = noIconText;
                return;
            }

            try
            {
                // Try the file name as given first
                string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "MapIcons", iconFileName);
                
                // Tries the name exactly as typed first, e.g. "tower.png" means
                // Data/MapIcons/tower.png.
                if (System.IO.File.Exists(iconPath))
                {
                    // BeginInit and EndInit bracket the property settings so that the image is
                    // decoded once, with all options applied.
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(iconPath);
                    // OnLoad reads the whole file during EndInit, so the icon file is not kept
                    // open after the preview is built.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Decoding at 44 pixels keeps memory small and leaves a small margin inside
                    // the 48-pixel border.
                    image.DecodePixelWidth = 44;  // Slightly smaller than border for padding
                    image.DecodePixelHeight = 44;
                    image.EndInit();
                    // A frozen bitmap cannot change afterwards and can be shared across threads.
                    image.Freeze(); // Make it thread-safe and prevent modification
                    
                    var imageControl = new System.Windows.Controls.Image
                    {
                        Source = image,
                        Width = 44,
                        Height = 44,
                        Stretch = System.Windows.Media.Stretch.Uniform
                    };
                    
                    preview.Child = imageControl;
                }
                else
                {
                    // Try .cur extension if filename doesn't have extension
                    if (!iconFileName.Contains('.'))
                    {
                        // Fallback for a name with no dot at all: "tower" is tried as "tower.cur";
                        // a name such as "tower.png" that failed above gets no second try.
                        string curPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "MapIcons", iconFileName + ".cur");
                        // If the .cur file is missing as well, control falls through to the "Not
                        // Found" text.
                        if (System.IO.File.Exists(curPath))
                        {
                            var image = new System.Windows.Media.Imaging.BitmapImage();
                            image.BeginInit();
                            image.UriSource = new Uri(curPath);
                            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            image.DecodePixelWidth = 44;
                            image.DecodePixelHeight = 44;
                            image.EndInit();
                            image.Freeze();
                            
                            var imageControl = new System.Windows.Controls.Image
                            {
                                Source = image,
                                Width = 44,
                                Height = 44,
                                Stretch = System.Windows.Media.Stretch.Uniform
                            };
                            
                            preview.Child = imageControl;
                            return;
                        }
                    }
                    
                    // Icon file not found
                    var notFoundText = new TextBlock
                    {
                        Text = "Not Found",
                        Foreground = System.Windows.Media.Brushes.Red,
                        FontSize = 10,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                    // Red text marks a name that resolved to no file under either path.
                    preview.Child = notFoundText;
                }
            }
            catch
            {
                // Error loading icon
                var errorText = new TextBlock
                {
                    Text = "Error",
                    Foreground = System.Windows.Media.Brushes.Red,
                    FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Any exception from building the path, the Uri or the decode ends here, so a
                // damaged file shows "Error" instead of stopping the window.
                preview.Child = errorText;
            }
        }

        /// <summary>
        /// Color row with a hex text box, a system color dialog and a swatch that follows the text.
        /// </summary>
        private void AddColorProperty(string propertyName, string label, string value)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            // The text is stored on the type as typed; only the swatch needs it to parse.
            var textBox = new TextBox { Text = value, Width = 100 };
            var colorButton = new Button { Content = "Choose", Width = 60, Margin = new Thickness(5, 0, 0, 0) };
            var colorPreview = new System.Windows.Controls.Border 
            { 
                Width = 30, 
                Height = 20, 
                Margin = new Thickness(5, 0, 0, 0), 
                BorderBrush = System.Windows.Media.Brushes.Black,
                BorderThickness = new Thickness(1)
            };
            
            // Paints the swatch once for the starting value, since the handler below only reacts
            // to later edits.
            UpdateColorPreview(colorPreview, value);
            
            // The property gets the raw text before the swatch is tried, so text that does not
            // parse is still saved as typed.
            textBox.TextChanged += (s, e) => 
            {
                UpdateProperty(propertyName, textBox.Text);
                UpdateColorPreview(colorPreview, textBox.Text);
            };
            
            // Uses the Windows Forms color dialog; picking a color sets the text box, which runs
            // the handler above.
            colorButton.Click += (s, e) => 
            {
                var dialog = new System.Windows.Forms.ColorDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    System.Drawing.Color color = dialog.Color;
                    // Formats the chosen color as six uppercase hex digits, dropping alpha; e.g.
                    // R=255, G=128, B=0 gives "#FF8000".
                    string hexColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                    textBox.Text = hexColor;
                }
            };
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(textBox);
            stackPanel.Children.Add(colorButton);
            stackPanel.Children.Add(colorPreview);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Paints the swatch from any string that WPF's ColorConverter accepts, such as "#FF8000"
        /// or "Red".
        /// </summary>
        private void UpdateColorPreview(System.Windows.Controls.Border preview, string color)
        {
            try
            {
                // ConvertFromString throws for text it cannot parse, and for null as well.
                var brush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
                preview.Background = brush;
            }
            catch
            {
                // White marks a value that did not parse; the stored property is left as it is.
                preview.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Integer row using a hosted Windows Forms NumericUpDown limited to min..max (6 to 24 for
        /// font size).
        /// </summary>
        private void AddNumericProperty(string propertyName, string label, int value, int min, int max)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            // Properties are assigned in the order written, so the range is set before Value; the
            // starting value has to lie inside it or NumericUpDown rejects it.
            var numericUpDown = new System.Windows.Forms.NumericUpDown 
            { 
                Minimum = min, 
                Maximum = max, 
                Value = value,
                Width = 100
            };
            
            // WindowsFormsHost is what lets the Windows Forms control sit inside the WPF
            // StackPanel.
            var host = new System.Windows.Forms.Integration.WindowsFormsHost { Child = numericUpDown };
            
            // NumericUpDown.Value is a decimal, so it is cast to int to match an int property; the
            // handler is attached after the starting value so setup writes nothing.
            numericUpDown.ValueChanged += (s, e) => UpdateProperty(propertyName, (int)numericUpDown.Value);
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(host);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Offers minimum zoom as a fixed set of steps from 1/8x to 8x, each one's number kept in
        /// the item's Tag.
        /// </summary>
        private void AddZoomProperty(string propertyName, string label, double value)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            
            // Create dropdown with specific values
            var comboBox = new ComboBox { Width = 100, SelectedValue = value };
            // The Tag holds the actual double value that gets stored; the Content is only the
            // label.
            comboBox.Items.Add(new ComboBoxItem { Content = "1/8x", Tag = 0.125 });
            comboBox.Items.Add(new ComboBoxItem { Content = "1/4x", Tag = 0.25 });
            comboBox.Items.Add(new ComboBoxItem { Content = "1/2x", Tag = 0.5 });
            comboBox.Items.Add(new ComboBoxItem { Content = "1x", Tag = 1.0 });
            comboBox.Items.Add(new ComboBoxItem { Content = "2x", Tag = 2.0 });
            comboBox.Items.Add(new ComboBoxItem { Content = "4x", Tag = 4.0 });
            comboBox.Items.Add(new ComboBoxItem { Content = "8x", Tag = 8.0 });
            
            // Select the current value
            foreach (ComboBoxItem item in comboBox.Items)
            {
                // Exact double comparison: 1.0 selects "1x", while a stored value outside the
                // seven steps, e.g. 3.0, leaves nothing selected.
                if ((double)item.Tag == value)
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
            
            // Attached after the starting item is picked, so building the row does not write the
            // value back.
            comboBox.SelectionChanged += (s, e) => 
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The boxed Tag is unboxed to double, so the property gets a double as its
                    // value.
                    UpdateProperty(propertyName, (double)selectedItem.Tag);
                }
            };
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(comboBox);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Checkbox row for a bool setting.
        /// </summary>
        private void AddBooleanProperty(string propertyName, string label, bool value)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var labelBlock = new TextBlock { Text = label, FontWeight = FontWeights.Bold, Width = 150 };
            // IsChecked is set before the handlers below exist, so building the row raises no
            // update.
            var checkBox = new CheckBox { IsChecked = value, Width = 200 };
            
            // Checked and Unchecked each write a constant, so the stored value always matches the
            // box's final state.
            checkBox.Checked += (s, e) => UpdateProperty(propertyName, true);
            checkBox.Unchecked += (s, e) => UpdateProperty(propertyName, false);
            
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stackPanel.Children.Add(labelBlock);
            stackPanel.Children.Add(checkBox);
            
            panel.Children.Add(stackPanel);
            PropertiesPanel.Children.Add(panel);
        }

        /// <summary>
        /// Sets a public MarkerType property by its name using reflection; the editors pass their
        /// own property name, so every row goes through this one method.
        /// </summary>
        private void UpdateProperty(string propertyName, object value)
        {
            if (_currentType == null) return;

            // An unknown name gives null, and the check below then skips the write silently.
            var property = typeof(MarkerType).GetProperty(propertyName);
            // Read-only properties are skipped as well.
            if (property != null && property.CanWrite)
            {
                // SetValue needs the value's runtime type to fit the property, which is why each
                // editor converts to int, double, bool or string before calling.
                property.SetValue(_currentType, value);
            }
        }

        /// <summary>
        /// Uses a save dialog only to ask for a name; this method writes no file.
        /// </summary>
        private void AddTypeButton_Click(object sender, RoutedEventArgs e)
        {
            // The proposed file name is the default type name offered to the user.
            var dialog = new SaveFileDialog
            {
                Title = "Add New Marker Type",
                Filter = "All files (*.*)|*.*",
                FileName = "New Type"
            };
            
            if (dialog.ShowDialog() == true)
            {
                // The extension is dropped, e.g. "New Type.txt" becomes "New Type"; unlike
                // EnsureDefaultTypes, case is kept.
                string newTypeName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                // The check is an exact key match, so the same name in a different case is
                // accepted as new.
                if (!_markerTypes.ContainsKey(newTypeName))
                {
                    // Apart from Name, the new entry keeps MarkerType's own initial values, not
                    // GetDefaultType's.
                    _markerTypes[newTypeName] = new MarkerType
                    {
                        Name = newTypeName,
                        // All other properties will use defaults from the class
                    };
                    
                    // The list is rebuilt first so that the new key exists as an item to select.
                    PopulateTypeList();
                    // Selecting the new item raises SelectionChanged, which opens its editors
                    // right away.
                    TypeListBox.SelectedItem = newTypeName;
                }
                else
                {
                    // The existing entry is left unchanged.
                    MessageBox.Show("A type with this name already exists.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// After confirmation, throws away all entries, including edited and user-added ones, and
        /// rebuilds from the defaults.
        /// </summary>
        private void ResetDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Reset all marker types to default values? This will lose all custom settings.", "Reset to Defaults", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Cleared first so that EnsureDefaultTypes re-creates every known name with fresh
                // defaults instead of skipping existing keys.
                _markerTypes.Clear();
                // Default entries come back only in memory; the saved file is unchanged until
                // Save.
                EnsureDefaultTypes();
                PopulateTypeList();
                // Called directly with nulls; the rebuilt list has no selection, so this shows the
                // placeholder and drops editors bound to discarded objects.
                TypeListBox_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Writes the whole dictionary to Data/marker_types.json, the path LoadMarkerTypes reads,
        /// then closes the window.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                // The Data folder may not exist on a fresh install; File.WriteAllText does not
                // create folders.
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }

                // Indented output keeps the file readable by hand.
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Keys become JSON property names and each MarkerType is serialized with its
                // public properties.
                string json = JsonSerializer.Serialize(_markerTypes, options);
                string markerTypesPath = Path.Combine(dataDir, "marker_types.json");
                // Overwrites any earlier file completely.
                File.WriteAllText(markerTypesPath, json);

                MessageBox.Show("Marker types saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // A true result tells whoever opened the window that changes were saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with its unsaved edits, so the user can try
                // again.
                MessageBox.Show($"Error saving marker types: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
