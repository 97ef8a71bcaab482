/*
 * Keeps transform settings for marker types in one shared static dictionary, keyed by the
 * lowercased type name. Load and Save move that dictionary to and from an indented JSON file in a
 * Data folder beside the application. SetSetting, Reset and NotifyChanged raise SettingsChanged,
 * while Load and Save do not, so listeners are not told when a file is loaded. File errors are
 * only written to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UOAMClient.Models
{
    public class FlatViewTransformSetting
    {
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public double Rotation { get; set; } = 0.0;
        public double SkewX { get; set; } = 0.0;
        public double SkewY { get; set; } = 0.0;
        public double OffsetX { get; set; } = 0.0;
        public double OffsetY { get; set; } = 0.0;
    }

    public static class FlatViewTransformSettings
    {
        /// <summary>
        /// Resolved from the application's base directory, not from the working directory.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "flat_view_transforms.json");
        /// <summary>
        /// Shared by all callers; Load swaps it for a new dictionary rather than filling it in.
        /// </summary>
        private static Dictionary<string, FlatViewTransformSetting> _settings = new();

        public static event Action? SettingsChanged;

        public static FlatViewTransformSetting GetSetting(string markerType)
        {
            // An empty name, or a type that has no entry, gets a fresh default instance; changes
            // to that instance are not stored unless it is passed to SetSetting.
            if (string.IsNullOrEmpty(markerType)) return new FlatViewTransformSetting();
            string lower = markerType.ToLowerInvariant();
            // Hands back the stored instance itself, so editing its properties changes the setting
            // without raising SettingsChanged; NotifyChanged can announce such edits.
            if (_settings.TryGetValue(lower, out var setting)) return setting;
            return new FlatViewTransformSetting();
        }

        public static void SetSetting(string markerType, FlatViewTransformSetting setting)
        {
            if (string.IsNullOrEmpty(markerType)) return;
            string lower = markerType.ToLowerInvariant();
            // Replaces any earlier entry for the same type, ignoring case, because the key is
            // lowercased.
            _settings[lower] = setting;
            SettingsChanged?.Invoke();
        }

        public static IEnumerable<string> GetConfiguredTypes()
        {
            // Returns the live key collection, so adding or removing entries while a caller
            // enumerates it throws.
            return _settings.Keys;
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, FlatViewTransformSetting>>(json);
                    // A file holding JSON null leaves the current settings in place.
                    if (loaded != null)
                    {
                        _settings = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read or parse failure the previous settings stay in use.
                Console.WriteLine($"Failed to load flat view transforms: {ex.Message}");
            }
        }

        public static void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_settings, options);
                // Overwrites the whole file with the current dictionary.
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to save flat view transforms: {ex.Message}");
            }
        }

        public static void Reset(string markerType)
        {
            string lower = markerType.ToLowerInvariant();
            // Removing a type that has no entry still raises SettingsChanged.
            _settings.Remove(lower);
            SettingsChanged?.Invoke();
        }

        public static void NotifyChanged()
        {
            SettingsChanged?.Invoke();
        }
    }
}
