/*
 * Decides whether a map marker fits a free-text search by testing the query against the marker's
 * name, type, coordinates and effective minimum zoom. Zoom is matched both as text, in the forms
 * the marker list shows, and as a number parsed from the query. So "0.25", "1/4x" and "2/8" all
 * find a quarter-zoom marker.
 */
using System;
using System.Globalization;
using UOAMClient.Models;

namespace UOAMClient
{
    internal static class MarkerSearchMatcher
    {
        public static bool Matches(MapMarker marker, string query)
        {
            var normalized = query.Trim();
            // A blank or whitespace-only query matches every marker.
            if (normalized.Length == 0)
                return true;

            var comparison = StringComparison.OrdinalIgnoreCase;
            var coordinates = $"{marker.X}, {marker.Y}, {marker.Z}";

            if (marker.Name.Contains(normalized, comparison) ||
                marker.Type.Contains(normalized, comparison) ||
                coordinates.Contains(normalized, comparison) ||
                marker.X.ToString(CultureInfo.InvariantCulture).Contains(normalized, comparison) ||
                marker.Y.ToString(CultureInfo.InvariantCulture).Contains(normalized, comparison) ||
                marker.Z.ToString(CultureInfo.InvariantCulture).Contains(normalized, comparison))
            {
                return true;
            }

            // A zoom of zero or below is replaced by the default for the marker's type, the same
            // rule MarkerViewModel.ZoomValue uses.
            var zoom = marker.MinimumZoom;
            if (zoom <= 0)
                zoom = MarkerType.GetDefaultType(marker.Type).MinimumZoom;

            var zoomInvariant = zoom.ToString("0.###", CultureInfo.InvariantCulture);
            var zoomDisplay = FormatZoom(zoom);
            if (zoomInvariant.Contains(normalized, comparison) ||
                zoomDisplay.Contains(normalized, comparison))
            {
                return true;
            }

            // Catches spellings that no text form contains, e.g. "2/8" parses to 0.25, which lies
            // within 0.001 of a quarter zoom.
            return TryParseZoom(normalized, out var searchedZoom) &&
                   Math.Abs(searchedZoom - zoom) < 0.001;
        }

        private static string FormatZoom(double zoom) => zoom switch
        {
            0.125 => "1/8x",
            0.25 => "1/4x",
            0.5 => "1/2x",
            1.0 => "1x",
            2.0 => "2x",
            4.0 => "4x",
            8.0 => "8x",
            _ => $"{zoom.ToString("0.###", CultureInfo.InvariantCulture)}x"
        };

        private static bool TryParseZoom(string value, out double zoom)
        {
            // Trailing x's are dropped first, so "1/8X" becomes "1/8". That fails the plain parse
            // and is split into 1 and 8, giving 0.125; a zero denominator fails.
            value = value.Trim().TrimEnd('x', 'X');
            if (double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out zoom))
            {
                return true;
            }

            var parts = value.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) &&
                Math.Abs(denominator) > double.Epsilon)
            {
                zoom = numerator / denominator;
                return true;
            }

            zoom = 0;
            return false;
        }
    }
}
