/*
 * Turns the integer carried in a window message's lParam into a multi graphic id and a flag saying
 * whether it is a search preview. Ids 0x4000-0x403F are treated as boats, and 0-63 as boat ids
 * whose 0x4000 bit was stripped. The remaining static members decide from a type name, icon file
 * or graphic whether a marker is drawn as a boat, derive a boat's facing, rotation and size name
 * from its id, and map house names to type labels by keyword.
 */
using System;
using UOAMClient.Models;

namespace UOAMClient.Services
{
    /// <summary>
    /// Detects whether a CliLoc message is multi preview data and extracts the multi/boat graphic.
    /// </summary>
    internal static class MultiDetectionHelper
    {
        /// <summary>
        /// The same 0x4000 bit marks a preview and is the base of the boat range, so every boat id
        /// carries it.
        /// </summary>
        private const int PreviewFlag = 0x4000;
        private const int BoatGraphicMin = 0x4000;
        private const int BoatGraphicMax = 0x403F;
        private const int HouseGraphicMin = 0x0064;

        /// <summary>
        /// High-range (0x8000+) = real multi facet graphic, not a search preview.
        /// Flag-range (0x4000-0x7FFF without bit 0x8000) = preview.
        /// Low values (0-63) are the stripped boat offset — restore boat id.
        /// </summary>
        public static (int graphic, bool isPreview) ParseMultiMessage(IntPtr lParam)
        {
            int raw = lParam.ToInt32();

            if (raw >= 0x8000)
                return (NormalizeGraphic(raw & ~PreviewFlag), false);

            if ((raw & PreviewFlag) != 0)
            {
                if (IsBoatGraphic(raw))
                    return (raw, false);

                int offset = raw & ~PreviewFlag;
                if (IsStrippedBoatOffset(offset))
                    return (offset | PreviewFlag, false);

                if (offset < PreviewFlag)
                    return (offset, true);
            }

            return (NormalizeGraphic(raw), false);
        }

        /// <summary>
        /// Restores 0-63 to the boat range by setting the flag bit, so 0x21 becomes 0x4021; any
        /// other value is returned unchanged.
        /// </summary>
        public static int NormalizeGraphic(int graphic)
        {
            if (IsBoatGraphic(graphic))
                return graphic;

            if (IsStrippedBoatOffset(graphic))
                return graphic | PreviewFlag;

            return graphic;
        }

        public static bool IsStrippedBoatOffset(int graphic)
        {
            return graphic >= 0 && graphic <= 63;
        }

        public static bool IsBoatGraphic(int graphic)
        {
            return graphic >= BoatGraphicMin && graphic <= BoatGraphicMax;
        }

        public static bool IsHouseGraphic(int graphic)
        {
            return graphic >= HouseGraphicMin && graphic <= 0x013B;
        }

        public static bool IsBoatMarkerType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            var normalized = typeName.ToLowerInvariant();
            // Any name containing "boat" matches ignoring case, but "ship" matches only as the
            // whole name.
            return normalized.Contains("boat") || normalized == "ship";
        }

        public static bool IsBoatIconFile(string iconFile)
        {
            if (string.IsNullOrWhiteSpace(iconFile))
                return false;

            var normalized = iconFile.ToLowerInvariant();
            return (normalized.StartsWith("boat-") && normalized.EndsWith(".png")) ||
                   normalized == "ship.cur";
        }

        /// <summary>
        /// Falls back from the marker's own icon to the given type's icon, then to the default type
        /// for the marker's Type; markerType is dereferenced, so it must not be null.
        /// </summary>
        public static string ResolveMarkerIconFile(MapMarker marker, MarkerType markerType)
        {
            if (!string.IsNullOrWhiteSpace(marker.IconFile))
                return marker.IconFile;

            if (!string.IsNullOrWhiteSpace(markerType.Icon))
                return markerType.Icon;

            return MarkerType.GetDefaultType(marker.Type).Icon;
        }

        public static bool UsesBoatMarker(MapMarker marker, MarkerType markerType)
        {
            if (IsBoatMarkerType(marker.Type))
                return true;

            if (marker.MultiGraphic.HasValue && IsBoatGraphic(NormalizeGraphic(marker.MultiGraphic.Value)))
                return true;

            var resolvedIcon = ResolveMarkerIconFile(marker, markerType);
            return IsBoatIconFile(resolvedIcon);
        }

        /// <summary>
        /// Unlike the marker overload, this checks the icon file before the graphic and also
        /// consults the default type's icon, but only for a non-blank type name.
        /// </summary>
        public static bool UsesBoatMarker(string typeName, string iconFile, int? multiGraphic = null)
        {
            if (IsBoatMarkerType(typeName))
                return true;

            if (IsBoatIconFile(iconFile))
                return true;

            var defaultType = MarkerType.GetDefaultType(typeName);
            if (!string.IsNullOrWhiteSpace(typeName) && IsBoatIconFile(defaultType.Icon))
                return true;

            if (multiGraphic.HasValue && IsBoatGraphic(NormalizeGraphic(multiGraphic.Value)))
                return true;

            return false;
        }

        public static (int width, int height) GetBoatFootprintTiles()
        {
            // UOFiddler physical footprint tile counts (not ship reference pixel size).
            return (4, 3);
        }

        /// <summary>
        /// Takes the offset from 0x4000 modulo 4, so 0x4006 gives 2 and a rotation of 180 degrees.
        /// A graphic below 0x4000 gives a negative remainder; GetBoatRotationDegrees returns 0 for
        /// non-boat graphics before reaching this.
        /// </summary>
        public static BoatFacing GetBoatFacing(int graphic)
        {
            return (BoatFacing)((graphic - BoatGraphicMin) % 4);
        }

        public static double GetBoatRotationDegrees(int graphic)
        {
            if (!IsBoatGraphic(graphic))
                return 0;

            return (int)GetBoatFacing(graphic) * 90.0;
        }

        /// <summary>
        /// Offsets 0-7 and 60 or more count as Small, 8-15 as Medium and 16-59 as Large, so 0x4010
        /// (offset 16) is Large. Nothing checks the range, so any graphic below 0x4000 gives a
        /// negative offset and Small.
        /// </summary>
        public static string GetBoatName(int graphic)
        {
            int baseId = graphic - BoatGraphicMin;

            if (baseId <= 7 || baseId >= 60)
                return "Small Boat";
            if (baseId <= 15)
                return "Medium Boat";

            return "Large Boat";
        }

        /// <summary>
        /// Checks run in order and the first match wins, so "Small Marble Patio" becomes marble
        /// patio rather than small house, and "Small Stone Tower" becomes small tower. A null name
        /// throws.
        /// </summary>
        public static string ClassifyHouseType(string houseName)
        {
            var lower = houseName.ToLower();

            if (lower.Contains("marble workshop"))
                return "marble shop";
            if (lower.Contains("stone workshop") || lower.Contains("stone shop"))
                return "stone shop";
            if (lower.Contains("tower"))
                return lower.Contains("small") ? "small tower" : "tower";
            if (lower.Contains("keep"))
                return "keep";
            if (lower.Contains("castle") || lower.Contains("fortress"))
                return "fortress";
            if (lower.Contains("villa"))
                return "villa";
            if (lower.Contains("two story") || lower.Contains("2 story"))
                return "two story house";
            if (lower.Contains("cabin"))
                return "log cabin";
            if (lower.Contains("marble patio"))
                return "marble patio";
            if (lower.Contains("sandstone") && lower.Contains("patio"))
                return "sandstone patio";
            if (lower.Contains("large patio") || lower.Contains("patio house"))
                return "patio house";
            if (lower.Contains("patio"))
                return "patio house";
            if (lower.Contains("large") && lower.Contains("house"))
                return "large house";
            if (lower.Contains("small"))
                return "small house";
            if (lower.Contains("tent"))
                return "tent";

            return "house";
        }
    }
}
