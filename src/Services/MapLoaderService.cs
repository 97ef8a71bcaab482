/*
 * Reads the map, statics and radar-color data files for maps 0 to 5 and turns them into colored
 * tiles, either one 8x8 block at a time or as a whole-map pixel buffer. InitializeAsync must run
 * first. It seeds map sizes, opens one BinaryReader per data file, detects each map's block size
 * and dimensions into shared dictionaries, and loads the color table that GetTerrainColor and
 * GetStaticColor index into. LoadMapChunk and LoadFullMapImage both find a block by its
 * column-major index, read 64 terrain tiles, then overlay statics that sit at or above the current
 * height. Full-map images are cached on disk as JSON and binary files, checked against the data
 * files' write times, and rebuilt on a miss.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using UOAMClient.Models;

namespace UOAMClient.Services
{
    public class MapLoaderService
    {
        private readonly string _uoDataPath;
        private readonly string _cacheDirectory;
        private readonly string _debugLogPath;
        /// <summary>
        /// Open readers keyed by map index, filled only when all three files of that map exist and
        /// are non-empty. Each stream position is shared state, so a seek followed by reads must
        /// not interleave with another caller.
        /// </summary>
        private Dictionary<int, BinaryReader> _mapFiles = new Dictionary<int, BinaryReader>();
        private Dictionary<int, BinaryReader> _staticFiles = new Dictionary<int, BinaryReader>();
        /// <summary>
        /// The statics index holds one 12-byte entry per block, in the same column-major order as
        /// the map blocks, giving an offset and a length into the statics file.
        /// </summary>
        private Dictionary<int, BinaryReader> _staticIdxFiles = new Dictionary<int, BinaryReader>();
        /// <summary>
        /// Raw 16-bit colors from radarcol.mul, null until LoadRadarColAsync succeeds. While it is
        /// null, every terrain tile falls back to opaque black and every static to opaque gray.
        /// </summary>
        private ushort[]? _radarColors;
        
        /// <summary>
        /// Seeded from MapDimensions.Dimensions, then overwritten with the dimensions detected from
        /// file size, so it agrees with _mapConfigs for every map that was opened.
        /// </summary>
        private Dictionary<int, (int width, int height)> _mapSizes = new Dictionary<int, (int, int)>();
        private Dictionary<int, MapConfig> _mapConfigs = new Dictionary<int, MapConfig>();

        /// <summary>
        /// Per-map layout found by LoadMapFilesAsync: bytes per block (196 with a 4-byte header,
        /// 192 without) and pixel dimensions, which the block math divides by 8.
        /// </summary>
        private struct MapConfig
        {
            public int BlockSize;
            public int Width;
            public int Height;
        }

        // Per-map hashes of the map data files, computed once
        private Dictionary<int, string> _cachedHashes = new Dictionary<int, string>();

        /// <summary>
        /// Only stores paths and prepares the cache folder; no data file is opened until
        /// InitializeAsync runs.
        /// </summary>
        public MapLoaderService(string uoDataPath)
        {
            _uoDataPath = uoDataPath;
            // The cache folder sits under the application's base directory rather than the data
            // path, and cache names depend only on the map index, so caches are told apart solely
            // by the timestamp check.
            _cacheDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Cache");
            _debugLogPath = AppLogPaths.Get("map_cache_debug.log");
            
            if (!Directory.Exists(_cacheDirectory))
            {
                Directory.CreateDirectory(_cacheDirectory);
                Console.WriteLine($"Created cache directory: {_cacheDirectory}");
            }

            // Clear debug log on startup
            try
            {
                // The log at _debugLogPath is removed at startup; a failed delete is ignored so it
                // cannot stop construction.
                if (File.Exists(_debugLogPath))
                    File.Delete(_debugLogPath);
            }
            catch { }
        }

        /// <summary>
        /// Returns true if at least one of maps 0 to 5 opened; a missing color table does not fail
        /// initialization, it only changes colors. Sizes are seeded before the map files load
        /// because the width fallback in LoadMapFilesAsync reads _mapSizes.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                // Known map dimensions
                foreach (var kvp in MapDimensions.Dimensions)
                {
                    _mapSizes[kvp.Key] = kvp.Value;
                }

                // Load map files
                for (int i = 0; i < 6; i++) // Maps 0-5
                {
                    // A failure only logs, and the loop continues so one missing map does not
                    // block the others.
                    if (!await LoadMapFilesAsync(i))
                    {
                        Console.WriteLine($"Failed to load map {i}");
                    }
                }
                
                // Load radar colors
                await LoadRadarColAsync();
                return _mapFiles.Count > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing map loader: {ex.Message}");
                return false;
            }
        }

        private async Task<bool> LoadMapFilesAsync(int mapIndex)
        {
            try
            {
                // The three files share the map index in their names, for example map 1 uses
                // map1.mul, statics1.mul and staidx1.mul.
                var mapFile = Path.Combine(_uoDataPath, $"map{mapIndex}.mul");
                var staticsFile = Path.Combine(_uoDataPath, $"statics{mapIndex}.mul");
                var staticsIdxFile = Path.Combine(_uoDataPath, $"staidx{mapIndex}.mul");
                
                Console.WriteLine($"Checking map files for index {mapIndex}:");
                Console.WriteLine($"  Map file: {mapFile} - {(File.Exists(mapFile) ? "EXISTS" : "MISSING")}");
                Console.WriteLine($"  Statics file: {staticsFile} - {(File.Exists(staticsFile) ? "EXISTS" : "MISSING")}");
                Console.WriteLine($"  StaticIdx file: {staticsIdxFile} - {(File.Exists(staticsIdxFile) ? "EXISTS" : "MISSING")}");

                // All three files must exist; otherwise nothing is opened for this index and it
                // returns false.
                if (File.Exists(mapFile) && File.Exists(staticsFile) && File.Exists(staticsIdxFile))
                {
                    // Validate file sizes
                    long mapFileSize = new FileInfo(mapFile).Length;
                    long staticsFileSize = new FileInfo(staticsFile).Length;
                    long staticsIdxFileSize = new FileInfo(staticsIdxFile).Length;

                    Console.WriteLine($"  File sizes: Map={mapFileSize:N0}, Statics={staticsFileSize:N0}, StaticIdx={staticsIdxFileSize:N0}");

                    // Auto-Detect Map Format
                    int blockSize = 196; // Standard
                    // A block is 64 tiles of 3 bytes each (a 2-byte tile ID plus a signed Z), 192
                    // bytes, plus a 4-byte header in the 196 layout. A size divisible by 196 is
                    // taken as the header layout first, and one divisible only by 192 as
                    // headerless. Any other size keeps 196, and the integer division below drops
                    // the partial block at the end.
                    if (mapFileSize > 0)
                    {
                        if (mapFileSize % 196 == 0) blockSize = 196;
                        else if (mapFileSize % 192 == 0) 
                        {
                             blockSize = 192; // Headerless
                             Console.WriteLine($"  Detected map format WITHOUT headers (192 bytes/block)");
                        }
                        else
                        {
                             Console.WriteLine($"  WARNING: Map file size does not match standard block alignment!");
                        }
                    }

                    // Example: a 196-layout file of 89,915,392 bytes holds 89,915,392 / 196 =
                    // 458,752 blocks.
                    int totalBlocks = (int)(mapFileSize / blockSize);
                    
                    int detectedWidth = 0, detectedHeight = 0;
                    // Widths are tried in order and the first whose block count divides
                    // totalBlocks wins. Example: 458,752 blocks is 896 × 512, so 7168 matches (896
                    // blocks across) and the height becomes 512 × 8 = 4096.
                    int[] widthCandidates = new[] { 7168, 6144 }; 

                    foreach(int candidateWidth in widthCandidates)
                    {
                        int widthBlocks = candidateWidth / 8; 
                        if (totalBlocks % widthBlocks == 0)
                        {
                            detectedWidth = candidateWidth;
                            detectedHeight = totalBlocks / widthBlocks * 8;
                            break;
                        }
                    }

                    // When no candidate fits, the known height (or 4096) is kept and the width is
                    // derived. Example: 16,384 blocks leaves remainders with both 896 and 768, so
                    // with height 4096 (512 blocks) the width is 16,384 / 512 × 8 = 256.
                    if (detectedWidth == 0) 
                    {
                        int fallbackHeight = _mapSizes.ContainsKey(mapIndex) ? _mapSizes[mapIndex].height : 4096;
                        int heightBlocks = fallbackHeight / 8;
                        detectedWidth = totalBlocks / heightBlocks * 8;
                        detectedHeight = fallbackHeight;
                    }

                    // Store config
                    _mapConfigs[mapIndex] = new MapConfig { BlockSize = blockSize, Width = detectedWidth, Height = detectedHeight };

                    // Update size cache if mismatch
                    if (!_mapSizes.ContainsKey(mapIndex) || (detectedWidth != _mapSizes[mapIndex].width || detectedHeight != _mapSizes[mapIndex].height))
                    {
                        // The detected size replaces the seeded one, so LoadStaticsForChunk and
                        // LoadFullMapImage, which read _mapSizes, use the same block count as
                        // _mapConfigs.
                        Console.WriteLine($"  Map dimensions detected: {detectedWidth}x{detectedHeight}");
                        _mapSizes[mapIndex] = (detectedWidth, detectedHeight);
                    }

                    // The config and size are already stored when this check rejects an empty
                    // file. An empty map file gives totalBlocks 0, which divides evenly by 896, so
                    // 7168x0 is recorded.
                    if (mapFileSize == 0 || staticsFileSize == 0 || staticsIdxFileSize == 0)
                    {
                        Console.WriteLine($"  ERROR: One or more files are empty!");
                        return false;
                    }

                    // Readers stay open for the life of the service and are released only by
                    // Dispose.
                    _mapFiles[mapIndex] = new BinaryReader(File.OpenRead(mapFile));
                    _staticFiles[mapIndex] = new BinaryReader(File.OpenRead(staticsFile));
                    _staticIdxFiles[mapIndex] = new BinaryReader(File.OpenRead(staticsIdxFile));

                    Console.WriteLine($"Successfully loaded map {mapIndex}: {mapFile}");
                    return true;
                }
                else
                {
                    Console.WriteLine($"Missing required files for map {mapIndex}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading map {mapIndex}: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
            
            return false;
        }

        private async Task LoadRadarColAsync()
        {
             try 
             {
                var radarcolPath = Path.Combine(_uoDataPath, "radarcol.mul");
                if (File.Exists(radarcolPath))
                {
                    Console.WriteLine($"Loading radarcol.mul from {radarcolPath}...");
                    // The file is a flat array of 16-bit entries. Buffer.BlockCopy copies raw
                    // bytes, so each entry takes the platform's byte order (low byte first on
                    // little-endian machines).
                    var bytes = await File.ReadAllBytesAsync(radarcolPath);
                    _radarColors = new ushort[bytes.Length / 2];
                    Buffer.BlockCopy(bytes, 0, _radarColors, 0, bytes.Length);
                    Console.WriteLine($"Loaded {_radarColors.Length} radar colors.");
                }
                else
                {
                    Console.WriteLine("radarcol.mul not found! Map colors will be incorrect.");
                }
             }
             catch (Exception ex)
             {
                Console.WriteLine($"Error loading radarcol.mul: {ex.Message}");
             }
        }

        /// <summary>
        /// Returns an 8x8 array indexed [x, y] with statics already laid over terrain. If the map
        /// is unopened or a read fails, the cells are left default or partly filled; errors are
        /// logged rather than thrown.
        /// </summary>
        public MapCell[,] LoadMapChunk(int mapIndex, int blockX, int blockY)
        {
            var chunk = new MapCell[8, 8];
            
            if (!_mapFiles.ContainsKey(mapIndex))
                return chunk;

            try
            {
                // Get config
                if (!_mapConfigs.TryGetValue(mapIndex, out var config))
                {
                     // Fallback if not configured (shouldn't happen if InitializeAsync ran)
                     config = new MapConfig { BlockSize = 196, Width = _mapSizes[mapIndex].width, Height = _mapSizes[mapIndex].height };
                }

                // Calculate block index in map structure
                // Block ordering: Column-major (Vertical strips)
                int totalBlocksHeight = config.Height / 8;
                // Blocks are stored column by column, so consecutive indices walk down one column.
                // Example: height 4096 gives 512 blocks per column, and blockX 2, blockY 3 gives
                // index 2 × 512 + 3 = 1027, at byte 1027 × 196 = 201,292.
                int blockIndex = blockX * totalBlocksHeight + blockY;

                var reader = _mapFiles[mapIndex];
                
                // The seek and the reads after it, statics included, must not interleave with
                // another thread on these shared readers, because LoadMapChunkAsync runs this method
                // on the thread pool.
                lock (reader)
                {
                    // Seek to block
                    reader.BaseStream.Seek(blockIndex * config.BlockSize, SeekOrigin.Begin);

                    // Skip header ONLY if Block Size is 196 (Standard)
                    if (config.BlockSize == 196)
                    {
                        // The header is read and discarded only so the stream lands on the first
                        // tile.
                        reader.ReadUInt32();
                    }

                    // Read 8x8 tiles
                    for (int y = 0; y < 8; y++)
                    {
                        // Tiles are stored row by row inside a block with x varying fastest. The
                        // inner loop must therefore be x to keep the stream aligned with chunk[x,
                        // y].
                        for (int x = 0; x < 8; x++)
                        {
                            var tileId = reader.ReadUInt16();
                            var z = reader.ReadSByte();

                            chunk[x, y] = new MapCell
                            {
                                TileID = tileId,
                                Z = z,
                                Color = GetTerrainColor(tileId)
                            };
                        }
                    }

                    // Load statics for this chunk
                    LoadStaticsForChunk(mapIndex, blockX, blockY, chunk);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading map chunk [{blockX},{blockY}]: {ex.Message}");
            }

            return chunk;
        }

        /// <summary>
        /// Returns width × height colors in row-major order (index = y × width + x); an unknown map
        /// gives an empty array. A cached image is returned only when its size matches the current
        /// dimensions. Otherwise every block is read under the map reader's lock, statics are
        /// applied, and the result is saved to the cache.
        /// </summary>
        public uint[] LoadFullMapImage(int mapIndex)
        {
            LogDebug($"LoadFullMapImage called for map {mapIndex}");
            
            // Get dimensions
            if (!_mapSizes.TryGetValue(mapIndex, out var size))
            {
                // Map not loaded or invalid
                return new uint[0];
            }
            
            int width = size.width;
            int height = size.height;

            LogDebug($"Checking cache for map {mapIndex}...");
            
            // Try to load from cache first
            var cachedData = LoadCache(mapIndex);
            if (cachedData != null)
            {
                // Validate dimensions
                if (cachedData.Width == width && cachedData.Height == height && cachedData.PixelBuffer.Length == width * height)
                {
                    LogDebug($"✓ Using cached map data for map {mapIndex}: {cachedData.PixelBuffer.Length:N0} pixels");
                    return cachedData.PixelBuffer;
                }
                else
                {
                    // A cache with other dimensions, for example after detection changed the map
                    // size, is deleted in both formats so the save below writes fresh files.
                    LogDebug($"✗ Cache dimensions mismatch for map {mapIndex}. Expected: {width}x{height}, Cache: {cachedData.Width}x{cachedData.Height}");
                    // Clear invalid cache
                    ClearCache(mapIndex);
                }
            }
            else
            {
                LogDebug($"✗ No valid cache found for map {mapIndex}");
            }

            // Cache miss or invalid - generate fresh data
            LogDebug($"⚠ Generating map data for map {mapIndex} ({width}x{height})...");

            // Create pixel buffer
            var pixelBuffer = new uint[width * height];

            try
            {
                // Get configuration
                if (!_mapConfigs.TryGetValue(mapIndex, out var config))
                {
                    config = new MapConfig { BlockSize = 196, Width = width, Height = height };
                }

                // If this map's files were never opened, this lookup throws, and the catch below
                // returns the all-zero buffer without caching it.
                var reader = _mapFiles[mapIndex];
                
                // Calculate blocks
                int blocksX = width / 8;
                int blocksY = height / 8;
                int totalBlocks = blocksX * blocksY;
                int currentBlock = 0;
                
                // The lock is held for the whole pass, so LoadMapChunk calls for the same map wait
                // until the image is done.
                lock (reader)
                {
                    // Reusable buffers
                    var terrainZ = new sbyte[64]; // 8x8 grid
                    
                    // Iterate blocks
                    for (int bx = 0; bx < blocksX; bx++) // Columns (Left->Right)
                    {
                        // terrainZ is reused for each block. The terrain pass fills all 64 entries
                        // before the statics read them, so no heights carry over from the previous
                        // block.
                        for (int by = 0; by < blocksY; by++) // Rows (Top->Bottom) typically matching Y
                        {
                             // Block Index calculation matches LoadMapChunk
                             // totalBlocksHeight (Rows count indicator)
                            int totalBlocksHeight = height / 8;
                            // This is the same column-major index as in LoadMapChunk, and also the
                            // entry number in the statics index.
                            int blockIndex = bx * totalBlocksHeight + by;
                            
                            // Seek to block
                            reader.BaseStream.Seek(blockIndex * config.BlockSize, SeekOrigin.Begin);
                            
                            // Skip header ONLY if Block Size is 196 (Standard)
                            // If 192 (Headerless), we do NOT skip 4 bytes.
                            if (config.BlockSize == 196)
                            {
                                reader.ReadUInt32();
                            }
                            
                            // Read 8x8 tiles for this block
                            int baseX = bx * 8;
                            int baseY = by * 8;
                            
                            for (int tileY = 0; tileY < 8; tileY++)
                            {
                                for (int tileX = 0; tileX < 8; tileX++)
                                {
                                    var tileId = reader.ReadUInt16();
                                    var z = reader.ReadSByte();
                                    
                                    uint color = GetTerrainColor(tileId);
                                    
                                    // Store Z for shadow comparison
                                    int zIndex = tileY * 8 + tileX;
                                    terrainZ[zIndex] = z;

                                    // Example: width 7168, block bx 1, by 2, tile (3, 4) gives (16
                                    // + 4) × 7168 + (8 + 3) = 143,371.
                                    int pixelIndex = (baseY + tileY) * width + (baseX + tileX);
                                    if (pixelIndex < pixelBuffer.Length)
                                    {
                                        pixelBuffer[pixelIndex] = color;
                                    }
                                }
                            }
                            
                            // Load statics for this block  
                            if (_staticIdxFiles.TryGetValue(mapIndex, out var staIdxReader) && _staticFiles.TryGetValue(mapIndex, out var staReader))
                            {
                                // Any statics error in this block is swallowed, leaving the
                                // terrain and any statics already drawn for it.
                                try
                                {
                                    // In each 12-byte entry, the first two uints are the offset
                                    // and the byte length in the statics file; the third is not
                                    // read here.
                                    staIdxReader.BaseStream.Seek(blockIndex * 12, SeekOrigin.Begin); 
                                    
                                    uint offset = staIdxReader.ReadUInt32();
                                    uint dataSize = staIdxReader.ReadUInt32();
                                    
                                    // A zero length means no statics. Because the offset is
                                    // unsigned here, an offset of 0xFFFFFFFF fails the length test
                                    // instead of being matched as -1.
                                    if (dataSize > 0 && offset < staReader.BaseStream.Length)
                                    {
                                        // Statics entry is 7 bytes
                                        staReader.BaseStream.Seek(offset, SeekOrigin.Begin);
                                        // Only whole 7-byte records are used. Example: dataSize 23
                                        // gives 3 records, and the last 2 bytes are ignored.
                                        int numEntries = (int)(dataSize / 7);
                                        
                                        // Read all statics data at once
                                        var staticsData = new byte[dataSize];
                                        staReader.Read(staticsData, 0, (int)dataSize);
                                        
                                        for (int i = 0; i < numEntries; i++)
                                        {
                                            int recordOffset = i * 7;
                                            // Record layout: tile ID little-endian at bytes 0 and
                                            // 1, x at 2, y at 3, signed Z at 4, hue little-endian
                                            // at 5 and 6.
                                            ushort staticId = (ushort)(staticsData[recordOffset] | (staticsData[recordOffset + 1] << 8));
                                            byte x = staticsData[recordOffset + 2];
                                            byte y = staticsData[recordOffset + 3];
                                            sbyte z = (sbyte)staticsData[recordOffset + 4];
                                            ushort hue = (ushort)(staticsData[recordOffset + 5] | (staticsData[recordOffset + 6] << 8));

                                            // Strict bounds check for local block coords
                                            if (x < 8 && y < 8)
                                            {
                                                // --- Shadow Culling (with Pixel Overwrite) ---
                                                // Only draw if static Z >= terrain Z (Physical Shadow / Visibility)
                                                int terrainIndex = y * 8 + x;
                                                // Statics are applied in file order, and each one
                                                // drawn raises terrainZ, so a later static in the
                                                // same cell shows only if its Z is at least that.
                                                // Example: over terrain Z 0, a static at Z 10 is
                                                // drawn, a later one at Z 5 is skipped, and one at Z
                                                // 10 replaces it.
                                                if (z >= terrainZ[terrainIndex])
                                                {
                                                    uint color = GetStaticColor(staticId, hue);
                                                    
                                                    // Only update terrain Z if static is solid (Alpha > 0)
                                                    if ((color >> 24) != 0) 
                                                    {
                                                        int finalX = baseX + x;
                                                        int finalY = baseY + y;
                                                        int pixelIndex = finalY * width + finalX;
                                                        
                                                        if (pixelIndex < pixelBuffer.Length)
                                                        {
                                                            // Overwrite pixel (Save visual artifacts like bridges)
                                                            pixelBuffer[pixelIndex] = color;
                                                            
                                                            // Update running Z
                                                            terrainZ[terrainIndex] = z;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                            
                            currentBlock++;
                            
                            // Report progress every 10000 blocks
                            if (currentBlock % 10000 == 0)
                            {
                                // Example: a 7168x4096 map has 896 × 512 = 458,752 blocks, so the
                                // first report at 10,000 blocks reads 2.2%.
                                double percentComplete = (double)currentBlock / totalBlocks * 100;
                                LogDebug($"Map generation progress: {percentComplete:F1}% ({currentBlock:N0}/{totalBlocks:N0} blocks)");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading full map: {ex.Message}");
                // A failed pass is shown but not cached, so the next load reads the files again.
                return pixelBuffer;
            }

            // Save to cache
            if (pixelBuffer.Length > 0)
            {
                // The block size is stored in the cache header; 196 is used if no config exists.
                int blockSize = _mapConfigs.TryGetValue(mapIndex, out var c) ? c.BlockSize : 196;
                SaveCache(mapIndex, pixelBuffer, width, height, blockSize);
            }

            return pixelBuffer;
        }

        // Runs the synchronous chunk loader on a background thread.
        public async Task<MapCell[,]> LoadMapChunkAsync(int mapIndex, int blockX, int blockY)
        {
            return await Task.Run(() => LoadMapChunk(mapIndex, blockX, blockY));
        }

        /// <summary>
        /// Overlays statics onto chunk in place, while LoadMapChunk holds the map reader's lock. A
        /// missing index entry, an empty block or truncated data leaves the terrain cells as they
        /// are, and a partial record stops the loop.
        /// </summary>
        private void LoadStaticsForChunk(int mapIndex, int blockX, int blockY, MapCell[,] chunk)
        {
            try
            {
                var staticIdxReader = _staticIdxFiles[mapIndex];
                var staticReader = _staticFiles[mapIndex];
                
                // Block ordering: Column-major (Vertical strips) to match LoadMapChunk
                int totalBlocksHeight = _mapSizes[mapIndex].height / 8;
                // Uses the height in _mapSizes, which LoadMapFilesAsync sets to match the config
                // height.
                int blockIndex = blockX * totalBlocksHeight + blockY;

                // Read statics index entry (12 bytes: offset, size, extra)
                staticIdxReader.BaseStream.Seek(blockIndex * 12, SeekOrigin.Begin);
                
                // Check if we have enough data
                if (staticIdxReader.BaseStream.Length - (blockIndex * 12) < 12)
                {
                    Console.WriteLine($"No statics data for chunk [{blockX},{blockY}] - index entry not available");
                    return;
                }
                
                // Offset and size are read as signed values here, so an offset of -1 marks an
                // empty block.
                int staticOffset = staticIdxReader.ReadInt32();
                int size = staticIdxReader.ReadInt32();
                int _ = staticIdxReader.ReadInt32(); // Unused

                if (staticOffset == -1 || size <= 0)
                {
                    // No statics in this block
                    return;
                }

                // Read static items
                staticReader.BaseStream.Seek(staticOffset, SeekOrigin.Begin);
                
                // Check if we have enough data for the static entries
                if (staticReader.BaseStream.Length - staticOffset < size)
                {
                    Console.WriteLine($"Statics data truncated for chunk [{blockX},{blockY}] - expected {size} bytes, available {staticReader.BaseStream.Length - staticOffset} bytes");
                    return;
                }
                
                // Example: size 21 gives 3 records.
                int numStatics = size / 7; // Each static entry is 7 bytes

                for (int i = 0; i < numStatics; i++)
                {
                    // Check if we have enough data for the next static entry
                    if (staticReader.BaseStream.Position + 7 > staticReader.BaseStream.Length)
                    {
                        Console.WriteLine($"Statics entry incomplete for chunk [{blockX},{blockY}] at index {i}");
                        break;
                    }
                    
                    var tileId = staticReader.ReadUInt16();
                    var x = staticReader.ReadByte();
                    var y = staticReader.ReadByte();
                    var z = staticReader.ReadSByte();
                    var hue = staticReader.ReadUInt16();

                    // Apply static to chunk if it's higher than terrain
                    if (x < 8 && y < 8 && z >= chunk[x, y].Z)
                    {
                        // The cell is replaced, so the next static in this cell is compared
                        // against this static's Z, not the terrain's.
                        chunk[x, y] = new MapCell
                        {
                            TileID = tileId,
                            Z = z,
                            Color = GetStaticColor(tileId, hue)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading statics for chunk [{blockX},{blockY}]: {ex.Message}");
            }
        }

        /// <summary>
        /// Tile IDs index the color table directly from 0; an ID past the end of the table, or no
        /// table at all, gives opaque black.
        /// </summary>
        private uint GetTerrainColor(ushort tileId)
        {
            if (_radarColors != null && tileId < _radarColors.Length)
            {
                return Color16To32(_radarColors[tileId]) | 0xFF000000; // Force Opaque
            }
            return 0xFF000000; // Black Opaque
        }

        private uint GetStaticColor(ushort staticId, ushort hue)
        {
            // Statics have an offset of 0x4000 (16384) in radarcol
            ushort radarIndex = (ushort)(staticId + 0x4000);
            
            // Example: staticId 0x0100 looks up index 0x4100. The sum wraps as a ushort, so
            // staticId 0xC000 becomes index 0x0000 and lands in the terrain range.
            if (_radarColors != null && radarIndex < _radarColors.Length)
            {
                return Color16To32(_radarColors[radarIndex]) | 0xFF000000; // Force Opaque
            }

            // Fallback: opaque gray
            return 0xFF808080;
        }

        // Lookup table for 5-bit to 8-bit conversion
        private static readonly byte[] _colorTable = { 
            0x00, 0x08, 0x10, 0x18, 0x20, 0x29, 0x31, 0x39, 0x41, 0x4A, 0x52, 0x5A, 0x62, 0x6A, 0x73, 0x7B,
            0x83, 0x8B, 0x94, 0x9C, 0xA4, 0xAC, 0xB4, 0xBD, 0xC5, 0xCD, 0xD5, 0xDE, 0xE6, 0xEE, 0xF6, 0xFF 
        };

        /// <summary>
        /// Each 5-bit field is looked up in _colorTable, and the results fill bits 0 to 7, 8 to 15
        /// and 16 to 23; callers OR in 0xFF000000 for the top byte. Example: c = 0x7C00 has field
        /// value 31 in bits 10 to 14, so bits 0 to 7 get _colorTable[31] and the other two channels
        /// get _colorTable[0].
        /// </summary>
        private uint Color16To32(ushort c) 
        {
            // 16-bit color with three 5-bit fields:
            // Bits 10-14 go to bits 0-7 of the result
            // Bits 5-9 go to bits 8-15
            // Bits 0-4 go to bits 16-23

            uint r = _colorTable[(c >> 10) & 0x1F];
            uint g = _colorTable[(c >> 5) & 0x1F];
            uint b = _colorTable[c & 0x1F];

            return r | (g << 8) | (b << 16);
        }

        // --- Caching Implementation ---

        private void LogDebug(string message)
        {
            // Logging errors are swallowed so a log problem never breaks map loading; timestamps
            // are local time with milliseconds.
            try
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                AppLogPaths.AppendText("map_cache_debug.log", $"[{timestamp}] {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Yields one name per map index regardless of data path; the binary cache is the sibling
        /// file with a .bin extension.
        /// </summary>
        private string GetCacheFilePath(int mapIndex)
        {
            return Path.Combine(_cacheDirectory, $"map{mapIndex}.cache");
        }

        // SHA-256 over the map, statics and statics index files (Base64), cached per map
        private string CalculateDataHash(int mapIndex)
        {
             // A hash is computed once per map index for each service instance, so later changes
             // to the files are not reflected. On error it returns an empty string without storing
             // it, so the next call tries again.
             if (_cachedHashes.TryGetValue(mapIndex, out var h)) return h;

             try
             {
                 var mapFile = Path.Combine(_uoDataPath, $"map{mapIndex}.mul");
                 var staticsFile = Path.Combine(_uoDataPath, $"statics{mapIndex}.mul");
                 var staticsIdxFile = Path.Combine(_uoDataPath, $"staidx{mapIndex}.mul");

                 var files = new[] { new FileInfo(mapFile), new FileInfo(staticsFile), new FileInfo(staticsIdxFile) };

                 using (var sha = SHA256.Create())
                 {
                     foreach (var file in files)
                     {
                         if (file.Exists)
                         {
                             // Each file is read whole into memory and fed to the hash in the
                             // order map, statics, statics index; a missing file is skipped.
                             var bytes = File.ReadAllBytes(file.FullName);
                             sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                         }
                     }

                     sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                     var hash = sha.Hash != null ? Convert.ToBase64String(sha.Hash) : string.Empty;
                     _cachedHashes[mapIndex] = hash;
                     return hash;
                 }
             }
             catch
             {
                 return string.Empty;
             }
        }

        /// <summary>
        /// Compares each existing data file's last write time, as a FILETIME value, with the one
        /// stored in the cache; a file that no longer exists is not compared. Dimensions are not
        /// checked here; LoadFullMapImage checks them.
        /// </summary>
        private bool IsCacheValid(MapCache cache, int mapIndex)
        {
            try
            {
                LogDebug($"Validating cache for map {mapIndex}...");
                var mapFile = Path.Combine(_uoDataPath, $"map{mapIndex}.mul");
                var staticsFile = Path.Combine(_uoDataPath, $"statics{mapIndex}.mul");
                var staticsIdxFile = Path.Combine(_uoDataPath, $"staidx{mapIndex}.mul");

                var mapInfo = new FileInfo(mapFile);
                var statsInfo = new FileInfo(staticsFile);
                var staidxInfo = new FileInfo(staticsIdxFile);
                
                // Log comparison
                LogDebug($"  Cache timestamps: Map={cache.MapFileTimestamp}, Statics={cache.StaticsFileTimestamp}, Staidx={cache.StaidxFileTimestamp}");
                LogDebug($"  File timestamps: Map={mapInfo.LastWriteTime.ToFileTime()}, Statics={statsInfo.LastWriteTime.ToFileTime()}, Staidx={staidxInfo.LastWriteTime.ToFileTime()}");

                // Simplified validation: just compare timestamps (ignore non-existent files)
                if (mapInfo.Exists && mapInfo.LastWriteTime.ToFileTime() != cache.MapFileTimestamp)
                {
                    LogDebug($"✗ Map file timestamp mismatch");
                    return false;
                }
                
                if (statsInfo.Exists && statsInfo.LastWriteTime.ToFileTime() != cache.StaticsFileTimestamp)
                {
                    LogDebug($"✗ Statics file timestamp mismatch");
                    return false;
                }
                
                if (staidxInfo.Exists && staidxInfo.LastWriteTime.ToFileTime() != cache.StaidxFileTimestamp)
                {
                    LogDebug($"✗ Staidx file timestamp mismatch");
                    return false;
                }
                
                LogDebug($"✓ Cache is valid (timestamp check only)");
                return true;
            }
            catch (Exception ex)
            {
                LogDebug($"✗ Error validating cache: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The JSON .cache file must exist even when the .bin file is used. A failed binary load
        /// returns null directly, without falling back to JSON in the same call. An invalid JSON
        /// cache is deleted.
        /// </summary>
        private MapCache? LoadCache(int mapIndex)
        {
            try
            {
                var cachePath = GetCacheFilePath(mapIndex);
                LogDebug($"Looking for cache file: {cachePath}");
                
                if (!File.Exists(cachePath))
                {
                    LogDebug($"Cache file does not exist: {cachePath}");
                    return null;
                }

                LogDebug($"Cache file found, loading: {cachePath}");
                
                // Try to load binary version first (more efficient)
                var binaryCachePath = Path.ChangeExtension(cachePath, ".bin");
                if (File.Exists(binaryCachePath))
                {
                    return LoadBinaryCache(binaryCachePath, mapIndex);
                }

                // Fallback to JSON if binary doesn't exist
                var json = File.ReadAllText(cachePath);
                var cache = JsonSerializer.Deserialize<MapCache>(json);

                if (cache != null)
                {
                    LogDebug($"Cache loaded, validating...");
                    if (IsCacheValid(cache, mapIndex))
                    {
                        LogDebug($"✓ Cache is valid for map {mapIndex}");
                        return cache;
                    }
                    else
                    {
                        LogDebug($"✗ Cache invalid or expired for map {mapIndex}");
                        // Cache invalid, delete it
                        File.Delete(cachePath);
                        return null;
                    }
                }
                else
                {
                    LogDebug($"Failed to deserialize cache for map {mapIndex}");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error loading cache for map {mapIndex}: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Expects the layout SaveBinaryCache writes: four int32 (index, width, height, block
        /// size), three int64 timestamps, an int32 hash length and its chars, then width × height
        /// uint32 pixels. With an empty hash the header is 44 bytes, and a 7168x4096 image adds
        /// 117,440,512 pixel bytes. The whole buffer is read before validation, and a short file
        /// throws into the catch and returns null.
        /// </summary>
        private MapCache? LoadBinaryCache(string binaryCachePath, int mapIndex)
        {
            try
            {
                LogDebug($"Loading binary cache: {binaryCachePath}");
                
                using (var fs = new FileStream(binaryCachePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(fs))
                {
                    var cache = new MapCache
                    {
                        MapIndex = reader.ReadInt32(),
                        Width = reader.ReadInt32(),
                        Height = reader.ReadInt32(),
                        BlockSize = reader.ReadInt32(),
                        MapFileTimestamp = reader.ReadInt64(),
                        StaticsFileTimestamp = reader.ReadInt64(),
                        StaidxFileTimestamp = reader.ReadInt64(),
                        DataHash = string.Empty,
                        PixelBuffer = Array.Empty<uint>()
                    };

                    // Skip stored hash string
                    int hashLength = reader.ReadInt32();
                    if (hashLength > 0)
                    {
                        // The length is a char count for ReadChars; SaveBinaryCache always writes
                        // 0 here, so nothing is read.
                        reader.ReadChars(hashLength);
                    }

                    // Read pixel buffer
                    int pixelCount = cache.Width * cache.Height;
                    cache.PixelBuffer = new uint[pixelCount];
                    
                    // Read in chunks to avoid memory issues
                    int chunkSize = 1000000; // 4MB chunks
                    // The outer loop only splits the reads into steps of 1,000,000 pixels;
                    // everything goes into one array.
                    for (int i = 0; i < pixelCount; i += chunkSize)
                    {
                        int count = Math.Min(chunkSize, pixelCount - i);
                        for (int j = 0; j < count; j++)
                        {
                            cache.PixelBuffer[i + j] = reader.ReadUInt32();
                        }
                    }

                    LogDebug($"Binary cache loaded, validating...");
                    if (IsCacheValid(cache, mapIndex))
                    {
                        LogDebug($"✓ Binary cache is valid for map {mapIndex}");
                        return cache;
                    }
                    else
                    {
                        LogDebug($"✗ Binary cache invalid or expired for map {mapIndex}");
                        File.Delete(binaryCachePath);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error loading binary cache for map {mapIndex}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Records the data files' current write times, so a later change to any of them
        /// invalidates the cache. A missing file is stored as 0, which IsCacheValid does not
        /// compare. The JSON file is written first, so if that write throws, no binary file is
        /// written.
        /// </summary>
        private void SaveCache(int mapIndex, uint[] pixelBuffer, int width, int height, int blockSize)
        {
            try
            {
                var mapFile = Path.Combine(_uoDataPath, $"map{mapIndex}.mul");
                var staticsFile = Path.Combine(_uoDataPath, $"statics{mapIndex}.mul");
                var staticsIdxFile = Path.Combine(_uoDataPath, $"staidx{mapIndex}.mul");

                var mapInfo = new FileInfo(mapFile);
                var stats = new FileInfo(staticsFile);
                var staidx = new FileInfo(staticsIdxFile);

                var cache = new MapCache
                {
                    MapIndex = mapIndex,
                    Width = width,
                    Height = height,
                    BlockSize = blockSize,
                    MapFileTimestamp = mapInfo.Exists ? mapInfo.LastWriteTime.ToFileTime() : 0,
                    StaticsFileTimestamp = stats.Exists ? stats.LastWriteTime.ToFileTime() : 0,
                    StaidxFileTimestamp = staidx.Exists ? staidx.LastWriteTime.ToFileTime() : 0,
                    DataHash = string.Empty,
                    PixelBuffer = pixelBuffer
                };

                // Save as JSON (for debugging)
                var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = false });
                var cachePath = GetCacheFilePath(mapIndex);
                File.WriteAllText(cachePath, json);
                
                // Also save as binary for efficiency (optional optimization)
                var binaryCachePath = Path.ChangeExtension(cachePath, ".bin");
                // SaveBinaryCache logs its own errors, so the message below is logged even if the
                // binary write failed.
                SaveBinaryCache(binaryCachePath, cache);
                
                LogDebug($"Saved cache for map {mapIndex}: {pixelBuffer.Length:N0} pixels (JSON + Binary, simplified validation)");
            }
            catch (Exception ex)
            {
                LogDebug($"Error saving cache for map {mapIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Field order must stay in step with LoadBinaryCache, which reads the values back in
        /// exactly this sequence.
        /// </summary>
        private void SaveBinaryCache(string binaryCachePath, MapCache cache)
        {
            try
            {
                using (var fs = new FileStream(binaryCachePath, FileMode.Create, FileAccess.Write))
                using (var writer = new BinaryWriter(fs))
                {
                    writer.Write(cache.MapIndex);
                    writer.Write(cache.Width);
                    writer.Write(cache.Height);
                    writer.Write(cache.BlockSize);
                    writer.Write(cache.MapFileTimestamp);
                    writer.Write(cache.StaticsFileTimestamp);
                    writer.Write(cache.StaidxFileTimestamp);
                    // Skip DataHash (no longer used for validation)
                    writer.Write(0); // Empty string

                    // Write pixel buffer efficiently in chunks
                    var pixelBuffer = cache.PixelBuffer;
                    int chunkSize = 1000000; // 4MB chunks
                    for (int i = 0; i < pixelBuffer.Length; i += chunkSize)
                    {
                        int count = Math.Min(chunkSize, pixelBuffer.Length - i);
                        for (int j = 0; j < count; j++)
                        {
                            writer.Write(pixelBuffer[i + j]);
                        }
                    }

                    LogDebug($"Binary cache saved: {binaryCachePath}");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error saving binary cache: {ex.Message}");
            }
        }

        /// <summary>
        /// A null index deletes every map*.cache and map*.bin file in the cache folder; a value
        /// deletes only that map's pair. Errors are logged, not thrown, and a failure partway
        /// leaves the remaining files in place.
        /// </summary>
        public void ClearCache(int? mapIndex = null)
        {
            try
            {
                if (mapIndex.HasValue)
                {
                    var cachePath = GetCacheFilePath(mapIndex.Value);
                    var binaryCachePath = Path.ChangeExtension(cachePath, ".bin");
                    
                    if (File.Exists(cachePath))
                    {
                        File.Delete(cachePath);
                        LogDebug($"Cleared JSON cache for map {mapIndex.Value}");
                    }
                    
                    if (File.Exists(binaryCachePath))
                    {
                        File.Delete(binaryCachePath);
                        LogDebug($"Cleared binary cache for map {mapIndex.Value}");
                    }
                }
                else
                {
                    var files = Directory.GetFiles(_cacheDirectory, "map*.cache");
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                    
                    var binFiles = Directory.GetFiles(_cacheDirectory, "map*.bin");
                    foreach (var file in binFiles)
                    {
                        File.Delete(file);
                    }
                    
                    LogDebug($"Cleared all map caches (JSON + Binary)");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Error clearing cache: {ex.Message}");
            }
        }

        /// <summary>
        /// The shape is shared by both cache formats; the JSON form writes every property,
        /// including PixelBuffer, which is 29,360,128 numbers for a 7168x4096 map.
        /// </summary>
        [Serializable]
        private class MapCache
        {
            public int MapIndex { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int BlockSize { get; set; }
            public long MapFileTimestamp { get; set; }
            public long StaticsFileTimestamp { get; set; }
            public long StaidxFileTimestamp { get; set; }
            public string DataHash { get; set; } = string.Empty;
            public uint[] PixelBuffer { get; set; } = Array.Empty<uint>();
        }

        /// <summary>
        /// Returns (0, 0) for a map index that was never seeded or detected.
        /// </summary>
        public (int width, int height) GetMapSize(int mapIndex)
        {
            return _mapSizes.TryGetValue(mapIndex, out var size) ? size : (0, 0);
        }

        /// <summary>
        /// After the readers are disposed, the dictionaries are emptied, so LoadMapChunk returns
        /// blank chunks from then on.
        /// </summary>
        public void Dispose()
        {
            foreach (var reader in _mapFiles.Values)
                reader?.Dispose();
            foreach (var reader in _staticFiles.Values)
                reader?.Dispose();
            foreach (var reader in _staticIdxFiles.Values)
                reader?.Dispose();
            
            _mapFiles.Clear();
            _staticFiles.Clear();
            _staticIdxFiles.Clear();
        }
    }
}
