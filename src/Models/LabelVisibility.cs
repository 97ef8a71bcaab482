using UOAMClient.Models;

namespace UOAMClient.Models
{
    public static class LabelVisibility
    {
        /// <summary>
        /// Any level can hide a label, and no lower level can show one that a higher level hides. A
        /// null category counts as not hiding.
        /// </summary>
        public static bool ShouldShowLabel(MapMarker marker, MarkerCategory category, MarkerType markerType, bool globalShowLabels)
        {
            // Hierarchy: Global -> Category -> Marker Type -> Individual
            // Each level must explicitly allow it via HideLabels = false
            // ShowLabel = null (inherit), true (show), false (hide)

            if (!globalShowLabels)
            {
                return false;
            }

            // Category must not hide labels
            if (category?.HideLabels == true)
            {
                return false;
            }

            // Marker Type must not hide labels
            if (markerType.HideLabels)
            {
                return false;
            }

            // Individual marker: null = inherit, false = explicitly hide
            if (marker.ShowLabel == false)
            {
                return false;
            }

            // true or null (inherit) = show
            return true;
        }
    }
}
