/*
 * Keeps track of which house icon set is active and builds the folder and file paths for each set
 * under Data next to the executable. Only "Old" and "Labelers" are accepted as the active set; any
 * other stored or requested name becomes Labelers. MigrateLegacySettingsIfNeeded copies a tuned
 * legacy settings file into the Old set when the Old copy still holds only default values. It uses
 * HasNonDefaultSettings both to decide whether the legacy file is worth copying and to check
 * whether the Old copy already has tuning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UOAMClient.Services
{
    /// <summary>
    /// Host-owned catalog for selectable house icon sets stored under Data/HouseIconSets/{setName}.
    /// </summary>
    public static class HouseIconSetService
    {
        public const string Old = "Old";
        public const string Labelers = "Labelers";
        /// <summary>
        /// The fallback for any name that is neither known set, whether it comes from settings or
        /// from a caller.
        /// </summary>
        public const string DefaultSet = Labelers;

        /// <summary>
        /// A fixed list of fifteen icon file names. Nothing in this class reads it, so callers
        /// decide which folder these names are looked up in.
        /// </summary>
        public static readonly string[] HouseIconFileNames =
        {
            "castle.png",
            "fortress.png",
            "keep.png",
            "large house.png",
            "log cabin.png",
            "marble patio.png",
            "marble shop.png",
            "patio house.png",
            "sandstone patio.png",
            "small house.png",
            "small tower.png",
            "stone shop.png",
            "tower.png",
            "two story house.png",
            "villa.png"
        };

        /// <summary>
        /// Resolved from the executable's base directory rather than the working directory, so
        /// every path below stays the same however the process is started.
        /// </summary>
        private static string DataRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        public static string GetActiveSet(SettingsService settingsService)
        {
            // A null or unknown stored value gives DefaultSet. The comparison is case-sensitive,
            // so a stored "old" also gives Labelers.
            string? active = settingsService.Settings.HouseIconSet;
            return active == Old || active == Labelers ? active : DefaultSet;
        }

        public static void SetActiveSet(SettingsService settingsService, string setName)
        {
            // The name is normalised before it is saved, so the settings file never holds an
            // unknown set name. Each call writes the settings immediately.
            settingsService.Settings.HouseIconSet = setName == Old || setName == Labelers ? setName : DefaultSet;
            settingsService.SaveSettings();
        }

        /// <summary>
        /// setName is not checked here, so any string yields a path, even one the active-set
        /// methods would reject. For example, "Old" gives &lt;base&gt;/Data/HouseIconSets/Old.
        /// </summary>
        public static string GetSetRoot(string setName)
        {
            return Path.Combine(DataRoot, "HouseIconSets", setName);
        }

        public static string GetSettingsPath(string setName)
        {
            return Path.Combine(GetSetRoot(setName), "house_icon_settings.json");
        }

        public static string GetHouseIconsPath(string setName)
        {
            return Path.Combine(GetSetRoot(setName), "MapIcons");
        }

        /// <summary>
        /// The shared folder sits directly under Data, outside every set folder.
        /// </summary>
        public static string GetSharedMapIconsPath()
        {
            return Path.Combine(DataRoot, "MapIcons");
        }

        /// <summary>
        /// Copies the legacy Data/house_icon_settings.json into the Old set when the legacy file holds
        /// tuned values and the Old set does not, so existing user tuning is preserved as the Old profile.
        /// </summary>
        public static void MigrateLegacySettingsIfNeeded()
        {
            string legacyPath = Path.Combine(DataRoot, "house_icon_settings.json");
            string oldPath = GetSettingsPath(Old);

            // There is nothing to migrate when the legacy file is missing or every entry in it is
            // still at its defaults.
            if (!File.Exists(legacyPath) || !HasNonDefaultSettings(legacyPath))
                return;

            // An Old file that already holds tuning is never overwritten. Once a copy succeeds,
            // later calls stop here, so the migration runs at most once.
            if (File.Exists(oldPath) && HasNonDefaultSettings(oldPath))
                return;

            try
            {
                string? directory = Path.GetDirectoryName(oldPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Overwriting replaces an Old file that exists but holds only default values.
                File.Copy(legacyPath, oldPath, overwrite: true);
                Console.WriteLine($"Migrated legacy house icon settings to Old set: {oldPath}");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller carries on with the Old set as it was.
                Console.WriteLine($"Error migrating legacy house icon settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when at least one entry differs from the identity transform by more than
        /// 0.001. For example, ScaleX 1.0005 still counts as default, while 1.01 does not.
        /// </summary>
        private static bool HasNonDefaultSettings(string settingsPath)
        {
            try
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<List<HouseIconSettingSnapshot>>(File.ReadAllText(settingsPath));
                if (loaded == null || loaded.Count == 0)
                    return false;

                return loaded.Any(s =>
                    Math.Abs(s.ScaleX - 1.0) > 0.001 ||
                    Math.Abs(s.ScaleY - 1.0) > 0.001 ||
                    Math.Abs(s.OffsetX) > 0.001 ||
                    Math.Abs(s.OffsetY) > 0.001 ||
                    Math.Abs(s.LabelOffsetX) > 0.001 ||
                    Math.Abs(s.LabelOffsetY) > 0.001 ||
                    Math.Abs(s.Rotation) > 0.001 ||
                    Math.Abs(s.SkewX) > 0.001 ||
                    Math.Abs(s.SkewY) > 0.001);
            }
            catch
            {
                // Unreadable or malformed JSON counts as untuned. A corrupt legacy file is
                // therefore never copied, and a corrupt Old file can be replaced.
                return false;
            }
        }

        /// <summary>
        /// Holds only the fields the check compares. ScaleX and ScaleY default to 1.0, so an entry
        /// missing them counts as untuned. System.Text.Json matches property names case-sensitively
        /// by default.
        /// </summary>
        private sealed class HouseIconSettingSnapshot
        {
            public string Name { get; set; } = string.Empty;
            public double ScaleX { get; set; } = 1.0;
            public double ScaleY { get; set; } = 1.0;
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
            public double LabelOffsetX { get; set; }
            public double LabelOffsetY { get; set; }
            public double Rotation { get; set; }
            public double SkewX { get; set; }
            public double SkewY { get; set; }
        }
    }
}
