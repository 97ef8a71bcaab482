using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UOAMClient.Services;

/// <summary>
/// Renders the visible part of a pre-loaded full map into a WriteableBitmap.
/// </summary>
public class MapRenderService
{
    public double MinZoom { get; private set; } = 0.125;

    private readonly MapLoaderService _mapLoader;
    private WriteableBitmap? _mapBitmap;
    private uint[]? _fullMapBuffer;
    private int _fullMapWidth;
    private int _fullMapHeight;
    private int _viewportWidth;
    private int _viewportHeight;
    private int _currentMapIndex;
    private readonly string _debugLogPath;

    // Current view state
    private double _currentZoom = 1.0;
    private Point _mapCenter = new Point(1323, 1624);

    // Isometric tilt toggle
    private bool _tilt = true;
    
    public MapRenderService(MapLoaderService mapLoader)
    {
        _mapLoader = mapLoader;
        _debugLogPath = AppLogPaths.Get("map_render_debug.log");
        
        try
        {
            // Each service instance starts a fresh log, and a failure to delete the old one is
            // ignored.
            if (System.IO.File.Exists(_debugLogPath))
                System.IO.File.Delete(_debugLogPath);
        }
        catch { }
    }
    
    private void LogDebug(string message)
    {
        try
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            AppLogPaths.AppendText("map_render_debug.log", $"[{timestamp}] {message}\n");
        }
        catch { }
    }

    /// <summary>
    /// The composite bitmap backing the renderer.
    /// </summary>
    public WriteableBitmap? MapBitmap => _mapBitmap;

    public async Task<bool> InitializeAsync(int mapIndex = 0)
    {
        try
        {
            var overallStart = DateTime.Now;
            LogDebug($"MapRenderService.InitializeAsync starting for map {mapIndex}");
            _currentMapIndex = mapIndex;
            
            var (width, height) = _mapLoader.GetMapSize(mapIndex);
            LogDebug($"Map size from loader: {width}x{height}");
            if (width == 0 || height == 0)
            {
                LogDebug("ERROR: Map size is 0");
                return false;
            }

            _fullMapWidth = width;
            _fullMapHeight = height;
            
            // Set up a generic viewport initially; a later map switch keeps the size Resize set.
            if (_viewportWidth == 0 || _viewportHeight == 0)
            {
                _viewportWidth = 800;
                _viewportHeight = 600;
            }
            
            // Create writeable bitmap
            var viewportStart = DateTime.Now;
            // The bitmap belongs to the thread that creates it, and RenderViewport sends its
            // writes through that bitmap's Dispatcher.
            RecreateBitmap(_viewportWidth, _viewportHeight);
            LogDebug($"Initial WriteableBitmap created in {(DateTime.Now - viewportStart).TotalMilliseconds:F0}ms");
            
            // Pre-render the entire map
            var preRenderStart = DateTime.Now;
            await PreRenderFullMapAsync();
            LogDebug($"Pre-rendering completed in {(DateTime.Now - preRenderStart).TotalSeconds:F2}s");
            
            // Render the initial view
            LogDebug("Rendering initial view...");
            var renderStart = DateTime.Now;
            try
            {
                // A failed first render is only logged and does not make initialisation fail.
                RenderViewport();
                LogDebug($"Initial render completed in {(DateTime.Now - renderStart).TotalMilliseconds:F0}ms");
            }
            catch (Exception renderEx)
            {
                LogDebug($"Error in initial render: {renderEx.Message}");
                LogDebug($"Stack trace: {renderEx.StackTrace}");
            }
            
            var overallDuration = DateTime.Now - overallStart;
            LogDebug($"MapRenderService.InitializeAsync completed successfully in {overallDuration.TotalSeconds:F2}s");
            return true;
        }
        catch (Exception ex)
        {
            LogDebug($"Error initializing map renderer: {ex.Message}");
            LogDebug($"Stack trace: {ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// Pre-render the entire map at high resolution for the smoothest possible scrolling
    /// </summary>
    public async Task PreRenderFullMapAsync()
    {
        LogDebug($"Pre-rendering full map ({_fullMapWidth}x{_fullMapHeight})...");
        
        await Task.Run(() =>
        {
            try
            {
                var loadStart = DateTime.Now;
                _fullMapBuffer = _mapLoader.LoadFullMapImage(_currentMapIndex);
                var loadDuration = DateTime.Now - loadStart;
                LogDebug($"Loaded map buffer size: {_fullMapBuffer!.Length} pixels in {loadDuration.TotalSeconds:F2}s");
            }
            catch (Exception ex)
            {
                LogDebug($"Error in PreRenderFullMapAsync: {ex.Message}");
                // If loading fails, an all-zero buffer is used instead, so the view renders fully
                // transparent and initialisation still reports success.
                _fullMapBuffer = new uint[_fullMapWidth * _fullMapHeight];
            }
        });
        
        LogDebug("Pre-rendering complete.");
    }

    /// <summary>
    /// Isometric tilt: when true, the map is sampled rotated by 45°.
    /// When false, the map is sampled axis-aligned.
    /// </summary>
    public bool IsTilted => _tilt;

    public void SetTilt(bool tilt)
    {
        _tilt = tilt;
        if (_mapBitmap != null)
        {
            // Re-render the current view so the change is visible immediately,
            // not just the next time the camera moves.
            UpdateViewAsync(_currentZoom, _mapCenter);
        }
    }

    public void Resize(int width, int height)
    {
        if (width <= 0 || height <= 0) return;
        // An unchanged size returns early, so no bitmap is reallocated.
        if (_viewportWidth == width && _viewportHeight == height) return;

        // WriteableBitmaps must be constructed on a UI thread. Once constructed,
        // you can freely write pixels to them from other threads.
        if (System.Windows.Application.Current != null)
        {
            // Without a running Application the bitmap is not recreated, and the viewport size
            // stays at its old value.
            System.Windows.Application.Current.Dispatcher.Invoke(() => RecreateBitmap(width, height));
        }
        
        // Re-render at new aspect/size
        UpdateViewAsync(_currentZoom, _mapCenter);
    }

    private void RecreateBitmap(int width, int height)
    {
        _viewportWidth = width;
        _viewportHeight = height;
        _mapBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
    }

    // Expose current view state so the UI can position an overlay
    // relative to what's actually being rendered.
    public double CurrentZoom => _currentZoom;
    public double ViewportWidth => _viewportWidth;
    public double ViewportHeight => _viewportHeight;
    public Point CurrentCenter => _mapCenter;
    /// <summary>
    /// Update the view to center on a specific world position with a given zoom level
    /// </summary>
    public async Task UpdateViewAsync(double zoom, Point center)
    {
        if (_mapBitmap == null || _fullMapBuffer == null) return;

        // MinZoom is derived from the viewport-to-map size ratio.
        double zoomW = (double)_viewportWidth / _fullMapWidth;
        double zoomH = (double)_viewportHeight / _fullMapHeight;
        // The lower bound is half the zoom at which the map would just fill the viewport on its
        // longer fitting side, so the map can shrink to half that size. With an 800x600 viewport
        // and a 4000x3000 map, both ratios are 0.2, so MinZoom is 0.1. It is only recalculated
        // here, so it stays 0.125 until the first view update.
        MinZoom = Math.Max(zoomW, zoomH) * 0.5;

        // Zoom is clamped to the range MinZoom to 16.
        _currentZoom = Math.Max(MinZoom, Math.Min(16.0, zoom));
        _mapCenter = center;

        // Render on background thread to keep UI smooth
        await Task.Run(() => RenderViewport());
    }

    private void RenderViewport()
    {
        // Copying the bitmap, buffer and size locally keeps the buffer length, the stride and the
        // write rectangle consistent even if Resize or Dispose changes the fields during the loop.
        var mapBitmap = _mapBitmap;
        var fullMapBuffer = _fullMapBuffer;
        if (mapBitmap == null || fullMapBuffer == null) return;

        int viewWidth = _viewportWidth;
        int viewHeight = _viewportHeight;

        // Create buffer for the viewport
        byte[] pixels = new byte[viewWidth * viewHeight * 4];

        double centerX = _mapCenter.X;
        double centerY = _mapCenter.Y;

        // Calculate source region
        double halfViewW = viewWidth / 2.0;
        double halfViewH = viewHeight / 2.0;

        for (int viewY = 0; viewY < viewHeight; viewY++)
        {
            double camRelY = (viewY - halfViewH) / _currentZoom;
            
            for (int viewX = 0; viewX < viewWidth; viewX++)
            {
                double camRelX = (viewX - halfViewW) / _currentZoom;
                
                int mapX;
                int mapY;
                if (_tilt)
                {
                    // Isometric: camera right = world +X and -Y.
                    mapX = (int)Math.Round(centerX + (camRelX + camRelY));
                    // One screen pixel right at zoom 1 moves one map unit in +X and one in -Y.
                    // With camRelX = 10 and camRelY = 0, the sample is (cx + 10, cy - 10), so a
                    // screen step covers about 1.41 map units diagonally.
                    mapY = (int)Math.Round(centerY + (camRelY - camRelX));
                }
                else
                {
                    // Non-isometric: plain pan, no transform.
                    mapX = (int)Math.Round(centerX + camRelX);
                    mapY = (int)Math.Round(centerY + camRelY);
                }

                // Get pixel at this position (or transparent if out of bounds)
                uint color = 0;
                if (mapX >= 0 && mapX < _fullMapWidth && mapY >= 0 && mapY < _fullMapHeight)
                {
                    int mapIndex = (mapY * _fullMapWidth) + mapX;
                    // This second check keeps indexing safe if the loaded buffer is shorter than
                    // width times height.
                    if (mapIndex >= 0 && mapIndex < fullMapBuffer.Length)
                    {
                        color = fullMapBuffer[mapIndex];
                    }
                }

                // Write to viewport buffer
                int viewIndex = (viewY * viewWidth + viewX) * 4;
                // The source colour keeps R in the low byte, B in bits 16 to 23 and A in the top
                // byte. These lines reorder it into Bgra32 byte order, and colour 0 gives a fully
                // transparent pixel.
                pixels[viewIndex + 0] = (byte)((color >> 16) & 0xFF); // B
                pixels[viewIndex + 1] = (byte)((color >> 8) & 0xFF);  // G
                pixels[viewIndex + 2] = (byte)(color & 0xFF);         // R
                pixels[viewIndex + 3] = (byte)((color >> 24) & 0xFF);  // A
            }
        }

        // Write to WriteableBitmap on UI thread
        try
        {
            // Invoke blocks this worker until the copy finishes, so the pixels array is never
            // shared with a later render.
            mapBitmap.Dispatcher.Invoke(() =>
            {
                try
                {
                    var rect = new System.Windows.Int32Rect(0, 0, viewWidth, viewHeight);
                    mapBitmap.WritePixels(rect, pixels, viewWidth * 4, 0);
                }
                catch (Exception writeEx)
                {
                    System.Console.WriteLine($"Error writing pixels to bitmap: {writeEx.Message}");
                }
            });
        }
        catch (Exception invokeEx)
        {
            System.Console.WriteLine($"Error invoking dispatcher: {invokeEx.Message}");
        }
    }

    /// <summary>
    /// Change the current map (Felucca/Trammel/etc.)
    /// </summary>
    public async Task SetMapIndexAsync(int mapIndex)
    {
        // The map is reloaded only when the index actually changes.
        if (_currentMapIndex != mapIndex)
        {
            // A map that fails to initialise leaves the old one current, so the same index can be
            // retried.
            int previousIndex = _currentMapIndex;
            _currentMapIndex = mapIndex;
            if (!await InitializeAsync(mapIndex))
                _currentMapIndex = previousIndex;
        }
    }

    /// <summary>
    /// Convert world coordinates to screen coordinates
    /// </summary>
    public Point WorldToScreen(Point worldPos)
    {
        // Before a bitmap exists, the input point is returned unchanged.
        if (_mapBitmap == null) return worldPos;

        return CoordinateConverter.WorldToScreen(worldPos, _mapCenter, _currentZoom, _tilt, _mapBitmap.Width, _mapBitmap.Height);
    }

    /// <summary>
    /// Convert screen coordinates to world coordinates
    /// </summary>
    public Point ScreenToWorld(Point screenPos)
    {
        if (_mapBitmap == null) return screenPos;

        return CoordinateConverter.ScreenToWorld(screenPos, _mapCenter, _currentZoom, _tilt, _mapBitmap.Width, _mapBitmap.Height);
    }

    public void Dispose()
    {
        // After this, UpdateViewAsync and RenderViewport return early without drawing.
        _mapBitmap = null;
        _fullMapBuffer = null;
    }
}
