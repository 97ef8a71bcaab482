/*
 * Keeps the map's marker categories in memory, one per CSV file in a Data folder beside the
 * executable, and writes them back to those files. The constructor loads every *.csv there. Each
 * line becomes a MapMarker and each file becomes a category whose Name and FileName are both the
 * file name, so lookups by file name find it. GetOrCreateCategory, RemoveMarker and MoveMarker
 * rewrite the affected files at once through SaveCategory, while the enable and hide-label setters
 * change only memory and raise CategoryUpdated. Parse and format helpers are paired so the usual
 * values round-trip: for example, zoom 0.25 is written as "1/4" and read back as 0.25.
 */
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;
using UOAMClient.Models;

namespace UOAMClient.Services
{
    public class MarkerService
    {
        /// <summary>
        /// Categories are kept in load order. GetCategory returns the first one whose Name matches
        /// ignoring case, so a later entry with the same name is never found by name.
        /// </summary>
        private readonly List<MarkerCategory> _markerCategories = new();
        /// <summary>
        /// Maps each lowercased type seen while loading to the first icon file that came with it.
        /// Entries are only ever added, never cleared, so types from earlier loads stay listed
        /// after ReloadMarkers.
        /// </summary>
        private readonly Dictionary<string, string> _iconMap = new();
        private readonly string _classicUODataPath;

        public event EventHandler<MarkerCategory> CategoryAdded;
        public event EventHandler<MarkerCategory> CategoryUpdated;

        public MarkerService(string classicUODataPath)
        {
            _classicUODataPath = classicUODataPath;
            LoadDefaultMarkers();
        }

        public List<MarkerCategory> GetCategories()
        {
            // Returns a new list, so callers may add or remove entries without touching the
            // service's list; the MarkerCategory objects themselves are shared.
            return _markerCategories.ToList();
        }

        public IEnumerable<string> AvailableTypes => _iconMap.Keys;

        public MarkerCategory GetCategory(string name)
        {
            return _markerCategories.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new category takes the given string as both Name and FileName and is appended,
        /// announced with CategoryAdded and saved straight away. Saving writes an empty file under
        /// Data and, on success, also raises CategoryUpdated.
        /// </summary>
        public MarkerCategory GetOrCreateCategory(string fileName)
        {
            var existing = GetCategory(fileName);
            if (existing != null)
                return existing;

            var category = new MarkerCategory
            {
                Name = fileName,
                FileName = fileName,
                Description = $"Auto-created category for {fileName}",
                IsEnabled = true
            };

            _markerCategories.Add(category);
            CategoryAdded?.Invoke(this, category);
            SaveCategory(fileName);

            return category;
        }

        /// <summary>
        /// Changes only the in-memory flag and raises CategoryUpdated. SaveCategory writes marker
        /// lines only, so the flag is not stored in the file. An unknown name is ignored.
        /// </summary>
        public void SetCategoryEnabled(string categoryName, bool enabled)
        {
            var category = GetCategory(categoryName);
            if (category != null)
            {
                category.IsEnabled = enabled;
                CategoryUpdated?.Invoke(this, category);
            }
        }

        /// <summary>
        /// Works like SetCategoryEnabled for HideLabels: memory only, and unknown names are
        /// ignored.
        /// </summary>
        public void SetCategoryHideLabels(string categoryName, bool hideLabels)
        {
            var category = GetCategory(categoryName);
            if (category != null)
            {
                category.HideLabels = hideLabels;
                CategoryUpdated?.Invoke(this, category);
            }
        }

        private void LoadDefaultMarkers()
        {
            // When the folder is missing it is created and nothing is loaded, leaving no
            // categories; SaveCategory writes into this same folder.
            var markersFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (!Directory.Exists(markersFolder))
            {
                Directory.CreateDirectory(markersFolder);
                return;
            }

            // Load all CSV files from the Data folder
            var csvFiles = Directory.GetFiles(markersFolder, "*.csv");

            foreach (var file in csvFiles)
            {
                var fileName = Path.GetFileName(file);
                LoadMarkerFile(file, fileName, $"Markers from {fileName}");
            }
        }

        private void LoadMarkerFile(string filePath, string displayName, string description)
        {
            // The whole file shares one try block, so a file that cannot be read is reported and
            // skipped. A line with a non-numeric X, Y or Z is skipped on its own, so the category
            // still loads and a later save does not replace its file with an empty one.
            try
            {
                var category = new MarkerCategory
                {
                    Name = displayName,
                    FileName = Path.GetFileName(filePath),
                    Description = description,
                    IsEnabled = true // Always enabled by default
                };

                var lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    // Blank lines and lines starting with # are not kept anywhere, so the next
                    // save of this category drops them.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                        continue;

                    // Columns are positional:
                    // X,Y,Z,Name,Type,Color,MinimumZoom,IconTiltsAndScales,ShowLabel,MultiGraphic,IconFile.
                    // Commas inside quotes do not split. A quote opens a field only at the
                    // line's start or after a comma and closes it only before a comma, so a
                    // quoted name may hold commas and lone quotes; the quotes around the name
                    // are trimmed off below.
                    var parts = Regex.Split(line, "(?<!(?:^|,)\"(?:(?!\",).)*),");
                    // Coordinates are parsed with int.TryParse in the current culture. For
                    // example, 100,200,0,"Britain, West Gate",town splits into five fields, which
                    // gives the name Britain, West Gate and the type town.
                    if (parts.Length < 4 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y) || !int.TryParse(parts[2], out int z))
                        continue;

                    // Lowercasing makes "Town" and "town" share one _iconMap entry; with no fifth
                    // field the type defaults to point.
                    string type = parts.Length > 4 ? parts[4].ToLower().Trim() : "point";

                    // A missing zoom column gives MinimumZoom 0, but a present and blank one gives
                    // 1.0 through ParseZoomLevel. Missing flag and multi-graphic columns stay
                    // null, and an empty icon is replaced by the type's default icon below.
                    var marker = new MapMarker
                    {
                        X = x,
                        Y = y,
                        Z = z,
                        Name = parts[3].Trim('"').Trim(),
                        Type = type,
                        Color = parts.Length > 5 ? parts[5].Trim() : "white",
                        MinimumZoom = parts.Length > 6 ? ParseZoomLevel(parts[6].Trim()) : 0,
                        IconTiltsAndScales = parts.Length > 7 ? ParseBool(parts[7].Trim()) : null,
                        ShowLabel = parts.Length > 8 ? ParseShowLabel(parts[8].Trim()) : null,
                        MultiGraphic = parts.Length > 9 ? ParseMultiGraphic(parts[9].Trim()) : null,
                        IconFile = parts.Length > 10 ? parts[10].Trim().Trim('"') : string.Empty,
                        SourceFile = Path.GetFileName(filePath)
                    };

                    if (string.IsNullOrEmpty(marker.IconFile))
                    {
                        var defaultMarkerType = MarkerType.GetDefaultType(type);
                        if (!string.IsNullOrEmpty(defaultMarkerType.Icon))
                            marker.IconFile = defaultMarkerType.Icon;
                    }

                    // Each loaded type is listed with the first icon it comes with, for the edit
                    // window's Type box.
                    _iconMap.TryAdd(type, marker.IconFile);
                    category.Markers.Add(marker);
                }

                // The category is added even when every line was skipped. When this runs from the
                // constructor no handler can be attached yet, so only loads started by
                // ReloadMarkers reach CategoryAdded subscribers.
                _markerCategories.Add(category);
                CategoryAdded?.Invoke(this, category);

                Console.WriteLine($"Loaded {category.Markers.Count} markers from {category.Name}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading marker file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.25" reads as 0.25 whatever the system's decimal
        /// separator is.
        /// </summary>
        public static bool TryParseZoomTag(string value, out double zoom)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out zoom);
        }

        /// <summary>
        /// Numeric text returns from TryParseZoomTag, so "8" becomes 8.0. Only non-numeric text
        /// such as "1/4" (0.25) or "1/8" (0.125) reaches the switch, and unrecognized text falls
        /// back to 1.0, as a blank value does.
        /// </summary>
        private double ParseZoomLevel(string zoomString)
        {
            if (string.IsNullOrWhiteSpace(zoomString))
                return 1.0; // Default always visible

            // Try to parse as a decimal number
            if (TryParseZoomTag(zoomString, out double zoomValue))
            {
                return zoomValue;
            }

            // Fallback for any legacy string representations
            switch (zoomString.ToLower())
            {
                case "1/8":
                case "0.125":
                case "8":
                    return 0.125;
                case "1/4":
                case "0.25":
                case "4":
                    return 0.25;
                case "1/2":
                case "0.5":
                case "2":
                    return 0.5;
                case "1/1":
                case "1.0":
                case "1":
                    return 1.0;
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Exact comparisons pick the forms that ParseZoomLevel reads back to the same value, such
        /// as 0.25 to "1/4". Any other value is written with at most three decimals, so 0.3333 is
        /// saved as "0.333" and 0 as "0".
        /// </summary>
        private string FormatZoomLevel(double zoom)
        {
            // For backwards compatibility or known fractions, preserve original string representations
            if (zoom == 0.125) return "1/8";
            if (zoom == 0.25) return "1/4";
            if (zoom == 0.5) return "1/2";
            if (zoom == 1.0) return "1";
            if (zoom == 2.0) return "2";
            if (zoom == 4.0) return "4";
            if (zoom == 8.0) return "8";
            
            // Otherwise write it as a clean number (up to 3 decimal places to keep it clean)
            return zoom.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts true or false in any letter case, as well as 1 and 0. Anything else, blank
        /// included, gives null, which FormatBool writes as an empty field.
        /// </summary>
        private bool? ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (bool.TryParse(value, out bool parsed)) return parsed;
            if (value == "1") return true;
            if (value == "0") return false;
            return null;
        }

        /// <summary>
        /// Only "0" or "false" in any case yields false; every other value, "true" and "1"
        /// included, gives null, so ShowLabel is never true after a load.
        /// </summary>
        private bool? ParseShowLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null; // Any other value or empty means Show (null for inherit UI)
        }

        private string FormatBool(bool? value)
        {
            if (!value.HasValue) return "";
            return value.Value ? "1" : "0";
        }

        private string FormatShowLabel(bool? value)
        {
            if (value == false) return "0";
            return ""; // Empty or true is Show
        }

        /// <summary>
        /// Plain digits are tried as hexadecimal first, so "100" and "0x100" both give 256. The
        /// decimal attempt only succeeds for forms the hex parse rejects, such as "-5".
        /// FormatMultiGraphic writes 256 as "0100", which reads back the same.
        /// </summary>
        private static int? ParseMultiGraphic(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = value[2..];

            if (int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hexGraphic))
                return hexGraphic;

            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int graphic))
                return graphic;

            return null;
        }

        private static string FormatMultiGraphic(int? graphic)
        {
            if (!graphic.HasValue)
                return "";

            return graphic.Value.ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reloads all markers from the Data folder - useful for development
        /// </summary>
        public void ReloadMarkers()
        {
            _markerCategories.Clear();
            LoadDefaultMarkers();
        }

        /// <summary>
        /// Writes the same default icon the loader would substitute, so an empty IconFile still
        /// saves a value when the type has a default icon.
        /// </summary>
        private static string ResolveIconFileForSave(MapMarker marker)
        {
            if (!string.IsNullOrEmpty(marker.IconFile))
                return marker.IconFile;
            return MarkerType.GetDefaultType(marker.Type).Icon;
        }

        /// <summary>
        /// Looks the category up by Name but writes to its FileName under Data. StreamWriter
        /// truncates the file, so the whole file is rewritten from the in-memory markers. An
        /// unknown name does nothing.
        /// </summary>
        public void SaveCategory(string categoryName)
        {
            var category = GetCategory(categoryName);
            if (category == null) return;

            // Save to the Data folder so it persists
            var markersFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            var filePath = Path.Combine(markersFolder, category.FileName);

            try
            {
                using var sw = new StreamWriter(filePath);
                foreach (var marker in category.Markers)
                {
                    string showLabel = FormatShowLabel(marker.ShowLabel);
                    string multiGraphic = FormatMultiGraphic(marker.MultiGraphic);
                    string iconFile = ResolveIconFileForSave(marker);

                    // The name is always quoted so that a comma inside it survives the loader's
                    // split. For example, X 100, Y 200, Z 0, name Gate, type town, colour white,
                    // zoom 0.25 and no tilt flag give 100,200,0,"Gate",town,white,1/4, with an
                    // empty last field.
                    string line = $"{marker.X},{marker.Y},{marker.Z},\"{marker.Name}\",{marker.Type},{marker.Color},{FormatZoomLevel(marker.MinimumZoom)},{FormatBool(marker.IconTiltsAndScales)}";
                    
                    // The last three columns are added only if one of them is non-empty, so a
                    // marker whose type has a default icon always gets all eleven.
                    bool hasFifthTag = !string.IsNullOrEmpty(showLabel) || !string.IsNullOrEmpty(multiGraphic) || !string.IsNullOrEmpty(iconFile);
                    if (hasFifthTag)
                    {
                        line += $",{showLabel},{multiGraphic},{iconFile}";
                    }

                    sw.WriteLine(line);
                }
                Console.WriteLine($"Saved {category.Markers.Count} markers to {filePath}");
                CategoryUpdated?.Invoke(this, category);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; CategoryUpdated is not raised and the in-memory
                // category stays as it was.
                Console.WriteLine($"Error saving marker file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the marker from the first category whose list holds it, as matched by
        /// List.Remove, then rewrites that file. SaveCategory already raises CategoryUpdated on a
        /// successful write, so listeners then see the event twice. A marker that is in no category
        /// is ignored.
        /// </summary>
        public void RemoveMarker(MapMarker marker)
        {
            // Search through all categories to find and remove the marker
            foreach (var category in _markerCategories)
            {
                if (category.Markers.Remove(marker))
                {
                    Console.WriteLine($"Removed marker: {marker.Name}");
                    SaveCategory(category.Name);
                    CategoryUpdated?.Invoke(this, category);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false with nothing changed when the two names match ignoring case, either
        /// category is unknown, or the marker is not in the source list. Otherwise it points
        /// SourceFile at the target's file and rewrites both files, the source first.
        /// </summary>
        public bool MoveMarker(MapMarker marker, string fromCategoryName, string toCategoryName)
        {
            if (string.Equals(fromCategoryName, toCategoryName, StringComparison.OrdinalIgnoreCase))
                return false;

            var fromCategory = GetCategory(fromCategoryName);
            var toCategory = GetCategory(toCategoryName);
            if (fromCategory == null || toCategory == null)
                return false;

            if (!fromCategory.Markers.Remove(marker))
                return false;

            marker.SourceFile = toCategory.FileName;
            toCategory.Markers.Add(marker);

            SaveCategory(fromCategory.Name);
            SaveCategory(toCategory.Name);
            CategoryUpdated?.Invoke(this, fromCategory);
            CategoryUpdated?.Invoke(this, toCategory);
            return true;
        }
    }
}
