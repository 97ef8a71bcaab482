using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using UOAMClient.Models;
using Point = System.Windows.Point;

namespace UOAMClient.Services
{
    public class MarkerRenderService
    {
        private readonly Canvas _canvas;
        /// <summary>
        /// This exposes the live cache, and outside edits change which icons markers resolve to.
        /// </summary>
        public Dictionary<string, BitmapImage> IconCache => _iconCache;
        /// <summary>
        /// Keys are file names with their extensions, compared without regard to case. Same-named
        /// .cur, .png and .gif files therefore never collide, but a reload under an existing name
        /// replaces the image.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _iconCache = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Label> _labelCache = new Dictionary<string, Label>();
        private readonly Dictionary<string, Border> _markerCache = new Dictionary<string, Border>();
        /// <summary>
        /// Static, so the filter set on the main window's renderer also holds for the overlay's
        /// renderer that draws with the same icons.
        /// </summary>
        private static string _filterText = string.Empty;
        private readonly string _iconsPath;
        private readonly string _debugLogPath;
        /// <summary>
        /// Keys use the default case-sensitive comparer, unlike the icon cache.
        /// </summary>
        private Dictionary<string, MarkerType> _markerTypes = new Dictionary<string, MarkerType>();
        private readonly List<Line> _gridLines = new List<Line>();

        public MarkerRenderService(Canvas canvas, string dataPath)
        {
            _canvas = canvas;
            
            _debugLogPath = AppLogPaths.Get("marker_debug.log");
            // The previous session's log is discarded, and a failure to delete it is ignored.
            try { if (File.Exists(_debugLogPath)) File.Delete(_debugLogPath); } catch { }
            
            // Icons directory
            string iconsPath = System.IO.Path.Combine(dataPath, "MapIcons");
            
            // Without a MapIcons directory, construction stops here. No icons are loaded, and
            // marker types are created one at a time by GetMarkerType as markers are drawn.
            if (Directory.Exists(iconsPath))
            {
                _iconsPath = iconsPath;
                LogDebug($"Using MapIcons: {iconsPath}");
            }
            else
            {
                LogDebug("No MapIcons directory found");
                return;
            }
            
            // Load marker types configuration
            InitializeMarkerTypes();
            
            LoadIcons();
        }

        /// <summary>
        /// Draws on another canvas with the icons and marker types another renderer loaded; the
        /// dictionaries are shared, so icon set reloads reach this renderer too.
        /// </summary>
        public MarkerRenderService(Canvas canvas, Dictionary<string, BitmapImage> iconCache, Dictionary<string, MarkerType> markerTypes)
        {
            _canvas = canvas;
            _iconCache = iconCache;
            _markerTypes = markerTypes;
            _iconsPath = string.Empty;
            _debugLogPath = AppLogPaths.Get("marker_debug.log");
        }

        /// <summary>
        /// True when the marker's label was shown (not just kept for hovering) in the last pass.
        /// </summary>
        public bool HasPermanentLabel(MapMarker marker) =>
            _labelCache.TryGetValue($"{marker.X}_{marker.Y}_{marker.Name}", out var label) && label.Visibility == Visibility.Visible;

        private void LogDebug(string message)
        {
            // Logging failures are swallowed, so logging can never interrupt rendering.
            try
            {
                string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                AppLogPaths.AppendText("marker_debug.log", $"[{timestamp}] {message}\n");
            }
            catch { }
        }

        private void InitializeMarkerTypes()
        {
            string markerTypesPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data", "marker_types.json");
            
            if (File.Exists(markerTypesPath))
            {
                try
                {
                    string json = File.ReadAllText(markerTypesPath);
                    var types = JsonSerializer.Deserialize<Dictionary<string, MarkerType>>(json);
                    if (types != null)
                    {
                        // If the file yields null, or throws while loading, the current dictionary
                        // is kept. After ReloadMarkerTypes has cleared it, a failed load leaves
                        // only the defaults.
                        _markerTypes = types;
                        LogDebug($"Loaded {_markerTypes.Count} marker types from configuration");
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading marker types: {ex.Message}");
                }
            }
            else
            {
                LogDebug("No marker_types.json found, using defaults");
            }
            
            // Ensure we have defaults for all known types
            EnsureDefaultTypes();
        }

        private void EnsureDefaultTypes()
        {
            string[] knownTypes = new[]
            {
                "agapite", "body of water", "boat", "boat north", "boat east", "boat south", "boat west",
                "bronze", "castle", "copper", "dull", "dungeon", "fortress", "gold", "graveyard", "iron",
                "island", "keep", "landmark", "large house", "log cabin", "marble patio", "marble shop",
                "Minax's Fortress", "moongate", "patio house", "ruins", "sandstone patio", "scenic", "shadow",
                "shrine", "small house", "small tower", "stone shop", "teleporter", "tent", "Terrain", "tower",
                "town", "treasure", "two story house", "valorite", "verite", "villa", "rogues guild"
            };

            foreach (string typeName in knownTypes)
            {
                // Entries from marker_types.json win, and defaults only fill names that are
                // missing. Keys are case-sensitive here, so "Terrain" and "Minax's Fortress" must
                // match in case.
                if (!_markerTypes.ContainsKey(typeName))
                {
                    var defType = MarkerType.GetDefaultType(typeName);
                    _markerTypes[typeName] = defType;
                    LogDebug($"Added default type: {typeName} (minZoom={defType.MinimumZoom}, icon='{defType.Icon}')");
                }
            }
            LogDebug($"Initialized {_markerTypes.Count} marker types total");
        }

        public void ClearMarkers()
        {
            foreach (var label in _labelCache.Values)
            {
                _canvas.Children.Remove(label);
            }
            foreach (var border in _markerCache.Values)
            {
                _canvas.Children.Remove(border);
            }
            _labelCache.Clear();
            _markerCache.Clear();
        }

        public void RenderMarkers(
            List<MarkerCategory> categories,
            double mapCenterX,
            double mapCenterY,
            double currentZoom,
            double canvasWidth,
            double canvasHeight,
            bool showLabels,
            bool isTilted,
            bool showGrid = false)
        {
            // Every pass discards all marker and label visuals and rebuilds them. Mouse handlers
            // therefore only ever see the showLabels value of the pass that created them. Grid
            // lines are tracked separately and are not removed by ClearMarkers.
            ClearMarkers();

            // Grid rendering (1-way grid lines every 4 tiles, wraps every 8); turning the grid off
            // removes its lines.
            if (showGrid)
            {
                RenderGrid(mapCenterX, mapCenterY, currentZoom, canvasWidth, canvasHeight, isTilted);
            }
            else
            {
                foreach (var line in _gridLines)
                    _canvas.Children.Remove(line);
                _gridLines.Clear();
            }

            // Only markers drawn in this pass get bounds for hit testing.
            foreach (var marker in categories.SelectMany(c => c.Markers))
                marker.IconRect = Rect.Empty;

            LogDebug($"RenderMarkers called: currentZoom={currentZoom}, isTilted={isTilted}");
            LogDebug($"Processing {categories.Count} categories");

            // Show labels when zoom level is reasonable (not too zoomed out)
            bool showTextLabels = showLabels && currentZoom >= 2.0;

            foreach (var category in categories.Where(c => c.IsEnabled))
            {
                LogDebug($"Processing category: {category.Name} with {category.Markers.Count} markers");
                
                foreach (var marker in category.Markers.Where(m => m.IsVisible))
                {
                    // Log castle markers specifically
                    if (marker.Type.ToLower() == "castle")
                    {
                        LogDebug($"Processing castle marker: {marker.Name} at ({marker.X}, {marker.Y})");
                    }
                    
                    // Apply filter
                    if (!string.IsNullOrEmpty(_filterText) && 
                        !marker.Name.Contains(_filterText, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    RenderMarker(marker, category, mapCenterX, mapCenterY, currentZoom, 
                        canvasWidth, canvasHeight, showTextLabels, isTilted);
                }
            }
            
            LogDebug("RenderMarkers completed");
        }

        /// <summary>
        /// Renders the 1-way grid lines every 4 tiles, wrapping at every 8 tiles.
        /// </summary>
        private void RenderGrid(double mapCenterX, double mapCenterY, double currentZoom, double canvasWidth, double canvasHeight, bool isTilted)
        {
            // Clear old grid lines
            foreach (var line in _gridLines)
            {
                _canvas.Children.Remove(line);
            }
            _gridLines.Clear();

            if (currentZoom < 1.0) return; // Don't draw grid at very low zoom levels

            // Calculate visible world map bounds
            double mapWidthInTiles = canvasWidth / (2.0 * currentZoom);
            double mapHeightInTiles = canvasHeight / (2.0 * currentZoom);
            
            // Adjust for tilt (height is cut in half effectively, and moving up/down doesn't show more Y)
            // Just use standard vertical boundaries but to keep it simple render what's in view
            if (isTilted)
            {
                // In the tilted view the vertical half-extent is doubled, so the grid still
                // reaches the canvas edges.
                mapHeightInTiles *= 2.0; 
            }

            // Calculate bounds in world coordinates
            double minX = mapCenterX - mapWidthInTiles - 16; // Buffer for scroll
            double maxX = mapCenterX + mapWidthInTiles + 16;
            double minY = mapCenterY - mapHeightInTiles - 16;
            double maxY = mapCenterY + mapHeightInTiles + 16;

            // Snap start to nearest 4
            int startX = (int)minX;
            int endX = (int)maxX;
            int startY = (int)minY;
            int endY = (int)maxY;

            // Normalize to grid
            startX = (startX / 4) * 4;
            startY = (startY / 4) * 4;

            // Draw vertical lines (X constant, Y varying)
            for (int x = startX; x <= endX; x += 4)
            {
                // Is this a major wrap line (every 8)?
                bool isWrap = (x % 8 == 0);
                DrawGridLine(x, startY, x, endY, mapCenterX, mapCenterY, currentZoom, canvasWidth, canvasHeight, isTilted, isWrap);
            }

            // Draw horizontal lines (Y constant, X varying)
            for (int y = startY; y <= endY; y += 4)
            {
                bool isWrap = (y % 8 == 0);
                DrawGridLine(startX, y, endX, y, mapCenterX, mapCenterY, currentZoom, canvasWidth, canvasHeight, isTilted, isWrap);
            }
        }

        private void DrawGridLine(int x1, int y1, int x2, int y2, double mapCenterX, double mapCenterY, double currentZoom, double canvasWidth, double canvasHeight, bool isTilted, bool isBold)
        {
            var screenStart = CoordinateConverter.WorldToScreen(
                new Point(x1, y1), new Point(mapCenterX, mapCenterY), currentZoom, isTilted, canvasWidth, canvasHeight);
            var screenEnd = CoordinateConverter.WorldToScreen(
                new Point(x2, y2), new Point(mapCenterX, mapCenterY), currentZoom, isTilted, canvasWidth, canvasHeight);

            var line = new Line
            {
                X1 = screenStart.X,
                Y1 = screenStart.Y,
                X2 = screenEnd.X,
                Y2 = screenEnd.Y,
                Stroke = new SolidColorBrush(Color.FromArgb(isBold ? (byte)100 : (byte)50, 128, 128, 128)),
                StrokeThickness = isBold ? 2.0 : 1.0
            };

            _gridLines.Add(line);
            _canvas.Children.Add(line);
        }

        public void SetFilter(string filterText)
        {
            // Null is treated as no filter. The filter applies from the next RenderMarkers call.
            _filterText = filterText ?? string.Empty;
        }

        /// <summary>
        /// Reloads marker type configurations from disk.
        /// Call this after editing marker_types.json.
        /// </summary>
        public void ReloadMarkerTypes()
        {
            _markerTypes.Clear();
            InitializeMarkerTypes();
        }

        /// <summary>
        /// Gets all loaded marker type configurations.
        /// </summary>
        public Dictionary<string, MarkerType> GetMarkerTypes()
        {
            // This returns the live dictionary, so changes a caller makes take effect on the next
            // render.
            return _markerTypes;
        }

        /// <summary>
        /// Gets the marker type configuration, with smart defaults.
        /// </summary>
        private MarkerType GetMarkerType(string typeName)
        {
            if (_markerTypes.TryGetValue(typeName, out var type))
            {
                return type;
            }
            
            // Create smart default based on known patterns
            var defaultType = MarkerType.GetDefaultType(typeName);
            // The default is stored, so later lookups return the same instance. ReloadMarkerTypes
            // drops these and they are recreated on demand.
            _markerTypes[typeName] = defaultType;
            return defaultType;
        }

        private void RenderMarker(
            MapMarker marker,
            MarkerCategory category,
            double mapCenterX,
            double mapCenterY,
            double currentZoom,
            double canvasWidth,
            double canvasHeight,
            bool showLabels,
            bool isTilted)
        {
            var type = GetMarkerType(marker.Type);
            
            // Skip if type is not visible
            if (!type.IsVisible)
            {
                if (marker.Type.ToLower() == "castle")
                {
                    LogDebug($"Castle marker {marker.Name}: type not visible");
                }
                return;
            }

            // Determine minimum zoom for this marker type
            double minZoom = marker.MinimumZoom > 0 ? marker.MinimumZoom : type.MinimumZoom;
            
            // Check if icon should be shown based on zoom
            bool showIcon = currentZoom >= minZoom;
            
            // Check if icon should be fuzzy (between MinZoom and MinZoom/3)
            bool showFuzzy = !showIcon && currentZoom >= (minZoom / 3.0);

            if (!showIcon && !showFuzzy)
            {
                return; // Don't show at all
            }

            // Determine icon to use
            string iconFile = !string.IsNullOrEmpty(marker.IconFile) ? marker.IconFile : type.Icon;
            
            // Convert world coordinates to screen coordinates
            var screenPoint = CoordinateConverter.WorldToScreen(
                new Point(marker.X, marker.Y),
                new Point(mapCenterX, mapCenterY),
                currentZoom,
                isTilted,
                canvasWidth,
                canvasHeight);
            
            double screenX = screenPoint.X;
            double screenY = screenPoint.Y;

            // More generous boundary check - just ensure marker is within canvas bounds
            double margin = 50; // Increased margin to keep labels visible near top
            // Culling allows 20 px of slack on the left, right and bottom, and 50 px on the top.
            // The label's top clamp uses the same 50.
            if (screenX < -20 || screenX > canvasWidth + 20 || 
                screenY < -margin || screenY > canvasHeight + 20)
            {
                return;
            }

            // Get or create marker visual
            string cacheKey = $"{marker.X}_{marker.Y}_{marker.Name}";
            
            // Check for per-house icon override (only for showIcon markers)
            var houseSetting = showIcon
                ? HouseIconEditorWindow.GetSetting(marker.Type)
                  ?? HouseIconEditorWindow.GetSetting(marker.Name)
                : null;

            // For house markers, look up the actual tile footprint so the sprite
            // can be sized to match the house body (anchored at bottom-center).
            // First try by house name (e.g. "pewter keep"), then fall back to type ("keep").
            (int W, int H)? houseFootprint = showIcon
                ? (HouseFootprints.GetFootprint(marker.Name) ?? HouseFootprints.GetFootprint(marker.Type))
                : null;

            // Calculate size - use actual GIF/icon dimensions when available
            // For houses: keep natural aspect ratio, scaled by ScaleX only
            double iconHeight = 24;
            double iconWidth = 24;  // Width (may differ from height for wide icons like diamond)
            double offsetX = 0;
            double offsetY = 0;
            if (showIcon)
            {
                // Get actual icon dimensions from cache
                BitmapImage? iconImg = null;
                // Icon lookup order is the explicit icon file, then "<type>.cur", then
                // "<type>.png", then the first cache key that contains the type name. The same
                // order is repeated where the Image is built, so the size here matches the picture
                // shown. Keep both in step. An empty type matches any key in the substring step.
                if (!string.IsNullOrEmpty(iconFile)) _iconCache.TryGetValue(iconFile, out iconImg);
                if (iconImg == null) _iconCache.TryGetValue(marker.Type.ToLower() + ".cur", out iconImg);
                if (iconImg == null) _iconCache.TryGetValue(marker.Type.ToLower() + ".png", out iconImg);
                if (iconImg == null)
                {
                    var altKey = _iconCache.Keys.FirstOrDefault(k => k.Contains(marker.Type, System.StringComparison.OrdinalIgnoreCase));
                    if (altKey != null) iconImg = _iconCache[altKey];
                }

                // Natural aspect ratio (H/W); 1.0 = square, >1 = taller than wide, <1 = wider
                double naturalRatio = iconImg != null
                    ? (double)iconImg.PixelHeight / iconImg.PixelWidth
                    : 1.0;

                if (houseFootprint.HasValue)
                {
                    // Size the marker so its WIDTH equals the tile footprint width.
                    // Derive the pixels-per-tile ratio by projecting two footprint
                    // corners to screen and measuring how far apart they land.
                    double W = houseFootprint.Value.W;
                    double H = houseFootprint.Value.H;
                    var left  = CoordinateConverter.WorldToScreen(new Point(marker.X - W, marker.Y),     new Point(mapCenterX, mapCenterY), currentZoom, isTilted, canvasWidth, canvasHeight);
                    // Projects the footprint corners (X−W, Y) and (X, Y−H) and takes their
                    // horizontal screen distance as the sprite width. That distance is floored at
                    // 10 px so a tiny or inverted projection still leaves a visible sprite. For
                    // example, a 40 px span with ScaleX 1, ScaleY 1 and a 32×48 image gives a
                    // 40×60 sprite.
                    var right = CoordinateConverter.WorldToScreen(new Point(marker.X, marker.Y - H),     new Point(mapCenterX, mapCenterY), currentZoom, isTilted, canvasWidth, canvasHeight);
                    double pxPerTile = System.Math.Max(10.0, right.X - left.X);
                    double userScaleX = houseSetting?.ScaleX ?? 1.0;
                    double userScaleY = houseSetting?.ScaleY ?? 1.0;
                    iconWidth = pxPerTile * userScaleX;
                    iconHeight = iconWidth * naturalRatio * userScaleY;
                    // User offsets are scaled with the current zoom.
                    offsetX = (houseSetting?.OffsetX ?? 0) * currentZoom;
                    offsetY = (houseSetting?.OffsetY ?? 0) * currentZoom;
                }
                else
                {
                    // Base size at max zoom (normal); shrink with zoom so map doesn't get overwhelmed
                    const double basePixelsAtMax = 18;
                    double sizeWithZoom = basePixelsAtMax;
                    // Below zoom 0.5 the size is 9 + 18·zoom. That gives 13.5 px at zoom 0.25 and
                    // 9 px at zoom 0, and it meets the fixed 18 px exactly at zoom 0.5.
                    if (currentZoom < 0.5)
                    {
                        sizeWithZoom = 9 + basePixelsAtMax * currentZoom;
                    }
                    iconWidth = sizeWithZoom * (houseSetting?.ScaleX ?? 1.0);
                    // Height follows the image aspect ratio but is capped at 2.2× the width. An 18
                    // px wide icon with ratio 3 gets 39.6 px, not 54.
                    iconHeight = System.Math.Min(iconWidth * naturalRatio * (houseSetting?.ScaleY ?? 1.0), iconWidth * 2.2);
                    offsetX = (houseSetting?.OffsetX ?? 0) * currentZoom;
                    offsetY = (houseSetting?.OffsetY ?? 0) * currentZoom;
                }
            }
            else
            {
                // Small dot for fuzzy markers
                iconHeight = 6;
                iconWidth = 6;
            }

            if (!_markerCache.TryGetValue(cacheKey, out var markerBorder))
            {
                // Create marker element
                markerBorder = new Border
                {
                    Background = new SolidColorBrush(Colors.Transparent)
                };

                if (showIcon)
                {
                    // Try to find icon in cache
                    BitmapImage iconImage = null;
                    string searchedKey = "";
                    
                    if (!string.IsNullOrEmpty(iconFile))
                    {
                        searchedKey = iconFile;
                        _iconCache.TryGetValue(iconFile, out iconImage);
                    }
                    
                    if (iconImage == null)
                    {
                        searchedKey = marker.Type.ToLower() + ".cur";
                        _iconCache.TryGetValue(searchedKey, out iconImage);
                    }
                    
                    if (iconImage == null)
                    {
                        searchedKey = marker.Type.ToLower() + ".png";
                        _iconCache.TryGetValue(searchedKey, out iconImage);
                    }
                    
                    // Try case-insensitive match
                    if (iconImage == null && _iconCache.Count > 0)
                    {
                        var matchingKey = _iconCache.Keys.FirstOrDefault(k => k.Contains(marker.Type, System.StringComparison.OrdinalIgnoreCase));
                        if (matchingKey != null)
                        {
                            searchedKey = matchingKey;
                            iconImage = _iconCache[matchingKey];
                        }
                    }
                    
                    if (_iconCache.Count > 0 && iconImage == null)
                    {
                        LogDebug($"Icon NOT found for marker '{marker.Name}': type='{marker.Type}', searchKey='{searchedKey}', iconFile='{iconFile}', cacheCount={_iconCache.Count}");
                    }

                    if (iconImage != null)
                    {
                        // Use actual icon with distinct rendering (no shadows)
                        var iconElement = new Image
                        {
                            Source = iconImage,
                            Stretch = Stretch.Uniform
                        };
                        
                        // Slightly dim icons of markers that carry a non-white color
                        if (!string.IsNullOrEmpty(marker.Color) && !marker.Color.Equals("white", System.StringComparison.OrdinalIgnoreCase))
                        {
                            iconElement.Opacity = 0.9;
                        }

                        markerBorder.Child = iconElement;
                    }
                    else
                    {
                        // Fallback colored circle
                        var circle = new Ellipse
                        {
                            Width = showIcon ? (showFuzzy ? 5 : 8) : 3,
                            Height = showIcon ? (showFuzzy ? 5 : 8) : 3,
                            Fill = new SolidColorBrush(type.GetColor())
                        };
                        
                        markerBorder.Child = circle;
                    }
                }
                else
                {
                    // Show colored dot with low opacity
                    var dot = new Ellipse
                    {
                        Width = 3,
                        Height = 3,
                        Fill = new SolidColorBrush(type.GetColor())
                    };
                    markerBorder.Child = dot;
                }

                // Add mouse events for tooltip
                markerBorder.MouseEnter += (s, e) => OnMarkerMouseEnter(marker, showLabels);
                markerBorder.MouseLeave += (s, e) => OnMarkerMouseLeave(marker, showLabels);

                _markerCache[cacheKey] = markerBorder;
                _canvas.Children.Add(markerBorder);
            }

            // Update position and size
            markerBorder.Width = iconWidth;
            markerBorder.Height = iconHeight;
            
            // House sprites anchor at the bottom-center so the artwork's base sits on the marker point.
            // offsetX/offsetY shift the sprite on screen.
            if (houseFootprint.HasValue)
            {
                // Shifts left by half the width and up by the full height, so the sprite's base
                // sits on the marker point. Other markers are centred on it.
                markerBorder.Margin = new Thickness(-iconWidth / 2 + offsetX, -iconHeight + offsetY, 0, 0);
            }
            else
            {
                markerBorder.Margin = new Thickness(-iconWidth / 2 + offsetX, -iconHeight / 2 + offsetY, 0, 0);
            }
            Canvas.SetLeft(markerBorder, screenX);
            Canvas.SetTop(markerBorder, screenY);
            marker.IconRect = new Rect(screenX + markerBorder.Margin.Left, screenY + markerBorder.Margin.Top, iconWidth, iconHeight);

            // Handle label - using the shared logic for text labels
            bool shouldShowLabel = UOAMClient.Models.LabelVisibility.ShouldShowLabel(marker, category, type, showLabels);
            
            // Fuzzy markers also get a label, created Hidden, so hovering can reveal it.
            // Visibility is set only when the label is created, and a later marker sharing the key
            // does not change it.
            if (shouldShowLabel || showFuzzy)
            {
                // Create or get label
                if (!_labelCache.TryGetValue(cacheKey, out var label))
                {
                    label = new Label
                    {
                        Content = marker.Name,
                        FontSize = type.FontSize,
                        FontFamily = new FontFamily(type.Font),
                        Foreground = new SolidColorBrush(type.GetColor()),
                        Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                        Padding = new Thickness(2),
                        Visibility = shouldShowLabel ? Visibility.Visible : Visibility.Hidden
                    };

                    _labelCache[cacheKey] = label;
                    _canvas.Children.Add(label);
                }

                // Ensure label is measured
                if (label.ActualWidth == 0)
                {
                    label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                }

                double labelWidth = label.ActualWidth > 0 ? label.ActualWidth : label.DesiredSize.Width;
                // The House Icon Editor's label offsets scale with the zoom, as its icon offsets do.
                double labelX = screenX - labelWidth / 2 + (houseSetting?.LabelOffsetX ?? 0) * currentZoom;
                double labelY = screenY - 20 + (houseSetting?.LabelOffsetY ?? 0) * currentZoom;

                // Simple boundary checking for labels - ensure no part is cut off
                labelX = System.Math.Max(0, System.Math.Min(labelX, canvasWidth - labelWidth));
                labelY = System.Math.Max(margin, System.Math.Min(labelY, canvasHeight - 20));

                Canvas.SetTop(label, labelY);
                Canvas.SetLeft(label, labelX);
            }

            // Apply perspective transformation to ensure icons remain vertical when tilted
            // In scroll-thru style classic maps, icons are never flattened - they just pop up as text labels
            LogDebug($"RENDER: Processing marker '{marker.Name}' (isTilted={isTilted}, showIcon={showIcon}, ChildType={markerBorder.Child?.GetType().Name ?? "null"})");
            // A RenderTransform does not change layout, so the Border keeps its unrotated size and
            // hit area. Inside each group the scale is applied before the rotation, both about the
            // image centre. In flat view a type with a Flat View Transform Editor setting gets that
            // setting; otherwise the flat-view diamond is used only when IconTiltsAndScales (the
            // marker's own, else its type's) is false. The tilted counter-transform is used only
            // when it is true. The House Icon Editor's skew and rotation come last. Any other
            // state clears the transform, because the Image may be reused for a later marker with
            // the same key.
            if (markerBorder.Child is Image markerImage)
            {
                bool tiltsAndScales = marker.IconTiltsAndScales ?? type.IconTiltsAndScales;
                var transformGroup = new TransformGroup();
                if (!isTilted && showIcon && FlatViewTransformSettings.GetConfiguredTypes().Contains(marker.Type.ToLowerInvariant()))
                {
                    var flat = FlatViewTransformSettings.GetSetting(marker.Type);
                    transformGroup.Children.Add(new ScaleTransform(flat.ScaleX, flat.ScaleY));
                    transformGroup.Children.Add(new SkewTransform(flat.SkewX, flat.SkewY));
                    transformGroup.Children.Add(new RotateTransform(flat.Rotation));
                    transformGroup.Children.Add(new TranslateTransform(flat.OffsetX, flat.OffsetY));
                }
                // In non-tilted view (but not flat mode where icons remain vertical), show flattened representation
                // Only flatten icons for markers that don't opt out via IconTiltsAndScales=false (e.g. public houses)
                else if (!isTilted && showIcon && !tiltsAndScales)
                {
                    LogDebug($"TRANSFORM: Applying flat-view transform to '{marker.Name}' (type={marker.Type}, isTilted={isTilted}, showIcon={showIcon}, IconTiltsAndScales={tiltsAndScales})");
                    // 45-degree rotated square shown flat (making it appear as a diamond) at 100% size
                    transformGroup.Children.Add(new ScaleTransform(1.0, 1.75));
                    transformGroup.Children.Add(new RotateTransform(-45));
                }
                else if (isTilted && tiltsAndScales)
                {
                    // Counter-transform: rotate 45° and compress Y so diamond icons appear as squares in tilted view.
                    // Only applies to markers with IconTiltsAndScales=true (submarket/generic markers that want to tilt)
                    transformGroup.Children.Add(new ScaleTransform(1.0, 0.5));
                    transformGroup.Children.Add(new RotateTransform(-45));
                }

                if (houseSetting != null && (houseSetting.SkewX != 0 || houseSetting.SkewY != 0 || houseSetting.Rotation != 0))
                {
                    transformGroup.Children.Add(new SkewTransform(houseSetting.SkewX, houseSetting.SkewY));
                    transformGroup.Children.Add(new RotateTransform(houseSetting.Rotation));
                }

                markerImage.RenderTransform = transformGroup.Children.Count > 0 ? transformGroup : null;
                markerImage.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            else if (markerBorder.Child != null)
            {
                LogDebug($"TRANSFORM: Child is NOT Image for '{marker.Name}': ChildType={markerBorder.Child.GetType().Name}");
            }
        }

        private void OnMarkerMouseEnter(MapMarker marker, bool showLabels)
        {
            // Show label on hover even if labels are globally off
            string cacheKey = $"{marker.X}_{marker.Y}_{marker.Name}";
            // Only markers that got a label in this pass react to hovering.
            if (_labelCache.TryGetValue(cacheKey, out var label))
            {
                label.Visibility = Visibility.Visible;
            }
        }

        private void OnMarkerMouseLeave(MapMarker marker, bool showLabels)
        {
            // Hide label again if labels are off
            if (!showLabels)
            {
                string cacheKey = $"{marker.X}_{marker.Y}_{marker.Name}";
                if (_labelCache.TryGetValue(cacheKey, out var label))
                {
                    label.Visibility = Visibility.Hidden;
                }
            }
        }

        private void LoadIcons()
        {
            if (!Directory.Exists(_iconsPath))
            {
                LogDebug($"MapIcons directory not found: {_iconsPath}");
                return;
            }

            // Load .cur files
            string[] curFiles = Directory.GetFiles(_iconsPath, "*.cur");
            
            // An unreadable file is logged and skipped, and the rest still load.
            foreach (var file in curFiles)
            {
                try
                {
                    // OnLoad reads the whole file during EndInit, so the file is not held open.
                    // Freeze makes the bitmap immutable and usable from any thread.
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(file);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    _iconCache[System.IO.Path.GetFileName(file)] = bitmap;
                    LogDebug($"Loaded icon: {System.IO.Path.GetFileName(file)}");
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading icon {file}: {ex.Message}");
                }
            }
            
            // Load .png files
            string[] pngFiles = Directory.GetFiles(_iconsPath, "*.png");
            
            foreach (var file in pngFiles)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(file);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    _iconCache[System.IO.Path.GetFileName(file)] = bitmap;
                    LogDebug($"Loaded PNG: {System.IO.Path.GetFileName(file)}");
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading PNG {file}: {ex.Message}");
                }
            }
            
            // Load .gif files
            string[] gifFiles = Directory.GetFiles(_iconsPath, "*.gif");
            
            foreach (var file in gifFiles)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(file);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    _iconCache[System.IO.Path.GetFileName(file)] = bitmap;
                    LogDebug($"Loaded GIF: {System.IO.Path.GetFileName(file)}");
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading GIF {file}: {ex.Message}");
                }
            }
            
            LogDebug($"Loaded {_iconCache.Count} map icons");
        }

        // Force override MapIcons with HouseIcons
        public void ReloadHouseIconSet(string setName)
        {
            // Remove all canonical house icon entries from the cache first so a revert
            // to "Default" doesn't leave stale images from a prior alternative-set load.
            foreach (string name in HouseIconSetService.HouseIconFileNames)
                _iconCache.Remove(name);

            string houseIconsPath = HouseIconSetService.GetHouseIconsPath(setName);
            // If the set directory is missing, every house icon is left out of the cache until
            // another set loads. The change shows on the next RenderMarkers, since visuals are
            // rebuilt then.
            if (!Directory.Exists(houseIconsPath))
            {
                LogDebug($"House icon set directory not found: {houseIconsPath}");
                return;
            }

            foreach (string fileName in HouseIconSetService.HouseIconFileNames)
            {
                string file = System.IO.Path.Combine(houseIconsPath, fileName);
                if (!File.Exists(file))
                {
                    LogDebug($"House icon not found in set '{setName}': {fileName}");
                    continue;
                }
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(file);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    _iconCache[fileName] = bitmap;
                    LogDebug($"Loaded house icon from set '{setName}': {fileName}");
                }
                catch (Exception ex)
                {
                    LogDebug($"Error loading house icon {file}: {ex.Message}");
                }
            }
        }
    }
}
