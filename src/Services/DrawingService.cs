/*
 * Keeps a layered raster drawing for one map facet and applies edits to it: layer changes, brush
 * and eraser strokes, flood fills and stamped bitmaps. Each pixel edit snapshots the affected
 * tiles before and after and records an undo command, and layer edits record commands that restore
 * the layer list. Undo history is capped by command count and by estimated bytes. Every change
 * raises events, bumps a version counter and schedules a delayed autosave, which clones the
 * document and writes tiles as PNG files plus a JSON manifest on a background thread. Strokes must
 * run BeginStroke, then ContinueStroke, then EndStroke or CancelStroke, and fills run an Analyze
 * method before ApplyFill.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UOAMClient.Models;

namespace UOAMClient.Services;

/// <summary>
/// Owns the mutable Document together with the undo and redo lists, their byte total and the
/// version counter. Every public edit method changes these in place on the calling thread. Only the
/// background file write is guarded by a lock.
/// </summary>
public sealed class DrawingService : IDisposable
{
    private const int MaxHistoryCommands = 100;
    /// <summary>
    /// Ceiling on the summed Bytes estimates in the undo list. TrimHistory drops the oldest
    /// commands past this, but always keeps at least one.
    /// </summary>
    private const long MaxHistoryBytes = 256L * 1024 * 1024;
    /// <summary>
    /// AnalyzeFillAsync searches up to one point past this value, so a region of exactly 1,000,000
    /// pixels is not flagged and a region of 1,000,001 is.
    /// </summary>
    private const int FillConfirmationThreshold = 1_000_000;
    /// <summary>
    /// Applied twice by LoadArchive: once to the package file size and once to the running total of
    /// the entries' uncompressed lengths.
    /// </summary>
    private const long MaxImportBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Case-insensitive property matching applies when manifests are read, and indentation applies
    /// when they are written.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _documentPath;
    private readonly List<DrawingCommand> _undo = [];
    private readonly List<DrawingCommand> _redo = [];
    /// <summary>
    /// Serializes background manifest and tile writes and guards _lastSavedVersion, which is read
    /// and written inside those writes.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Replaced on every ScheduleAutosave call, so at most one pending autosave delay is live at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _autosaveCancellation;
    /// <summary>
    /// Running sum of the Bytes of every command in _undo. PushCommand, Undo, Redo and TrimHistory
    /// each keep it in step with the list.
    /// </summary>
    private long _undoBytes;
    private long _documentVersion;
    /// <summary>
    /// Starts below any version, so the first save, even of version 0, passes the stale-write check
    /// in SaveAsync.
    /// </summary>
    private long _lastSavedVersion = -1;
    /// <summary>
    /// Non-null only between BeginStroke and EndStroke or CancelStroke. While it is set, further
    /// BeginStroke calls are ignored.
    /// </summary>
    private StrokeTransaction? _stroke;
    private bool _disposed;

    public event EventHandler? DocumentChanged;
    public event EventHandler? HistoryChanged;
    /// <summary>
    /// Raised from SetSaveState. After the background write it can fire on a thread-pool thread,
    /// because SaveAsync resumes with ConfigureAwait(false).
    /// </summary>
    public event EventHandler? SaveStateChanged;

    public DrawingDocument Document { get; private set; }
    public DrawingSaveState SaveState { get; private set; } = DrawingSaveState.Saved;
    public string? LastSaveError { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoDescription => _undo.LastOrDefault()?.Description;
    public string? RedoDescription => _redo.LastOrDefault()?.Description;

    /// <summary>
    /// Each facet gets its own folder, named "map" followed by the facet number. The folder is
    /// created if missing before loading is attempted.
    /// </summary>
    public DrawingService(string overlaysRoot, int mapFacet, int mapWidth, int mapHeight)
    {
        _documentPath = Path.Combine(overlaysRoot, $"map{mapFacet}");
        Directory.CreateDirectory(_documentPath);
        Document = LoadOrCreateDocument(mapFacet, mapWidth, mapHeight);
    }

    #region Layers and history

    /// <summary>
    /// A blank or null name becomes "Layer" followed by the count plus one, for example "Layer 4"
    /// when three layers exist, and is then made unique. The layer is appended and made active.
    /// Undo removes it by id and restores the previous active layer. Redo reinserts it at its old
    /// index, clamped to the current count. The 4096 bytes is a fixed history estimate.
    /// </summary>
    public DrawingLayer AddLayer(string? requestedName = null)
    {
        var layer = new DrawingLayer { Name = MakeUniqueLayerName(string.IsNullOrWhiteSpace(requestedName) ? $"Layer {Document.Layers.Count + 1}" : requestedName.Trim()) };
        var index = Document.Layers.Count;
        var previousActive = Document.ActiveLayerId;
        Document.Layers.Add(layer);
        Document.ActiveLayerId = layer.Id;
        PushCommand(new DrawingCommand("Add layer", 4096,
            () =>
            {
                Document.Layers.RemoveAll(candidate => candidate.Id == layer.Id);
                Document.ActiveLayerId = previousActive;
            },
            () =>
            {
                Document.Layers.Insert(Math.Min(index, Document.Layers.Count), layer);
                Document.ActiveLayerId = layer.Id;
            }));
        Changed();
        return layer;
    }

    /// <summary>
    /// Refuses to delete the only layer and ignores unknown ids. The command keeps the removed
    /// layer object alive, so its tile data is counted as the command's bytes. If the deleted layer
    /// was active, the layer now at the same index becomes active, or the last layer if the deleted
    /// one was at the end. For example, deleting index 2 of three layers activates index 1.
    /// </summary>
    public void DeleteLayer(Guid layerId)
    {
        if (Document.Layers.Count <= 1)
            return;
        var index = Document.Layers.FindIndex(c => c.Id == layerId);
        if (index < 0)
            return;

        var layer = Document.Layers[index];
        var previousActive = Document.ActiveLayerId;
        var bytes = layer.Tiles.Count * (long)DrawingTile.ByteLength;
        Document.Layers.RemoveAt(index);
        if (Document.ActiveLayerId == layerId)
            Document.ActiveLayerId = Document.Layers[Math.Min(index, Document.Layers.Count - 1)].Id;

        PushCommand(new DrawingCommand("Delete layer", bytes,
            () =>
            {
                Document.Layers.Insert(Math.Min(index, Document.Layers.Count), layer);
                Document.ActiveLayerId = previousActive;
            },
            () =>
            {
                Document.Layers.RemoveAll(candidate => candidate.Id == layerId);
                if (Document.ActiveLayerId == layerId)
                    Document.ActiveLayerId = Document.Layers[Math.Min(index, Document.Layers.Count - 1)].Id;
            }));
        Changed();
    }

    /// <summary>
    /// Uniqueness ignores the layer itself, so a case-only rename such as "roads" to "Roads" keeps
    /// the new name and still records a command. A rename that resolves to the current name does
    /// nothing.
    /// </summary>
    public void RenameLayer(Guid layerId, string name)
    {
        var layer = FindLayer(layerId);
        if (layer is null || string.IsNullOrWhiteSpace(name))
            return;
        var oldName = layer.Name;
        var newName = MakeUniqueLayerName(name.Trim(), layerId);
        if (oldName == newName)
            return;
        layer.Name = newName;
        PushCommand(new DrawingCommand("Rename layer", 256, () => layer.Name = oldName, () => layer.Name = newName));
        Changed();
    }

    /// <summary>
    /// Records a history step only when the value actually changes.
    /// </summary>
    public void SetLayerVisibility(Guid layerId, bool visible)
    {
        var layer = FindLayer(layerId);
        if (layer is null || layer.IsVisible == visible)
            return;
        var oldValue = layer.IsVisible;
        layer.IsVisible = visible;
        PushCommand(new DrawingCommand("Change layer visibility", 64, () => layer.IsVisible = oldValue, () => layer.IsVisible = visible));
        Changed();
    }

    /// <summary>
    /// Not an undo step, but the active id is stored in the manifest. For that reason it bumps the
    /// version and autosaves without touching the redo list or raising HistoryChanged.
    /// </summary>
    public void SelectLayer(Guid layerId)
    {
        if (FindLayer(layerId) is null || Document.ActiveLayerId == layerId)
            return;
        Document.ActiveLayerId = layerId;
        _documentVersion++;
        DocumentChanged?.Invoke(this, EventArgs.Empty);
        ScheduleAutosave();
    }

    /// <summary>
    /// The target index is clamped to the valid range before the no-op check, so an out-of-range
    /// request moves the layer to the nearest end. Undo moves the same layer object back to its
    /// original index.
    /// </summary>
    public void MoveLayer(Guid layerId, int newIndex)
    {
        var oldIndex = Document.Layers.FindIndex(c => c.Id == layerId);
        newIndex = Math.Clamp(newIndex, 0, Document.Layers.Count - 1);
        if (oldIndex < 0 || oldIndex == newIndex)
            return;
        var layer = Document.Layers[oldIndex];
        MoveLayerCore(layer, newIndex);
        PushCommand(new DrawingCommand("Reorder layer", 64, () => MoveLayerCore(layer, oldIndex), () => MoveLayerCore(layer, newIndex)));
        Changed();
    }

    #endregion

    #region Stroke, erase and fill transactions

    /// <summary>
    /// Stamps the first dab immediately. The stroke stays bound to the layer that was active at
    /// this moment, even if the selection changes before EndStroke.
    /// </summary>
    public void BeginStroke(int x, int y, int size, Color color, bool erase)
    {
        if (_stroke is not null || Document.ActiveLayer is null)
            return;
        _stroke = new StrokeTransaction(Document.ActiveLayer.Id, size, color, erase, x, y);
        StampCircle(_stroke, x, y);
    }

    /// <summary>
    /// Fills the gap since the last point with dabs spaced at a quarter of the clamped brush size,
    /// and never closer than one pixel. For example, size 16 gives spacing 4, so a 10-pixel move
    /// takes ceil(2.5) = 3 dabs at one third, two thirds and all of the segment. The previous point
    /// is not stamped again. No change event is raised until EndStroke.
    /// </summary>
    public void ContinueStroke(int x, int y)
    {
        if (_stroke is null)
            return;
        double dx = x - _stroke.LastX;
        double dy = y - _stroke.LastY;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        var spacing = Math.Max(1.0, _stroke.Size / 4.0);
        var steps = Math.Max(1, (int)Math.Ceiling(distance / spacing));
        for (var step = 1; step <= steps; step++)
        {
            var sampleX = (int)Math.Round(_stroke.LastX + dx * step / steps);
            var sampleY = (int)Math.Round(_stroke.LastY + dy * step / steps);
            StampCircle(_stroke, sampleX, sampleY);
        }
        _stroke.LastX = x;
        _stroke.LastY = y;
    }

    /// <summary>
    /// The transaction is detached first, so the early returns still end the stroke. No command is
    /// recorded when no in-bounds pixel was touched.
    /// </summary>
    public void EndStroke()
    {
        if (_stroke is null)
            return;
        var finishedStroke = _stroke;
        _stroke = null;
        var layer = FindLayer(finishedStroke.LayerId);
        if (layer is null || finishedStroke.Before.Count == 0)
            return;

        // The after snapshot is taken before empty tiles are removed. CaptureTiles stores empty
        // tiles as null, so redo removes them instead of restoring blank tiles.
        var after = CaptureTiles(layer, finishedStroke.Before.Keys);
        CleanupEmptyTiles(layer);
        PushTileCommand(finishedStroke.Erase ? "Erase stroke" : "Brush stroke", layer.Id, finishedStroke.Before, after);
        Changed();
    }

    /// <summary>
    /// Rolls back the stroke's tiles to their first captured state. It raises only DocumentChanged,
    /// leaving the version, the history and the autosave schedule untouched.
    /// </summary>
    public void CancelStroke()
    {
        if (_stroke is null)
            return;
        var layer = FindLayer(_stroke.LayerId);
        if (layer is not null)
            RestoreTiles(layer, _stroke.Before);
        _stroke = null;
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The layer id is read on the calling thread, and the search then runs on the thread pool. The
    /// limit of threshold plus one lets the plan report whether the region is larger than the
    /// threshold.
    /// </summary>
    public Task<DrawingFillPlan> AnalyzeFillAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var layerId = Document.ActiveLayerId;
        return Task.Run(() => AnalyzeFill(layerId, x, y, FillConfirmationThreshold + 1, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Has no point limit, so the plan never reports the threshold as exceeded and the search runs
    /// until the whole region is collected or cancelled.
    /// </summary>
    public Task<DrawingFillPlan> AnalyzeFullFillAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var layerId = Document.ActiveLayerId;
        return Task.Run(() => AnalyzeFill(layerId, x, y, int.MaxValue, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Paints the plan's points onto whichever layer is active now. Each point goes through
    /// SetPixel without erase, so a translucent colour is blended over the existing pixel rather
    /// than replacing it.
    /// </summary>
    public void ApplyFill(DrawingFillPlan plan, Color color)
    {
        var layer = Document.ActiveLayer;
        if (layer is null || plan.Points.Count == 0)
            return;

        var before = new Dictionary<DrawingTileKey, byte[]?>();
        foreach (var point in plan.Points)
        {
            var key = GetTileKey(point.X, point.Y);
            CaptureBefore(layer, key, before);
            SetPixel(layer, point.X, point.Y, color, false);
        }
        var after = CaptureTiles(layer, before.Keys);
        PushTileCommand("Paint bucket", layer.Id, before, after);
        Changed();
    }

    /// <summary>
    /// Maps each destination pixel back into the bitmap's rotated rectangle and samples the nearest
    /// source pixel. The scan area is the axis-aligned box around the rotated rectangle. For
    /// example, width 100, height 50 and angle 90 give a half-width of 25 and a half-height of 50.
    /// </summary>
    public void StampBitmap(BitmapSource bitmap, double centerX, double centerY, double width, double height, double angle)
    {
        var layer = Document.ActiveLayer;
        if (layer is null || width <= 0 || height <= 0)
            return;

        var source = EnsureBgra32(bitmap);
        // The angle is negated because the loop rotates destination offsets back into the bitmap's
        // own frame.
        var radians = -angle * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var halfWidth = Math.Abs(cos) * width / 2 + Math.Abs(sin) * height / 2;
        var halfHeight = Math.Abs(sin) * width / 2 + Math.Abs(cos) * height / 2;
        var minX = (int)Math.Floor(centerX - halfWidth);
        var minY = (int)Math.Floor(centerY - halfHeight);
        var maxX = (int)Math.Ceiling(centerX + halfWidth);
        var maxY = (int)Math.Ceiling(centerY + halfHeight);
        var before = new Dictionary<DrawingTileKey, byte[]?>();
        var sourcePixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        // The stride is four bytes per pixel because EnsureBgra32 guarantees the Bgra32 format.
        source.CopyPixels(sourcePixels, source.PixelWidth * 4, 0);

        for (var y = minY; y < maxY; y++)
        {
            for (var x = minX; x < maxX; x++)
            {
                if (!InBounds(x, y))
                    continue;
                // Offsets are measured from pixel centres, hence the half-pixel shift.
                var dx = x + 0.5 - centerX;
                var dy = y + 0.5 - centerY;
                var localX = dx * cos - dy * sin;
                var localY = dx * sin + dy * cos;
                var u = localX / width + 0.5;
                var v = localY / height + 0.5;
                // u and v are the normalized position inside the unrotated image. Anything outside
                // the half-open range [0, 1) lies outside the picture.
                if (u is < 0 or >= 1 || v is < 0 or >= 1)
                    continue;
                var sourceX = Math.Clamp((int)(u * source.PixelWidth), 0, source.PixelWidth - 1);
                var sourceY = Math.Clamp((int)(v * source.PixelHeight), 0, source.PixelHeight - 1);
                var sourceOffset = (sourceY * source.PixelWidth + sourceX) * 4;
                var alpha = sourcePixels[sourceOffset + 3];
                // Fully transparent source pixels are skipped, so they neither create tiles nor
                // enter the snapshot.
                if (alpha == 0)
                    continue;
                var key = GetTileKey(x, y);
                CaptureBefore(layer, key, before);
                // Bgra32 stores blue, green, red and alpha in that order, so red is read at offset
                // 2.
                BlendPixel(layer, x, y, sourcePixels[sourceOffset + 2], sourcePixels[sourceOffset + 1], sourcePixels[sourceOffset], alpha);
            }
        }

        // Nothing landed on the map, so no history entry or change event is produced.
        if (before.Count == 0)
            return;
        var after = CaptureTiles(layer, before.Keys);
        PushTileCommand("Place image or text", layer.Id, before, after);
        Changed();
    }

    #endregion

    #region Persistence and import/export

    /// <summary>
    /// The byte estimate is removed before the command runs. Changed keeps the redo list so this
    /// command can be redone.
    /// </summary>
    public void Undo()
    {
        if (_undo.Count == 0) return;
        var command = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _undoBytes -= command.Bytes;
        command.Undo();
        _redo.Add(command);
        Changed(clearRedo: false);
    }

    /// <summary>
    /// Re-adding to the undo list can push it past the limits, so the oldest entries may be trimmed
    /// here.
    /// </summary>
    public void Redo()
    {
        if (_redo.Count == 0) return;
        var command = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        command.Redo();
        _undo.Add(command);
        _undoBytes += command.Bytes;
        TrimHistory();
        Changed(clearRedo: false);
    }

    /// <summary>
    /// Save failures are reported through SaveState and LastSaveError rather than thrown. After a
    /// dispose the call does nothing.
    /// </summary>
    public async Task SaveAsync()
    {
        if (_disposed) return;
        SetSaveState(DrawingSaveState.Saving);
        try
        {
            // The clone and the version are taken on the calling thread so the background write
            // sees a stable copy while edits continue.
            var snapshot = CloneDocument(Document);
            var snapshotVersion = _documentVersion;
            await Task.Run(() =>
            {
                lock (_saveLock)
                {
                    // Do not let an older background write overwrite a newer document
                    // when two saves run close together.
                    if (snapshotVersion < _lastSavedVersion) return;
                    SaveDocumentToFolder(snapshot, _documentPath);
                    _lastSavedVersion = snapshotVersion;
                }
            }).ConfigureAwait(false);
            // Also reached when the write was skipped as stale, because a newer version has
            // already been written.
            SetSaveState(DrawingSaveState.Saved);
        }
        catch (Exception exception)
        {
            SetSaveState(DrawingSaveState.Error, exception.Message);
        }
    }

    /// <summary>
    /// Replaces any pending autosave delay with an immediate save, even when nothing has changed.
    /// </summary>
    public Task FlushAsync()
    {
        _autosaveCancellation?.Cancel();
        _autosaveCancellation?.Dispose();
        _autosaveCancellation = null;
        return SaveAsync();
    }

    /// <summary>
    /// A null selection exports every layer. The archive is built in a sibling ".tmp" file and then
    /// moved over the target, so an existing file is replaced only after a complete write.
    /// </summary>
    public async Task ExportAsync(string filePath, IEnumerable<Guid>? selectedLayerIds = null)
    {
        var selected = selectedLayerIds?.ToHashSet();
        var snapshot = CloneDocument(Document);
        await Task.Run(() =>
        {
            var temporaryPath = filePath + ".tmp";
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);

            using (var stream = File.Create(temporaryPath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var exportedLayers = selected is null ? snapshot.Layers : snapshot.Layers.Where(layer => selected.Contains(layer.Id)).ToList();
                var manifest = CreateManifest(snapshot, exportedLayers);
                WriteZipText(archive, "manifest.json", JsonSerializer.Serialize(manifest, _jsonOptions));
                foreach (var layer in exportedLayers)
                {
                    // Entry names follow the "layers/{id}/{key}.png" pattern that LoadArchive
                    // looks up, and empty tiles are left out.
                    foreach (var (key, tile) in layer.Tiles.Where(pair => !pair.Value.IsEmpty()))
                    {
                        var entry = archive.CreateEntry($"layers/{layer.Id:N}/{key}.png", CompressionLevel.Optimal);
                        using var entryStream = entry.Open();
                        EncodeTile(tile, entryStream);
                    }
                }
            }
            File.Move(temporaryPath, filePath, overwrite: true);
        });
    }

    /// <summary>
    /// Loading runs on the thread pool, and any validation or mismatch exception propagates to the
    /// caller. Imported layers get fresh ids and unique names, so importing the same package twice
    /// yields separate layers.
    /// </summary>
    public async Task<int> ImportAsync(string filePath)
    {
        var imported = await Task.Run(() => LoadArchive(filePath));
        if (imported.MapFacet != Document.MapFacet || imported.MapWidth != Document.MapWidth || imported.MapHeight != Document.MapHeight)
            throw new InvalidDataException("This overlay was created for a different map facet or map size.");

        var incoming = imported.Layers;
        if (incoming.Count == 0)
            return 0;

        foreach (var layer in incoming)
        {
            layer.Id = Guid.NewGuid();
            layer.Name = MakeUniqueLayerName(layer.Name);
        }

        // The layers go right after the active layer. If no active layer is found, FindIndex gives
        // -1 and the insert index becomes 0.
        var insertIndex = Math.Max(0, Document.Layers.FindIndex(layer => layer.Id == Document.ActiveLayerId) + 1);
        var previousActive = Document.ActiveLayerId;
        Document.Layers.InsertRange(insertIndex, incoming);
        // The last imported layer becomes active, and undo removes every imported layer by id.
        Document.ActiveLayerId = incoming[^1].Id;
        var bytes = incoming.Sum(layer => layer.Tiles.Count * (long)DrawingTile.ByteLength);
        PushCommand(new DrawingCommand("Import overlay", bytes,
            () =>
            {
                Document.Layers.RemoveAll(layer => incoming.Any(item => item.Id == layer.Id));
                Document.ActiveLayerId = previousActive;
            },
            () =>
            {
                Document.Layers.InsertRange(Math.Min(insertIndex, Document.Layers.Count), incoming);
                Document.ActiveLayerId = incoming[^1].Id;
            }));
        Changed();
        return incoming.Count;
    }

    #endregion

    #region Internal document and tile operations

    /// <summary>
    /// Tries the manifest and then its ".bak" copy. Each failure is logged and the next candidate
    /// is tried. When neither loads, a blank document with a single "Layer 1" is created.
    /// </summary>
    private DrawingDocument LoadOrCreateDocument(int mapFacet, int mapWidth, int mapHeight)
    {
        var manifestPath = Path.Combine(_documentPath, "manifest.json");
        var backupPath = manifestPath + ".bak";
        foreach (var candidate in new[] { manifestPath, backupPath })
        {
            try
            {
                if (File.Exists(candidate))
                    return LoadDocumentFromFolder(candidate, mapFacet, mapWidth, mapHeight);
            }
            catch (Exception exception)
            {
                DebugLogger.Log("DRAWINGS", $"Unable to load {candidate}: {exception.Message}");
            }
        }

        var layer = new DrawingLayer { Name = "Layer 1" };
        return new DrawingDocument
        {
            MapFacet = mapFacet,
            MapWidth = mapWidth,
            MapHeight = mapHeight,
            ActiveLayerId = layer.Id,
            Layers = [layer]
        };
    }

    /// <summary>
    /// Lenient loader for the working folder: tile names that do not parse and tile files that are
    /// missing are skipped, and the layer simply lacks those tiles. A manifest for another facet or
    /// size throws, so the caller falls through to the backup or a blank document.
    /// </summary>
    private DrawingDocument LoadDocumentFromFolder(string manifestPath, int expectedFacet, int expectedWidth, int expectedHeight)
    {
        var manifest = JsonSerializer.Deserialize<DrawingManifest>(File.ReadAllText(manifestPath), _jsonOptions)
            ?? throw new InvalidDataException("The drawing manifest is empty.");
        ValidateManifest(manifest);
        if (manifest.MapFacet != expectedFacet || manifest.MapWidth != expectedWidth || manifest.MapHeight != expectedHeight)
            throw new InvalidDataException("The saved drawing document does not match the active map.");

        var root = Path.GetDirectoryName(manifestPath)!;
        var document = CreateDocument(manifest);
        foreach (var layerManifest in manifest.Layers)
        {
            // First cannot fail here, because CreateDocument builds one layer per manifest entry
            // and ValidateManifest has already rejected duplicate ids.
            var layer = document.Layers.First(item => item.Id == layerManifest.Id);
            foreach (var tileName in layerManifest.Tiles)
            {
                if (!TryParseTileName(tileName, out var key))
                    continue;
                var path = Path.Combine(root, "layers", layer.Id.ToString("N"), tileName);
                if (!File.Exists(path))
                    continue;
                using var stream = File.OpenRead(path);
                layer.Tiles[key] = DecodeTile(stream);
            }
        }
        return document;
    }

    /// <summary>
    /// Strict loader for packages: any bad tile name or missing tile aborts the whole import.
    /// </summary>
    private DrawingDocument LoadArchive(string filePath)
    {
        if (new FileInfo(filePath).Length > MaxImportBytes)
            throw new InvalidDataException("The overlay package is larger than the 512 MB import limit.");

        using var archive = ZipFile.OpenRead(filePath);
        long expandedBytes = 0;
        foreach (var entry in archive.Entries)
        {
            expandedBytes += entry.Length;
            if (expandedBytes > MaxImportBytes)
                throw new InvalidDataException("The expanded overlay package exceeds the 512 MB import limit.");
            // Entry names with "..", a rooted path or a colon reject the whole package.
            if (entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName) || entry.FullName.Contains(':'))
                throw new InvalidDataException("The overlay package contains an unsafe path.");
        }
        var manifestEntry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("The overlay package has no manifest.");
        using var manifestStream = manifestEntry.Open();
        var manifest = JsonSerializer.Deserialize<DrawingManifest>(manifestStream, _jsonOptions) ?? throw new InvalidDataException("The overlay manifest is empty.");
        ValidateManifest(manifest);
        var document = CreateDocument(manifest);
        // A package exported with no layers imports none, not CreateDocument's blank layer.
        if (manifest.Layers.Count == 0)
            document.Layers.Clear();
        foreach (var layerManifest in manifest.Layers)
        {
            var layer = document.Layers.First(item => item.Id == layerManifest.Id);
            foreach (var tileName in layerManifest.Tiles)
            {
                if (!TryParseTileName(tileName, out var key))
                    throw new InvalidDataException("Invalid tile name: " + tileName);
                var entry = archive.GetEntry($"layers/{layer.Id:N}/{tileName}") ?? throw new InvalidDataException("Missing tile: " + tileName);
                using var stream = entry.Open();
                layer.Tiles[key] = DecodeTile(stream);
            }
        }
        return document;
    }

    /// <summary>
    /// Caps are 1000 layers and 100000 tiles in total. Duplicate layer ids are rejected because
    /// both loaders match layers to manifest entries by id.
    /// </summary>
    private static void ValidateManifest(DrawingManifest manifest)
    {
        if (manifest.FormatVersion != DrawingDocument.CurrentFormatVersion)
            throw new InvalidDataException($"Unsupported overlay format version {manifest.FormatVersion}.");
        if (manifest.MapWidth <= 0 || manifest.MapHeight <= 0 || manifest.Layers.Count > 1000)
            throw new InvalidDataException("The overlay manifest contains invalid dimensions or too many layers.");
        if (manifest.Layers.Select(layer => layer.Id).Distinct().Count() != manifest.Layers.Count)
            throw new InvalidDataException("The overlay manifest contains duplicate layer IDs.");
        if (manifest.Layers.Sum(layer => layer.Tiles.Count) > 100000)
            throw new InvalidDataException("The overlay manifest contains too many tiles.");
    }

    /// <summary>
    /// Writes the tiles first and the manifest last. Each tile goes to a ".tmp" file and is then
    /// moved into place.
    /// </summary>
    private void SaveDocumentToFolder(DrawingDocument document, string root)
    {
        Directory.CreateDirectory(root);
        var layersRoot = Path.Combine(root, "layers");
        Directory.CreateDirectory(layersRoot);

        foreach (var layer in document.Layers)
        {
            var layerPath = Path.Combine(layersRoot, layer.Id.ToString("N"));
            Directory.CreateDirectory(layerPath);
            // Collects the file names written for this layer, so older PNG files, such as those of
            // tiles erased to empty, can be deleted below.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, tile) in layer.Tiles.Where(pair => !pair.Value.IsEmpty()))
            {
                var fileName = key + ".png";
                expected.Add(fileName);
                var path = Path.Combine(layerPath, fileName);
                var temporaryPath = path + ".tmp";
                using (var stream = File.Create(temporaryPath))
                    EncodeTile(tile, stream);
                File.Move(temporaryPath, path, overwrite: true);
            }

            foreach (var staleFile in Directory.EnumerateFiles(layerPath, "*.png"))
            {
                if (!expected.Contains(Path.GetFileName(staleFile)))
                    File.Delete(staleFile);
            }
        }

        // Folders of layers that are no longer in the document are removed with their tiles.
        var referencedLayers = document.Layers.Select(layer => layer.Id.ToString("N")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.EnumerateDirectories(layersRoot))
        {
            if (!referencedLayers.Contains(Path.GetFileName(directory)))
                Directory.Delete(directory, recursive: true);
        }

        var manifestPath = Path.Combine(root, "manifest.json");
        var temporaryManifestPath = manifestPath + ".tmp";
        var backupPath = manifestPath + ".bak";
        // The new manifest goes to a temporary file, the current one is copied to ".bak", and then
        // the temporary file replaces it. LoadOrCreateDocument falls back to that backup.
        File.WriteAllText(temporaryManifestPath, JsonSerializer.Serialize(CreateManifest(document, document.Layers), _jsonOptions));
        if (File.Exists(manifestPath))
            File.Copy(manifestPath, backupPath, overwrite: true);
        File.Move(temporaryManifestPath, manifestPath, overwrite: true);
    }

    /// <summary>
    /// The active id is kept only if that layer is being exported. Otherwise it falls back to the
    /// first exported layer, or Guid.Empty when there is none. Tile names exclude empty tiles and
    /// are sorted.
    /// </summary>
    private static DrawingManifest CreateManifest(DrawingDocument document, IEnumerable<DrawingLayer> layers)
    {
        var exportLayers = layers.ToList();
        var manifest = new DrawingManifest
        {
            Id = document.Id,
            Name = document.Name,
            MapFacet = document.MapFacet,
            MapWidth = document.MapWidth,
            MapHeight = document.MapHeight,
            ActiveLayerId = exportLayers.Any(layer => layer.Id == document.ActiveLayerId)
                ? document.ActiveLayerId : exportLayers.FirstOrDefault()?.Id ?? Guid.Empty,
            Layers = exportLayers.Select(layer => new DrawingLayerManifest
            {
                Id = layer.Id,
                Name = layer.Name,
                IsVisible = layer.IsVisible,
                Tiles = layer.Tiles.Where(pair => !pair.Value.IsEmpty()).Select(pair => pair.Key + ".png").OrderBy(name => name).ToList()
            }).ToList()
        };
        return manifest;
    }

    /// <summary>
    /// Builds layers without tiles; the caller decodes those afterwards. An empty layer list gets a
    /// blank "Layer 1", and an active id that matches no layer is replaced by the last layer.
    /// </summary>
    private static DrawingDocument CreateDocument(DrawingManifest manifest)
    {
        var document = new DrawingDocument
        {
            FormatVersion = manifest.FormatVersion,
            Id = manifest.Id,
            Name = manifest.Name,
            MapFacet = manifest.MapFacet,
            MapWidth = manifest.MapWidth,
            MapHeight = manifest.MapHeight,
            ActiveLayerId = manifest.ActiveLayerId,
            Layers = manifest.Layers.Select(layer => new DrawingLayer { Id = layer.Id, Name = layer.Name, IsVisible = layer.IsVisible }).ToList()
        };
        if (document.Layers.Count == 0)
        {
            var layer = new DrawingLayer { Name = "Layer 1" };
            document.Layers.Add(layer);
            document.ActiveLayerId = layer.Id;
        }
        if (document.ActiveLayer is null)
            document.ActiveLayerId = document.Layers[^1].Id;
        return document;
    }

    /// <summary>
    /// Each tile is copied through DrawingTile.Clone, so the background save and export work on
    /// their own tile objects.
    /// </summary>
    private static DrawingDocument CloneDocument(DrawingDocument source)
    {
        var clone = new DrawingDocument
        {
            FormatVersion = source.FormatVersion,
            Id = source.Id,
            Name = source.Name,
            MapFacet = source.MapFacet,
            MapWidth = source.MapWidth,
            MapHeight = source.MapHeight,
            ActiveLayerId = source.ActiveLayerId
        };
        foreach (var layer in source.Layers)
        {
            var clonedLayer = new DrawingLayer { Id = layer.Id, Name = layer.Name, IsVisible = layer.IsVisible };
            foreach (var (key, tile) in layer.Tiles)
                clonedLayer.Tiles[key] = tile.Clone();
            clone.Layers.Add(clonedLayer);
        }
        return clone;
    }

    /// <summary>
    /// Breadth-first, four-connected flood search over pixels whose packed BGRA value exactly
    /// equals the start pixel. Points outside the map, already visited, or of a different value are
    /// dropped when dequeued. Cancellation is checked on each dequeue.
    /// </summary>
    private DrawingFillPlan AnalyzeFill(Guid layerId, int startX, int startY, int limit, CancellationToken token)
    {
        var layer = FindLayer(layerId);
        if (layer is null || !InBounds(startX, startY))
            return new DrawingFillPlan();
        var target = GetPixel(layer, startX, startY);
        var visited = new HashSet<int>();
        // The initial capacity is capped at 32768, so the unlimited search does not preallocate a
        // huge list.
        var points = new List<DrawingFillPoint>(Math.Min(limit, 32768));
        var queue = new Queue<DrawingFillPoint>();
        queue.Enqueue(new DrawingFillPoint(startX, startY));
        var exceeded = false;
        while (queue.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var point = queue.Dequeue();
            if (!InBounds(point.X, point.Y))
                continue;
            // Row-major index of the pixel used as its visited key. For example, on a map 1000
            // wide, point (5, 2) becomes 2005.
            var encoded = point.Y * Document.MapWidth + point.X;
            if (!visited.Add(encoded))
                continue;
            if (GetPixel(layer, point.X, point.Y) != target)
                continue;
            points.Add(point);
            if (points.Count >= limit)
            {
                // Reaching the limit counts as exceeding only for a finite limit, and the partial
                // point list is still returned.
                exceeded = limit != int.MaxValue;
                break;
            }
            queue.Enqueue(new DrawingFillPoint(point.X - 1, point.Y));
            queue.Enqueue(new DrawingFillPoint(point.X + 1, point.Y));
            queue.Enqueue(new DrawingFillPoint(point.X, point.Y - 1));
            queue.Enqueue(new DrawingFillPoint(point.X, point.Y + 1));
        }
        return new DrawingFillPlan { Points = points, ExceedsConfirmationThreshold = exceeded };
    }

    /// <summary>
    /// Fills the pixels whose integer offset from the centre lies within half the brush size, with
    /// a minimum radius of 0.5. Size 1 covers only the centre pixel, since its neighbours are at
    /// distance 1. Size 4 gives radius 2 and covers 13 pixels. Each tile is captured once, before
    /// its first change in the stroke.
    /// </summary>
    private void StampCircle(StrokeTransaction stroke, int centerX, int centerY)
    {
        var layer = FindLayer(stroke.LayerId);
        if (layer is null) return;
        var radius = Math.Max(0.5, stroke.Size / 2.0);
        var minX = (int)Math.Floor(centerX - radius);
        var maxX = (int)Math.Ceiling(centerX + radius);
        var minY = (int)Math.Floor(centerY - radius);
        var maxY = (int)Math.Ceiling(centerY + radius);
        var radiusSquared = radius * radius;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                if (!InBounds(x, y))
                    continue;
                var distanceX = x - centerX;
                var distanceY = y - centerY;
                if (distanceX * distanceX + distanceY * distanceY > radiusSquared)
                    continue;
                var key = GetTileKey(x, y);
                CaptureBefore(layer, key, stroke.Before);
                SetPixel(layer, x, y, stroke.Color, stroke.Erase);
            }
        }
    }

    /// <summary>
    /// Erasing where no tile exists does nothing and creates no tile. Erasing zeroes all four
    /// bytes, while painting blends the colour over the pixel.
    /// </summary>
    private static void SetPixel(DrawingLayer layer, int x, int y, Color color, bool erase)
    {
        var key = GetTileKey(x, y);
        if (!layer.Tiles.TryGetValue(key, out var tile))
        {
            if (erase) return;
            tile = new DrawingTile();
            layer.Tiles[key] = tile;
        }
        var offset = GetPixelOffset(x, y);
        if (erase)
        {
            tile.Pixels[offset] = 0;
            tile.Pixels[offset + 1] = 0;
            tile.Pixels[offset + 2] = 0;
            tile.Pixels[offset + 3] = 0;
            return;
        }
        BlendPixel(tile, offset, color.R, color.G, color.B, color.A);
    }

    /// <summary>
    /// Creates the tile on demand so that blending onto untouched map areas works.
    /// </summary>
    private static void BlendPixel(DrawingLayer layer, int x, int y, byte red, byte green, byte blue, byte alpha)
    {
        var key = GetTileKey(x, y);
        if (!layer.Tiles.TryGetValue(key, out var tile))
        {
            tile = new DrawingTile();
            layer.Tiles[key] = tile;
        }
        BlendPixel(tile, GetPixelOffset(x, y), red, green, blue, alpha);
    }

    /// <summary>
    /// Source-over compositing with straight, not premultiplied, alpha. For example, red at alpha
    /// 128 over opaque blue gives red 128, blue 127 and alpha 255. Over a transparent pixel it
    /// gives pure red at alpha 128. The pixel is left as is only when both alphas are zero.
    /// </summary>
    private static void BlendPixel(DrawingTile tile, int offset, byte red, byte green, byte blue, byte alpha)
    {
        var sourceAlpha = alpha / 255.0;
        var destinationAlpha = tile.Pixels[offset + 3] / 255.0;
        var outAlpha = sourceAlpha + destinationAlpha * (1 - sourceAlpha);
        if (outAlpha <= 0)
            return;
        tile.Pixels[offset] = (byte)Math.Round((blue * sourceAlpha + tile.Pixels[offset] * destinationAlpha * (1 - sourceAlpha)) / outAlpha);
        tile.Pixels[offset + 1] = (byte)Math.Round((green * sourceAlpha + tile.Pixels[offset + 1] * destinationAlpha * (1 - sourceAlpha)) / outAlpha);
        tile.Pixels[offset + 2] = (byte)Math.Round((red * sourceAlpha + tile.Pixels[offset + 2] * destinationAlpha * (1 - sourceAlpha)) / outAlpha);
        tile.Pixels[offset + 3] = (byte)Math.Round(outAlpha * 255);
    }

    /// <summary>
    /// Packs blue, green, red and alpha into one value. A missing tile reads as 0, so absent tiles
    /// match fully transparent pixels during fills.
    /// </summary>
    private static uint GetPixel(DrawingLayer layer, int x, int y)
    {
        var key = GetTileKey(x, y);
        if (!layer.Tiles.TryGetValue(key, out var tile))
            return 0;
        var offset = GetPixelOffset(x, y);
        return (uint)tile.Pixels[offset] | ((uint)tile.Pixels[offset + 1] << 8) | ((uint)tile.Pixels[offset + 2] << 16) | ((uint)tile.Pixels[offset + 3] << 24);
    }

    /// <summary>
    /// With a tile Size of 256, pixel (300, 10) falls in tile (1, 0) at byte offset (10 * 256 + 44)
    /// * BytesPerPixel. Callers check bounds first, so coordinates are never negative here.
    /// </summary>
    private static DrawingTileKey GetTileKey(int x, int y) => new(x / DrawingTile.Size, y / DrawingTile.Size);
    private static int GetPixelOffset(int x, int y) => ((y % DrawingTile.Size) * DrawingTile.Size + (x % DrawingTile.Size)) * DrawingTile.BytesPerPixel;
    private bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Document.MapWidth && y < Document.MapHeight;

    /// <summary>
    /// Only the first capture of each key is kept, so the snapshot holds the state before the whole
    /// operation. Null records that the tile did not exist, so undo removes it.
    /// </summary>
    private static void CaptureBefore(DrawingLayer layer, DrawingTileKey key, Dictionary<DrawingTileKey, byte[]?> before)
    {
        if (!before.ContainsKey(key))
            before[key] = layer.Tiles.TryGetValue(key, out var tile) ? (byte[])tile.Pixels.Clone() : null;
    }

    /// <summary>
    /// Empty tiles are stored as null, so restoring this snapshot removes them instead of keeping
    /// blank tiles.
    /// </summary>
    private static Dictionary<DrawingTileKey, byte[]?> CaptureTiles(DrawingLayer layer, IEnumerable<DrawingTileKey> keys)
    {
        var snapshots = new Dictionary<DrawingTileKey, byte[]?>();
        foreach (var key in keys)
            snapshots[key] = layer.Tiles.TryGetValue(key, out var tile) && !tile.IsEmpty() ? (byte[])tile.Pixels.Clone() : null;
        return snapshots;
    }

    /// <summary>
    /// The byte estimate counts only the non-null snapshots. Both actions look the layer up by id
    /// when they run, and do nothing if it is gone.
    /// </summary>
    private void PushTileCommand(string description, Guid layerId, Dictionary<DrawingTileKey, byte[]?> before, Dictionary<DrawingTileKey, byte[]?> after)
    {
        var bytes = (before.Values.Count(value => value is not null) + after.Values.Count(value => value is not null)) * (long)DrawingTile.ByteLength;
        PushCommand(new DrawingCommand(description, bytes,
            () => { var layer = FindLayer(layerId); if (layer is not null) RestoreTiles(layer, before); },
            () => { var layer = FindLayer(layerId); if (layer is not null) RestoreTiles(layer, after); }));
    }

    /// <summary>
    /// Snapshot bytes are copied into new tiles, so live edits never alter the command's arrays,
    /// and repeated undo and redo always start from the same data.
    /// </summary>
    private static void RestoreTiles(DrawingLayer layer, Dictionary<DrawingTileKey, byte[]?> snapshots)
    {
        foreach (var (key, value) in snapshots)
        {
            if (value is null)
                layer.Tiles.Remove(key);
            else
                layer.Tiles[key] = new DrawingTile((byte[])value.Clone());
        }
        CleanupEmptyTiles(layer);
    }

    private static void CleanupEmptyTiles(DrawingLayer layer)
    {
        foreach (var key in layer.Tiles.Where(pair => pair.Value.IsEmpty()).Select(pair => pair.Key).ToList())
            layer.Tiles.Remove(key);
    }

    private DrawingLayer? FindLayer(Guid layerId) => Document.Layers.FirstOrDefault(layer => layer.Id == layerId);

    /// <summary>
    /// The index is interpreted after removal, which makes it the layer's final position. For
    /// example, moving A in [A, B, C] to index 2 gives [B, C, A].
    /// </summary>
    private void MoveLayerCore(DrawingLayer layer, int index)
    {
        Document.Layers.Remove(layer);
        Document.Layers.Insert(Math.Clamp(index, 0, Document.Layers.Count), layer);
    }

    /// <summary>
    /// Appends a counter starting at 2, comparing names without regard to case. For example, if
    /// "Roads" and "Roads 2" exist, the result is "Roads 3".
    /// </summary>
    private string MakeUniqueLayerName(string baseName, Guid? ignoredLayer = null)
    {
        var name = baseName;
        var counter = 2;
        while (Document.Layers.Any(layer => layer.Id != ignoredLayer && layer.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            name = $"{baseName} {counter++}";
        return name;
    }

    /// <summary>
    /// Any new command discards the redo list.
    /// </summary>
    private void PushCommand(DrawingCommand command)
    {
        _undo.Add(command);
        _undoBytes += command.Bytes;
        _redo.Clear();
        TrimHistory();
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void TrimHistory()
    {
        // Drops the oldest commands first. The newest command is always kept, even if its estimate
        // alone is over the byte limit.
        while (_undo.Count > MaxHistoryCommands || (_undoBytes > MaxHistoryBytes && _undo.Count > 1))
        {
            _undoBytes -= _undo[0].Bytes;
            _undo.RemoveAt(0);
        }
    }

    /// <summary>
    /// Undo and Redo pass false so the redo list survives. All other edits clear it.
    /// </summary>
    private void Changed(bool clearRedo = true)
    {
        _documentVersion++;
        if (clearRedo)
            _redo.Clear();
        DocumentChanged?.Invoke(this, EventArgs.Empty);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        ScheduleAutosave();
    }

    /// <summary>
    /// Debounces saves: each call cancels the previous delay. Edits at 0, 300 and 600 ms therefore
    /// produce one save at about 1350 ms.
    /// </summary>
    private void ScheduleAutosave()
    {
        _autosaveCancellation?.Cancel();
        _autosaveCancellation?.Dispose();
        _autosaveCancellation = new CancellationTokenSource();
        var token = _autosaveCancellation.Token;
        _ = AutosaveAfterDelayAsync();

        // Awaited on the calling thread, not the thread pool, so the save clones the document on
        // the UI thread that edits it.
        async Task AutosaveAfterDelayAsync()
        {
            try
            {
                await Task.Delay(750, token);
                // Cancellation may arrive after the delay has completed, so the token is checked
                // again before saving.
                if (!token.IsCancellationRequested)
                    await SaveAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Any state other than Error clears the previous error message.
    /// </summary>
    private void SetSaveState(DrawingSaveState state, string? error = null)
    {
        SaveState = state;
        LastSaveError = error;
        SaveStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
        if (source.Format == PixelFormats.Bgra32)
            return source;
        return new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
    }

    /// <summary>
    /// Streams that cannot seek, such as entries of a zip archive being created, receive the PNG
    /// through a memory buffer.
    /// </summary>
    private static void EncodeTile(DrawingTile tile, Stream target)
    {
        var bitmap = BitmapSource.Create(DrawingTile.Size, DrawingTile.Size, 96, 96, PixelFormats.Bgra32, null, tile.Pixels, DrawingTile.Size * DrawingTile.BytesPerPixel);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        if (target.CanSeek)
        {
            encoder.Save(target);
            return;
        }

        using var memory = new MemoryStream();
        encoder.Save(memory);
        memory.Position = 0;
        memory.CopyTo(target);
    }

    /// <summary>
    /// The OnLoad cache option makes the decoder read all pixels at once, so the stream can be
    /// closed after this returns. A tile of any other size throws.
    /// </summary>
    private static DrawingTile DecodeTile(Stream source)
    {
        Stream decodeSource = source;
        MemoryStream? buffer = null;
        if (!source.CanSeek)
        {
            buffer = new MemoryStream();
            source.CopyTo(buffer);
            buffer.Position = 0;
            decodeSource = buffer;
        }

        var decoder = BitmapDecoder.Create(decodeSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = EnsureBgra32(decoder.Frames[0]);
        if (frame.PixelWidth != DrawingTile.Size || frame.PixelHeight != DrawingTile.Size)
            throw new InvalidDataException("Overlay tiles must be 256 by 256 pixels.");
        var pixels = new byte[DrawingTile.ByteLength];
        frame.CopyPixels(pixels, DrawingTile.Size * DrawingTile.BytesPerPixel, 0);
        buffer?.Dispose();
        return new DrawingTile(pixels);
    }

    /// <summary>
    /// Accepts "X_Y" names with two non-negative integers, with or without an extension. For
    /// example, "3_7.png" gives key (3, 7).
    /// </summary>
    private static bool TryParseTileName(string fileName, out DrawingTileKey key)
    {
        key = default;
        var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var tileX) || !int.TryParse(parts[1], out var tileY) || tileX < 0 || tileY < 0)
            return false;
        key = new DrawingTileKey(tileX, tileY);
        return true;
    }

    /// <summary>
    /// The writer is disposed before the entry stream, so its buffered text is flushed into the
    /// entry.
    /// </summary>
    private static void WriteZipText(ZipArchive archive, string path, string value)
    {
        using var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream);
        writer.Write(value);
    }

    #endregion

    /// <summary>
    /// Cancels a pending autosave without flushing. After this, SaveAsync returns at once, so
    /// callers that need the data saved should call FlushAsync first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _autosaveCancellation?.Cancel();
        _autosaveCancellation?.Dispose();
    }

    /// <summary>
    /// Bytes is an estimate used only to bound the undo history. Undo and Redo restore the document
    /// state from before and after the edit.
    /// </summary>
    private sealed record DrawingCommand(string Description, long Bytes, Action Undo, Action Redo);
    /// <summary>
    /// Holds the brush settings and the first-touch tile snapshots for one stroke. Size is clamped
    /// to 1 to 128, and LastX and LastY track the previous sample point.
    /// </summary>
    private sealed class StrokeTransaction(Guid layerId, int size, Color color, bool erase, int x, int y)
    {
        public Guid LayerId { get; } = layerId;
        public int Size { get; } = Math.Clamp(size, 1, 128);
        public Color Color { get; } = color;
        public bool Erase { get; } = erase;
        public Dictionary<DrawingTileKey, byte[]?> Before { get; } = new();
        public int LastX { get; set; } = x;
        public int LastY { get; set; } = y;
    }
}
