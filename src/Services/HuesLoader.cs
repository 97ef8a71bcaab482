/*
 * Turns the hue table from hues.mul into 32-bit ARGB colours. Load fills an array of groups, each
 * with eight entries of thirty-two 16-bit colours. It first tries a JSON cache under Data beside
 * the executable, and otherwise parses hues.mul from the configured data path and then writes that
 * cache. GetColor maps a 1-based hue number and a shade level to one colour slot and expands its
 * 5-5-5 bits into 8-bit channels. It falls back to gray or near-black when data is missing or a
 * lookup fails. The shared instance holds the loaded state, so Load must run before lookups return
 * real colours.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;

namespace UOAMClient.Services
{
    public class HuesLoader
    {
        private static HuesLoader? _instance;
        /// <summary>
        /// Created lazily on first access. The constructor is also public, so separate instances
        /// with their own state can exist.
        /// </summary>
        public static HuesLoader Instance => _instance ??= new HuesLoader();

    /// <summary>
    /// Once this file exists and parses, Load never reads hues.mul again, even if UODataPath
    /// changes.
    /// </summary>
    private static readonly string CacheFilePath = System.IO.Path.Combine(
        System.AppDomain.CurrentDomain.BaseDirectory, "Data", "hues_cache_v2.json");

        /// <summary>
        /// Public views of _huesRange and _huesCount. Every place that sets one of the pair also
        /// sets the other.
        /// </summary>
        public HuesGroup[] HuesRange { get; private set; }
        public int HuesCount { get; private set; }

        private HuesGroup[] _huesRange;
        /// <summary>
        /// GetColor uses this private count as its upper bound for hue numbers.
        /// </summary>
        private int _huesCount;

        /// <summary>
        /// A SettingsService created by this class and used only to read UODataPath.
        /// </summary>
        private readonly SettingsService _settingsService;
        /// <summary>
        /// One entry is 32 colours × 2 bytes + 2 + 2 + a 20-byte name = 88 bytes. A group is a
        /// 4-byte header plus 8 × 88, which is 708 bytes.
        /// </summary>
        private const int HUE_GROUP_SIZE = 4 + (8 * HUE_ENTRY_SIZE);
        private const int HUE_ENTRY_SIZE = 88;

        /// <summary>
        /// The field order follows one on-disk entry. Load fills these structs by reading each
        /// field with BinaryReader rather than marshalling raw bytes into them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HuesBlock
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public ushort[] ColorTable;
            public ushort TableStart;
            public ushort TableEnd;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public char[] Name;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HuesGroup
        {
            public uint Header;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public HuesBlock[] Entries;
        }

        /// <summary>
        /// The JSON shape that LoadFromCache reads back. Its property names match the anonymous
        /// object SaveToCache writes, where ColorTable is stored as ints.
        /// </summary>
        private class HuesCacheData
        {
            public int HuesCount { get; set; }
            public CachedHuesGroup[] HuesRange { get; set; }
        }

        private class CachedHuesGroup
        {
            public uint Header { get; set; }
            public CachedHuesBlock[] Entries { get; set; }
        }

        private class CachedHuesBlock
        {
            public ushort[] ColorTable { get; set; }
            public ushort TableStart { get; set; }
            public ushort TableEnd { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Starts with an empty range and a zero count. Before Load, GetColor therefore returns
        /// gray for hue 0 and near-black for every other hue, because GetHueColor finds no group in
        /// an empty range.
        /// </summary>
        public HuesLoader()
        {
            DebugLogger.Log("HUES", "HuesLoader constructor called");
            _settingsService = new SettingsService(null);
            this._huesRange = System.Array.Empty<HuesGroup>();
            this.HuesRange = _huesRange;
            this.HuesCount = 0;
            DebugLogger.Log("HUES", "HuesLoader constructor completed");
        }

        /// <summary>
        /// A valid cache returns early. Otherwise hues.mul is parsed and cached. Any failure is
        /// logged and rethrown, so callers see a missing data path or a missing file as an
        /// exception.
        /// </summary>
        public void Load()
        {
            try
            {
                DebugLogger.Log("HUES", "HuesLoader.Load started");

                // First try to load from cache
                if (LoadFromCache())
                {
                    DebugLogger.Log("HUES", "HuesLoader.Load completed successfully - loaded from cache");
                    return;
                }

                DebugLogger.Log("HUES", "Cache not available, loading from hues.mul file...");

                // Load from hues.mul file
                string uoPath = _settingsService.Settings.UODataPath;
                DebugLogger.Log("HUES", $"UO data path: '{uoPath}'");

                // An empty path throws before any file access. The outer catch logs the exception
                // and rethrows it.
                if (string.IsNullOrEmpty(uoPath))
                {
                    DebugLogger.Log("HUES", "ERROR: UO data path not set");
                    throw new InvalidOperationException("UO data path not set");
                }

                string huesPath = System.IO.Path.Combine(uoPath, "hues.mul");
                DebugLogger.Log("HUES", $"Hues path: '{huesPath}'");

                if (!System.IO.File.Exists(huesPath))
                {
                    DebugLogger.Log("HUES", $"ERROR: hues.mul not found at {huesPath}");
                    throw new FileNotFoundException($"hues.mul not found at {huesPath}");
                }

                DebugLogger.Log("HUES", "hues.mul exists, starting to load");
                using (var fs = new System.IO.FileStream(huesPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    DebugLogger.Log("HUES", $"File opened, size: {fs.Length} bytes");
                    // Integer division drops a trailing partial group. For example, 265,500 bytes
                    // / 708 gives 375 groups and 3,000 hues, and a file shorter than 708 bytes
                    // gives no groups at all.
                    int count = (int)(fs.Length / HUE_GROUP_SIZE);
                    DebugLogger.Log("HUES", $"Entry count: {count}");
                    this._huesCount = count * 8;
                    DebugLogger.Log("HUES", $"Total hues count: {_huesCount}");
                    this.HuesCount = _huesCount;

                    // The fields are replaced before any group is read. If reading stops part way,
                    // later groups stay default with null Entries, and GetColor's catch returns
                    // near-black for them.
                    _huesRange = new HuesGroup[count];
                    this.HuesRange = _huesRange;
                    using (var reader = new System.IO.BinaryReader(fs))
                    {
                        DebugLogger.Log("HUES", "Starting to read hues groups");
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                // Seeking to i × 708 for every group keeps each read aligned to
                                // the start of its group.
                                reader.BaseStream.Position = i * HUE_GROUP_SIZE;
                                uint header = reader.ReadUInt32();
                                var entries = new HuesBlock[8];

                                for (int j = 0; j < 8; j++)
                                {
                                    var colorTable = new ushort[32];
                                    for (int k = 0; k < 32; k++)
                                        colorTable[k] = reader.ReadUInt16();

                                    ushort tableStart = reader.ReadUInt16();
                                    ushort tableEnd = reader.ReadUInt16();
                                    byte[] nameBytes = reader.ReadBytes(20);
                                    // The 20-byte ASCII name has its trailing NUL padding removed,
                                    // so stored names vary in length.
                                    string name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');

                                    entries[j] = new HuesBlock
                                    {
                                        ColorTable = colorTable,
                                        TableStart = tableStart,
                                        TableEnd = tableEnd,
                                        Name = name.ToCharArray()
                                    };
                                }

                                _huesRange[i] = new HuesGroup
                                {
                                    Header = header,
                                    Entries = entries
                                };

                                if (i == 0)
                                {
                                    DebugLogger.Log("HUES", $"First group header: {_huesRange[i].Header}");
                                    DebugLogger.Log("HUES", $"First group entries count: {_huesRange[i].Entries?.Length ?? -1}");
                                }
                            }
                            catch (Exception ex)
                            {
                                DebugLogger.Log("HUES", $"Error reading group {i}: {ex.Message}");
                                // Rethrowing makes the whole Load fail, so nothing is written to
                                // the cache.
                                throw;
                            }
                        }
                        DebugLogger.Log("HUES", "Successfully read all hues groups");
                    }
                }

                // Save to cache for future use
                SaveToCache();

                // SaveToCache swallows its own errors, so reaching this line does not mean the
                // cache file was written.
                DebugLogger.Log("HUES", "HuesLoader.Load completed successfully - hues cached for future use");
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Exception in HuesLoader.Load: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// hue is 1-based and 0 means no hue. color picks a shade: 0–4 map to slots 0, 8, 15, 23
        /// and 31, and any other value maps to slot 15. Returns ARGB with a full alpha byte.
        /// </summary>
        public uint GetColor(ushort hue, ushort color)
        {
            try
            {
                // In range, the number is made 0-based and split into group and entry. For
                // example, hue 10 becomes 9, which is group 1, entry 1.
                if (hue != 0 && hue < this._huesCount)
                {
                    hue -= 1;
                    int group = hue >> 3;
                    int entry = hue % 8;

                    DebugLogger.Log("HUES", $"GetColor: hue={hue}, group={group}, entry={entry}");
                    if (group >= _huesRange.Length)
                    {
                        DebugLogger.Log("HUES", $"ERROR: group {group} >= HuesRange.Length {_huesRange.Length}");
                        return 0xFF808080; // Gray fallback
                    }

                    var huesBlock = _huesRange[group].Entries[entry];
                    if (huesBlock.ColorTable == null)
                    {
                        DebugLogger.Log("HUES", $"ERROR: ColorTable is null for group {group} entry {entry}");
                        return 0xFF808080; // Gray fallback
                    }

                    DebugLogger.Log("HUES", $"GetColor: ColorTable length = {huesBlock.ColorTable.Length} for group {group} entry {entry}");

                    int colorIndex;
                    switch (color)
                    {
                        case 0:
                            colorIndex = 0;
                            break;
                        case 1:
                            colorIndex = 8;
                            break;
                        case 2:
                            colorIndex = 15;
                            break;
                        case 3:
                            colorIndex = 23;
                            break;
                        case 4:
                            colorIndex = 31;
                            break;
                        default:
                            colorIndex = 15;
                            break;
                    }
                    
                    // A ColorTable from the cache only has to be non-empty, so it can be shorter
                    // than 32 and this bound check can fail.
                    if (colorIndex >= huesBlock.ColorTable.Length)
                    {
                        DebugLogger.Log("HUES", $"ERROR: colorIndex {colorIndex} >= ColorTable.Length {huesBlock.ColorTable.Length}");
                        return 0xFF808080; // Gray fallback
                    }
                    
                    ushort rawColor = huesBlock.ColorTable[colorIndex];
                    DebugLogger.Log("HUES", $"GetColor: raw 16-bit color: 0x{rawColor:X4} (colorIndex={colorIndex})");

                    // Convert 16-bit color to RGB (5 bits per channel)
                    byte r = (byte)((rawColor >> 10) & 0x1F);
                    // Red sits in bits 10–14, green in 5–9 and blue in 0–4, and bit 15 is ignored.
                    // For example, 0x4210 gives 16 in each channel.
                    byte g = (byte)((rawColor >> 5) & 0x1F);
                    byte b = (byte)(rawColor & 0x1F);

                    // Scale each channel to 0-255
                    r = (byte)(r * 255 / 31);
                    // Scaling by 255/31 maps 0 to 0 and 31 to 255, and integer division truncates.
                    // For example, 16 × 255 / 31 = 131, so 0x4210 becomes 0xFF838383.
                    g = (byte)(g * 255 / 31);
                    b = (byte)(b * 255 / 31);

                    // Opaque, like the fallbacks.
                    uint argb = 0xFF000000 | ((uint)r << 16) | ((uint)g << 8) | b;

                    DebugLogger.Log("HUES", $"GetColor success: returning 0x{argb:X8} (R:{r}, G:{g}, B:{b})");
                    return argb;
                }

                // Reached for hue 0 or for hue ≥ _huesCount. When the count comes from hues.mul,
                // hue equal to the count still resolves in GetHueColor to the last entry of the
                // last group, since (count × 8 − 1) >> 3 = count − 1. Any larger hue returns
                // near-black.
                DebugLogger.Log("HUES", $"GetColor: hue {hue} is 0 or >= HuesCount {_huesCount}, using fallback");
                // Hue 0 gets the gray fallback
                if (hue == 0) return 0xFF808080;
                return GetHueColor(hue);
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Exception in GetColor: {ex.Message}\n{ex.StackTrace}");
                // This also catches groups with null Entries and cached groups with fewer than
                // eight entries, which throw while being indexed.
                return 0xFF010101; // Near-black fallback to indicate exception
            }
        }

        /// <summary>
        /// Always reads the middle slot 15 and ignores the requested shade. Missing groups, null
        /// tables and exceptions give near-black, and only a too-short table gives gray.
        /// </summary>
        private uint GetHueColor(ushort hue)
        {
            try
            {
                // Convert hue to group and entry calculation
                ushort adjustedHue = (ushort)(hue > 0 ? hue - 1 : 0);
                int group = adjustedHue >> 3; // adjustedHue / 8
                int entry = adjustedHue % 8;

                DebugLogger.Log("HUES", $"GetHueColor: hue={hue}, group={group}, entry={entry}");
                if (group >= _huesRange.Length)
                {
                    DebugLogger.Log("HUES", $"ERROR: group {group} >= HuesRange.Length {_huesRange.Length}");
                    return 0xFF010101; // Near-black fallback
                }

                var huesBlock = _huesRange[group].Entries[entry];
                if (huesBlock.ColorTable == null)
                {
                    DebugLogger.Log("HUES", $"ERROR: ColorTable is null for group {group} entry {entry}");
                    return 0xFF010101; // Near-black fallback
                }

                // Use middle color (index 15) as default
                int colorIndex = 15;
                // Cached tables can be shorter than 16 entries, so this check is reachable.
                if (colorIndex >= huesBlock.ColorTable.Length)
                {
                    DebugLogger.Log("HUES", $"ERROR: colorIndex {colorIndex} >= ColorTable.Length {huesBlock.ColorTable.Length}");
                    return 0xFF808080; // Gray fallback
                }

                ushort rawColor = huesBlock.ColorTable[colorIndex];
                DebugLogger.Log("HUES", $"GetHueColor: raw 16-bit color: 0x{rawColor:X4}");

                // Convert 16-bit color to RGB (5 bits per channel)
                byte r = (byte)((rawColor >> 10) & 0x1F);
                byte g = (byte)((rawColor >> 5) & 0x1F);
                byte b = (byte)(rawColor & 0x1F);

                // Scale each channel to 0-255
                r = (byte)(r * 255 / 31);
                g = (byte)(g * 255 / 31);
                b = (byte)(b * 255 / 31);

                uint argb = 0xFF000000 | ((uint)r << 16) | ((uint)g << 8) | b;

                DebugLogger.Log("HUES", $"GetHueColor success: returning 0x{argb:X8} (R:{r}, G:{g}, B:{b})");
                return argb;
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Exception in GetHueColor: {ex.Message}\n{ex.StackTrace}");
                return 0xFF010101; // Near-black fallback
            }
        }

        /// <summary>
        /// Expands a 16-bit colour without adding an alpha byte, so the top byte of the result is
        /// zero, unlike the values GetColor returns.
        /// </summary>
        private uint GetDefaultColor(ushort color)
        {
            // Expand a 16-bit color to 24-bit RGB
            try
            {
                DebugLogger.Log("HUES", $"GetDefaultColor: color=0x{color:X4}");

                byte r = (byte)((color >> 10) & 0x1F);
                byte g = (byte)((color >> 5) & 0x1F);
                byte b = (byte)(color & 0x1F);

                r = (byte)(r * 255 / 31);
                g = (byte)(g * 255 / 63);
                b = (byte)(b * 255 / 31);

                uint rgb = ((uint)r << 16) | ((uint)g << 8) | b;

                DebugLogger.Log("HUES", $"GetDefaultColor success: returning 0x{rgb:X8} (R:{r}, G:{g}, B:{b})");
                return rgb;
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Exception in GetDefaultColor: {ex.Message}\n{ex.StackTrace}");
                return 0xFF010101; // Near-black fallback
            }
        }

        /// <summary>
        /// Writes the current range and count as indented JSON, overwriting any earlier cache. If
        /// called before anything is loaded, it writes an empty HuesRange, which LoadFromCache then
        /// rejects. Errors are only logged.
        /// </summary>
        public void SaveToCache()
        {
            try
            {
                DebugLogger.Log("HUES", "Saving hues to cache file...");

                var cacheData = new
                {
                    HuesCount = this._huesCount,
                    HuesRange = _huesRange.Select(group => new
                    {
                        Header = group.Header,
                        Entries = group.Entries.Select(entry => new
                        {
                            ColorTable = entry.ColorTable.Select(color => (int)color).ToArray(),
                            TableStart = entry.TableStart,
                            TableEnd = entry.TableEnd,
                            Name = new string(entry.Name)
                        }).ToArray()
                    }).ToArray()
                };

                // Ensure directory exists
                string? cacheDir = Path.GetDirectoryName(CacheFilePath);
                // Creates Data when it is missing, so the first write does not fail on a missing
                // folder.
                if (!string.IsNullOrEmpty(cacheDir) && !Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }

                string json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CacheFilePath, json);

                DebugLogger.Log("HUES", $"Successfully saved {_huesCount} hues to cache file");
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Error saving to cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the file exists, parses, has at least one group, and every entry
        /// has a non-empty ColorTable. On any false result the current fields are left unchanged.
        /// </summary>
        public bool LoadFromCache()
        {
            try
            {
                DebugLogger.Log("HUES", "Loading hues from cache file...");

                if (!File.Exists(CacheFilePath))
                {
                    DebugLogger.Log("HUES", "Cache file not found");
                    return false;
                }

                string json = File.ReadAllText(CacheFilePath);
                DebugLogger.Log("HUES", $"Cache file size: {json.Length} characters");
                var cacheData = JsonSerializer.Deserialize<HuesCacheData>(json);
                DebugLogger.Log("HUES", $"Deserialized cache data: HuesCount={cacheData?.HuesCount}, HuesRange length={cacheData?.HuesRange?.Length}");

                // A JSON null, a missing HuesRange or an empty one all count as no cache, so Load
                // falls back to hues.mul.
                if (cacheData?.HuesRange == null || cacheData.HuesRange.Length == 0)
                {
                    DebugLogger.Log("HUES", "ERROR: Cache data is empty or invalid");
                    return false;
                }

                // Built aside and kept only once every group is read, so a cache rejected part way
                // leaves the fields as they were.
                var huesRange = new HuesGroup[cacheData.HuesRange.Length];

                for (int i = 0; i < cacheData.HuesRange.Length; i++)
                {
                    var cachedGroup = cacheData.HuesRange[i];
                    // The entry count is taken as stored and is not forced to eight. A group with
                    // null Entries throws here, which the catch turns into false.
                    var entries = new HuesBlock[cachedGroup.Entries.Length];

                    for (int j = 0; j < cachedGroup.Entries.Length; j++)
                    {
                        var cachedEntry = cachedGroup.Entries[j];

                        // Validate ColorTable is not null
                        if (cachedEntry.ColorTable == null || cachedEntry.ColorTable.Length == 0)
                        {
                            DebugLogger.Log("HUES", $"ERROR: ColorTable is null or empty for group {i} entry {j}");
                            return false;
                        }

                        DebugLogger.Log("HUES", $"Group {i} Entry {j} ColorTable[0]: 0x{cachedEntry.ColorTable[0]:X4}");

                        // A missing name becomes 20 NUL characters rather than null, so new
                        // string(Name) in SaveToCache still works.
                        entries[j] = new HuesBlock
                        {
                            ColorTable = cachedEntry.ColorTable.Select(color => (ushort)color).ToArray(),
                            TableStart = cachedEntry.TableStart,
                            TableEnd = cachedEntry.TableEnd,
                            Name = cachedEntry.Name?.ToCharArray() ?? new char[20]
                        };
                    }

                    huesRange[i] = new HuesGroup
                    {
                        Header = cachedGroup.Header,
                        Entries = entries
                    };
                }

                // The count is taken from the stored value, not recomputed from the range length,
                // so the two agree only if the file was written consistently.
                this._huesCount = cacheData.HuesCount;
                this._huesRange = huesRange;
                this.HuesRange = _huesRange;
                this.HuesCount = _huesCount;

                DebugLogger.Log("HUES", $"Successfully loaded {_huesCount} hues from cache file");
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Log("HUES", $"Error loading from cache: {ex.Message}\n{ex.StackTrace}");
                // Any exception, malformed JSON included, is treated as a missing cache.
                return false;
            }
        }
    }
}
