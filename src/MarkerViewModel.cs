using System.Globalization;
using UOAMClient.Models;

namespace UOAMClient
{
    public class MarkerViewModel
    {
        public MapMarker Marker { get; }
        public string CategoryName { get; }
        public string CategoryFileName { get; }

        public MarkerViewModel(MapMarker marker, string categoryName, string categoryFileName)
        {
            Marker = marker;
            CategoryName = categoryName;
            CategoryFileName = categoryFileName;
        }

        public string Name => Marker.Name;
        public string Type => Marker.Type;
        public string Coordinates => $"{Marker.X}, {Marker.Y}, {Marker.Z}";

        /// <summary>
        /// A MinimumZoom of zero or below means unset, and the marker type's default applies.
        /// MarkerSearchMatcher repeats this rule and the labels below, so change both together.
        /// </summary>
        public double ZoomValue
        {
            get
            {
                var zoom = Marker.MinimumZoom;
                if (zoom <= 0)
                {
                    zoom = MarkerType.GetDefaultType(Marker.Type).MinimumZoom;
                }

                return zoom;
            }
        }

        /// <summary>
        /// Powers of two are exact in a double, so these cases match exactly. Other values print up
        /// to three decimals with a '.', e.g. 1.5 gives "1.5x", as MarkerSearchMatcher finds them.
        /// </summary>
        public string ZoomDisplay => ZoomValue switch
        {
            0.125 => "1/8x",
            0.25 => "1/4x",
            0.5 => "1/2x",
            1.0 => "1x",
            2.0 => "2x",
            4.0 => "4x",
            8.0 => "8x",
            _ => $"{ZoomValue.ToString("0.###", CultureInfo.InvariantCulture)}x"
        };
    }
}
