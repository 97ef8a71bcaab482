using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using UOAMClient.Models;
using UOAMClient.Services;

namespace UOAMClient.Controls;

/// <summary>
/// The layer over the map that shows the markers of enabled categories, their labels and the
/// grid. Drawing follows MarkerRenderService's rules; each drawn marker's bounds go to its
/// IconRect for hovering and the right-click menu.
/// </summary>
public sealed class MarkerOverlay : Canvas
{
    private MarkerRenderService? _renderer;
    private List<MarkerCategory> _categories = new();

    /// <summary>
    /// The icons and marker types come from the main renderer; new dictionaries (after a marker
    /// type reload) give a new renderer.
    /// </summary>
    public void SetMarkerData(List<MarkerCategory> categories, Dictionary<string, BitmapImage> iconCache, Dictionary<string, MarkerType> markerTypes)
    {
        _categories = categories;
        if (_renderer == null || !ReferenceEquals(iconCache, _renderer.IconCache) || !ReferenceEquals(markerTypes, _renderer.GetMarkerTypes()))
        {
            Children.Clear();
            _renderer = new MarkerRenderService(this, iconCache, markerTypes);
        }
    }

    /// <summary>
    /// Redraws every marker and the grid for the given view.
    /// </summary>
    public void UpdateView(double centerX, double centerY, double zoom, bool tilted, bool showLabels, double width, double height, bool showGrid)
    {
        _renderer?.RenderMarkers(_categories, centerX, centerY, zoom, width, height, showLabels, tilted, showGrid);
    }

    /// <summary>
    /// The topmost marker drawn at the point (in map canvas coordinates), or null.
    /// </summary>
    public MapMarker? GetMarkerAt(Point point)
    {
        for (int c = _categories.Count - 1; c >= 0; c--)
        {
            if (!_categories[c].IsEnabled)
                continue;
            var markers = _categories[c].Markers;
            for (int m = markers.Count - 1; m >= 0; m--)
            {
                if (!markers[m].IconRect.IsEmpty && markers[m].IconRect.Contains(point))
                    return markers[m];
            }
        }
        return null;
    }

    public bool HasPermanentLabel(MapMarker marker) => _renderer?.HasPermanentLabel(marker) ?? false;
}
