using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UOAMClient.Services
{
    /// <summary>
    /// Reads and writes the program's settings.json. The Settings object is shared and changed in
    /// place by its holders; SaveSettings writes all of it.
    /// </summary>
    public class SettingsService
    {
        private static readonly string[] RequiredMapFiles = { "map0.mul", "statics0.mul", "staidx0.mul" };

        // NaN window positions are stored as the literal "NaN", which plain JSON numbers cannot hold.
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private readonly string _settingsFilePath;

        public AppSettings Settings { get; private set; } = new();

        /// <summary>
        /// A null or empty path means the program's own settings file, so every instance sees the
        /// file the main window uses. A missing or unreadable file gives defaults.
        /// </summary>
        public SettingsService(string? settingsFilePath)
        {
            try
            {
                _settingsFilePath = string.IsNullOrEmpty(settingsFilePath) ? ProgramSettingsPath() : settingsFilePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Settings path unavailable: {ex.Message}");
                _settingsFilePath = string.Empty;
            }

            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsFilePath), JsonOptions) ?? new AppSettings();
                    // A file written with explicit nulls would otherwise leave these null.
                    Settings.WindowPositions ??= new Dictionary<string, PersistedWindowState>();
                    Settings.DisabledCategories ??= new List<string>();
                    Settings.CategoriesHideLabels ??= new List<string>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading settings from {_settingsFilePath}, using defaults: {ex.Message}");
                Settings = new AppSettings();
            }
        }

        /// <summary>
        /// Kept apart from the constructor, so code that passes a real path never loads App (and
        /// with it WPF).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ProgramSettingsPath() => App.CustomSettingsPath;

        /// <summary>
        /// Writes the whole file, creating its folder. Failures are logged, not thrown, since many
        /// callers do not catch.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(Settings, JsonOptions));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving settings to {_settingsFilePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the folder holds the map, statics and static index files the map loader reads.
        /// </summary>
        public bool ValidateUODataPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return false;
            return RequiredMapFiles.All(file => File.Exists(Path.Combine(path, file)));
        }

        /// <summary>
        /// The usual install folders of the game that hold the map files, first match first.
        /// </summary>
        public string[] FindValidUOPaths()
        {
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"C:\Games"
            };
            var folders = new[]
            {
                @"Electronic Arts\Ultima Online Classic",
                @"Electronic Arts\Ultima Online",
                "Ultima Online Classic",
                "Ultima Online",
                "UO"
            };

            return roots.Where(root => !string.IsNullOrEmpty(root))
                .SelectMany(root => folders.Select(folder => Path.Combine(root, folder)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(ValidateUODataPath)
                .ToArray();
        }

        public void SetUODataPath(string path)
        {
            Settings.UODataPath = path;
            SaveSettings();
        }
    }

    /// <summary>
    /// Everything settings.json holds. The defaults are what a first start uses.
    /// </summary>
    public class AppSettings
    {
        // Main window; NaN means the position was never saved.
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = 800;
        public double WindowHeight { get; set; } = 600;
        public bool IsMaximized { get; set; }
        public bool WasInMinimalView { get; set; }
        public double PreMinimalWidth { get; set; } = 800;
        public double PreMinimalHeight { get; set; } = 600;
        public bool TopMost { get; set; }
        public Dictionary<string, PersistedWindowState> WindowPositions { get; set; } = new();

        // Map
        public string UODataPath { get; set; } = string.Empty;
        public bool RememberLastPath { get; set; } = true;
        public bool AutoDetectUOPath { get; set; } = true;
        public bool IsMapTilted { get; set; } = true;
        public double DefaultZoom { get; set; } = 1.0;
        public double LastZoomLevel { get; set; } = 1.0;
        public bool ShowGrid { get; set; }
        public bool ShowMouseCoordinates { get; set; }

        // Markers
        public bool ShowLabels { get; set; } = true;
        public bool ShowIcons { get; set; } = true;
        public List<string> DisabledCategories { get; set; } = new();
        public List<string> CategoriesHideLabels { get; set; } = new();
        public string LastMarkerCategory { get; set; } = string.Empty;
        public string HouseIconSet { get; set; } = string.Empty;
        public bool AutoRecordHouses { get; set; }
        public string HouseRecordFilename { get; set; } = "Houses.csv";

        // Drawing
        public double DrawingPanelWidth { get; set; } = 280;
        public string LastDrawingTool { get; set; } = "Brush";
        public int DrawingBrushSize { get; set; } = 6;
        public string DrawingColor { get; set; } = "#FFFF0000";
        public string LastOverlayDirectory { get; set; } = string.Empty;

        // Game client
        public bool TrackPlayer { get; set; } = true;
        public string LastSelectedClient { get; set; } = string.Empty;

        // Group link
        public string UOAMLastHost { get; set; } = string.Empty;
        public int UOAMLastPort { get; set; } = 2002;
        public string UOAMLastPassword { get; set; } = string.Empty;
        public string UOAMLastPlayerName { get; set; } = string.Empty;
        public string UOAMLastPlayerColor { get; set; } = string.Empty;
        public bool UOAMAutoConnect { get; set; }
        public bool ShowLinkedPlayers { get; set; } = true;
        public double LinkedPlayerNameScale { get; set; } = 1.0;
        public bool ShowMyName { get; set; } = true;

        // Links and updates
        public bool HasPromptedForUriHandler { get; set; }
        public bool CheckForUpdatesOnStartup { get; set; } = true;
        public string UpdateInfoUrl { get; set; } = string.Empty;
        public string UpdateDownloadUrl { get; set; } = string.Empty;
        public string SkippedVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// A tool window's saved bounds in DIPs, with the DPI scale they were taken at.
    /// </summary>
    public class PersistedWindowState
    {
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; }
        public double Height { get; set; }
        public double DpiScaleX { get; set; } = 1.0;
        public double DpiScaleY { get; set; } = 1.0;
    }
}
