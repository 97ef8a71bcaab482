/*
 * Defines the marker data model. MapMarker holds one point's coordinates, type, color, icon and
 * display flags. MarkerCategory groups markers under a name and file, with switches to enable the
 * group and hide its labels. MarkerType carries per-type display defaults, and its GetColor turns
 * the Color string into a WPF color, returning white when parsing fails. The static GetDefaultType
 * builds a fresh MarkerType from a type name in three passes: it picks a minimum zoom and a tilt
 * flag from fixed name lists, a switch on the lowercased name then assigns icon and color, and
 * names with no case go through substring matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace UOAMClient.Models
{
    /// <summary>
    /// One placed marker: a position in X, Y and Z, a type name and color held as text, an icon
    /// file, and per-marker display settings.
    /// </summary>
    public class MapMarker
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public string Color { get; set; } = string.Empty;
        public string IconFile { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1.0, the same default that MarkerType uses for its own MinimumZoom.
        /// </summary>
        public double MinimumZoom { get; set; } = 1.0;
        public string SourceFile { get; set; } = string.Empty;
        /// <summary>
        /// Null leaves the label choice unset at marker level, which a plain bool could not
        /// express.
        /// </summary>
        public bool? ShowLabel { get; set; } = null;
        public bool IsVisible { get; set; } = true; // Marker visibility toggle
        /// <summary>
        /// Nullable here while MarkerType.IconTiltsAndScales is a plain bool, so a marker can leave
        /// the tilt choice unset.
        /// </summary>
        public bool? IconTiltsAndScales { get; set; } = null;
        public int? MultiGraphic { get; set; } = null;
        /// <summary>
        /// Starts as Rect.Empty, whose IsEmpty is true, until a real rectangle is assigned.
        /// </summary>
        public Rect IconRect { get; set; } = Rect.Empty;
    }

    /// <summary>
    /// Groups markers that share a source file name, with switches to enable the whole group and
    /// hide its labels.
    /// </summary>
    public class MarkerCategory
    {
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Initialized to an empty list, so a new category can be added to without a null check.
        /// </summary>
        public List<MapMarker> Markers { get; set; } = new List<MapMarker>();
        public string Description { get; set; } = string.Empty;
        public bool HideLabels { get; set; } = false;
    }
    
    /// <summary>
    /// Display defaults for one kind of marker. GetDefaultType fills Name, MinimumZoom,
    /// IconTiltsAndScales, Icon and Color, while Font, FontSize, IsVisible and HideLabels keep the
    /// initializer values below.
    /// </summary>
    public class MarkerType
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Stored as a string that GetColor parses; this white default is also what GetColor
        /// returns on failure.
        /// </summary>
        public string Color { get; set; } = "#FFFFFF";
        public string Font { get; set; } = "Arial";
        public int FontSize { get; set; } = 12;
        public string Icon { get; set; } = string.Empty;
        public double MinimumZoom { get; set; } = 1.0;
        public bool IsVisible { get; set; } = true;
        public bool HideLabels { get; set; } = false;
        public bool IconTiltsAndScales { get; set; } = false; // For 3D tilt/scale rendering
        
        /// <summary>
        /// Parses Color through WPF's ColorConverter, which accepts hex forms such as "#FFD700" and
        /// named colors. Every exception, whatever its cause, is swallowed and yields white, so
        /// callers never see an exception from this method.
        /// </summary>
        public System.Windows.Media.Color GetColor()
        {
            try
            {
                // The cast unboxes the object that ConvertFromString returns; if that call fails
                // or the result is not a Color, the catch below takes over.
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Color);
            }
            catch
            {
                return System.Windows.Media.Colors.White;
            }
        }
        
        /// <summary>
        /// Builds a new MarkerType for a type name. Matching is case-insensitive because every
        /// comparison uses typeName.ToLower(), and a null typeName throws at the first ToLower
        /// call, before any check.
        /// </summary>
        public static MarkerType GetDefaultType(string typeName)
        {
            // Define types that require zoom to stay at 1:1 pixel ratio
            var pixelRatioOneTypes = new[] { "town", "shrine", "island" };
            
            // Define types that should appear when hovering nearby (1/2 tile)
            var halfTileTypes = new[] { "bank", "inn", "healer", "stable", "guild", "teleporter", "graveyard", "ruins", "landmark", "scenic", "fortress", "minax's fortress", "treasure", "body of water", "boat", "boat north", "boat east", "boat south", "boat west" };
            
            // Define types that should appear when within 1/8 tile (very small, but low z)
            var oneEighthTileTypes = new[] { "agapite", "bronze", "copper", "dull", "gold", "iron", "shadow", "valorite", "verite", "golden", "moongate" };
            
            // Define types that should appear when within 1/2 tile
            var oneHalfTileTypes = new[] { "oak", "ash", "yew", "heartwood", "bloodwood", "frostwood" };
            
            // Define types that should appear at 2 tiles by default (can be overridden)
            var twoTileTypes = new[] { "dungeon", "castle", "keep", "large house", "log cabin", "marble patio", "marble shop", "patio house", "sandstone patio", "small house", "small tower", "stone shop", "tent", "tower", "two story house", "villa", "Terrain" };
            
            // Define types that should tilt and scale at 3D angle
            var tiltScaleTypes = new[] { "castle", "fortress", "keep", "large house", "log cabin", "marble patio", "marble shop", "patio house", "sandstone patio", "small house", "small tower", "stone shop", "two story house", "villa", "tower" };
            
            // The chain is tested top to bottom, and the first list containing the name wins.
            // Worked values: "town" gives 0.125, "bank" 0.5, "moongate" 1.0, "oak" 0.5 and
            // "dungeon" 2.0. An unlisted name such as "pin" also gets 2.0, because the last branch
            // and the fallback both yield 2.0.
            var minZoom = pixelRatioOneTypes.Contains(typeName.ToLower()) ? 0.125 : 
                         halfTileTypes.Contains(typeName.ToLower()) ? 0.5 :
                         oneEighthTileTypes.Contains(typeName.ToLower()) ? 1.0 :
                         oneHalfTileTypes.Contains(typeName.ToLower()) ? 0.5 :
                         twoTileTypes.Contains(typeName.ToLower()) ? 2.0 : 2.0; // Default to 2.0 tiles
                         
            // Only exact lowercased names in tiltScaleTypes get true here; the default branch of
            // the switch can still set it to true for names matched by substring.
            var tiltsAndScales = tiltScaleTypes.Contains(typeName.ToLower());
            
            // The initializer leaves Color at "#FFFFFF" and Icon empty. Any case below that sets
            // only Icon therefore produces a white marker, and a name with no case and no
            // substring match ends white with no icon.
            var type = new MarkerType
            {
                Name = typeName,
                MinimumZoom = minZoom,
                IconTiltsAndScales = tiltsAndScales
            };
            
            // Set default colors and icons based on type
            switch (typeName.ToLower())
            {
                // Cases test the lowercased name, so "Bank" and "BANK" both land here; bank also
                // sits in halfTileTypes, which gives it a minimum zoom of 0.5.
                case "bank":
                    type.Icon = "BANK.cur";
                    type.Color = "#FFD700";
                    break;
                case "inn":
                    type.Icon = "INN.cur";
                    type.Color = "#DEB887";
                    break;
                // Several spellings share one group of case labels, so "mage" and "mages" receive
                // an identical icon and color.
                case "mage": case "mages":
                    type.Icon = "MAGE.cur";
                    type.Color = "#4B0082";
                    break;
                // This case and most others below set only Icon, leaving Color at the white
                // default.
                case "provisioner":
                    type.Icon = "PROVISIONER.cur";
                    break;
                case "tailor": case "weavers":
                    type.Icon = "TAILOR.cur";
                    break;
                case "arms": case "armourers":
                    type.Icon = "ARMS.cur";
                    break;
                case "blacksmith":
                    type.Icon = "BLACKSMITH.cur";
                    break;
                case "healer":
                    type.Icon = "HEALER.cur";
                    type.Color = "#FFFFFF";
                    break;
                case "tavern":
                    type.Icon = "TAVERN.cur";
                    break;
                case "stable":
                    type.Icon = "STABLES.cur";
                    break;
                case "guild":
                    type.Icon = "GUILD.cur";
                    break;
                case "library":
                    type.Icon = "LIBRARY.cur";
                    break;
                case "painter":
                    type.Icon = "PAINTER.cur";
                    break;
                case "jeweler": case "jewelers":
                    type.Icon = "JEWELER.cur";
                    break;
                case "tanner":
                    type.Icon = "TANNER.cur";
                    break;
                case "butcher":
                    type.Icon = "BUTCHER.cur";
                    break;
                case "baker":
                    type.Icon = "BAKER.cur";
                    break;
                case "archers": case "fletchers":
                    type.Icon = "ARCHERS.cur";
                    break;
                case "fighters":
                    type.Icon = "FIGHTERS.cur";
                    break;
                case "rogues":
                    type.Icon = "ROGUES.cur";
                    break;
                case "tinkers":
                    type.Icon = "TINKERS.cur";
                    break;
                case "miners":
                    type.Icon = "MINERS.cur";
                    break;
                case "warriors":
                    type.Icon = "WARRIORS.cur";
                    break;
                case "bards":
                    type.Icon = "BARD.cur";
                    break;
                case "sorcerers":
                    type.Icon = "SORCERERS.cur";
                    break;
                case "assassins":
                    type.Icon = "ASSASINS.cur";
                    break;
            case "carpenters":
                type.Icon = "CARPENTER.cur";
                break;
            case "fishermans":
                type.Icon = "FISHERMANS.cur";
                break;
            case "sailors":
                type.Icon = "SAILORS.cur";
                break;
            case "shipwright":
                type.Icon = "SHIPWRIGHT.cur";
                break;
                case "merchants":
                    type.Icon = "MERCHANTS.cur";
                    break;
                case "customs":
                    type.Icon = "CUSTOMS.cur";
                    break;
                case "reagents":
                    type.Icon = "REAGENTS.cur";
                    break;
                case "interest":
                    type.Icon = "INTEREST.cur";
                    break;
            case "docks":
                type.Icon = "DOCKS.cur";
                break;
            case "bridge":
                type.Icon = "BRIDGE.cur";
                break;
            case "stairs":
                type.Icon = "STAIRS.cur";
                break;
            case "gate":
                type.Icon = "GATE.cur";
                break;
            // A moongate is also in oneEighthTileTypes, so it ends with a minimum zoom of 1.0, a
            // magenta color and its own icon.
            case "moongate":
                type.Icon = "MOONGATE.cur";
                type.Color = "#FF00FF";
                break;
            case "eventgate":
                type.Icon = "EVENTGATE.cur";
                break;
            // Dungeon is in twoTileTypes but not in tiltScaleTypes, so it keeps a 2.0 minimum zoom
            // and no tilt.
            case "dungeon":
                type.Icon = "DUNGEON.cur";
                type.Color = "#FF0000";
                break;
            case "point":
                type.Icon = "point.png";
                break;
            case "island":
                type.Icon = "ISLAND.cur";
                type.Color = "#87CEEB";
                break;
            case "body":
                type.Icon = "BODY.cur";
                break;
            case "terrain":
                type.Icon = "TERRAIN.cur";
                break;
            // The wood types set only Color and keep an empty Icon; all six also appear in
            // oneHalfTileTypes, which gives them a minimum zoom of 0.5.
            case "oak":
                type.Color = "#800080"; // Purple
                break;
            case "ash":
                type.Color = "#808080"; // Gray
                break;
            case "yew":
                type.Color = "#006400"; // Green
                break;
            // Heartwood and bloodwood end with the same dark red, so the two cannot be told apart
            // by color alone.
            case "heartwood":
                type.Color = "#8B0000"; // Dark red
                break;
            case "bloodwood":
                type.Color = "#8B0000"; // Dark red
                break;
            case "frostwood":
                type.Color = "#4682B4"; // Steel blue
                break;
            case "landmark":
                type.Icon = "LANDMARK.cur";
                break;
            case "scenic":
                type.Icon = "SCENIC.cur";
                break;
            // Town, like shrine and island, is in pixelRatioOneTypes and so gets the lowest
            // minimum zoom, 0.125.
            case "town":
                type.Icon = "TOWN.cur";
                type.Color = "#00FF00";
                break;

            case "treasure":
                type.Icon = "TREASURE.cur";
                type.Color = "#FFD700";
                break;
            case "treasuregold":
                type.Icon = "TREASUREGOLD.cur";
                break;
            case "mib":
                type.Icon = "MIB.cur";
                break;
            // A "ship" uses the north boat icon but, unlike "boat", is in no zoom list and gets no
            // color, so it ends white with a minimum zoom of 2.0.
            case "ship":
                type.Icon = "boat-north.png";
                break;
            case "boat":
                type.Icon = "boat-north.png";
                type.Color = "#1E90FF";
                break;
            // The four directional boat names differ only in icon file; all share the blue color
            // and the 0.5 minimum zoom from halfTileTypes.
            case "boat north":
                type.Icon = "boat-north.png";
                type.Color = "#1E90FF";
                break;
            case "boat east":
                type.Icon = "boat-east.png";
                type.Color = "#1E90FF";
                break;
            case "boat south":
                type.Icon = "boat-south.png";
                type.Color = "#1E90FF";
                break;
            case "boat west":
                type.Icon = "boat-west.png";
                type.Color = "#1E90FF";
                break;
            case "pin":
                type.Icon = "PIN.cur";
                break;
            case "gem":
                type.Icon = "GEM.cur";
                break;
            case "agapite":
                type.Icon = "agapite.cur";
                break;
            case "bronze":
                type.Icon = "bronze.cur";
                break;
            case "copper":
                type.Icon = "copper.cur";
                break;
            case "dull":
                type.Icon = "dull.cur";
                break;
            // "gold" and "golden" both map to golden.cur, and both sit in oneEighthTileTypes with
            // a minimum zoom of 1.0.
            case "gold": case "golden":
                type.Icon = "golden.cur";
                break;
            case "iron":
                type.Icon = "iron.cur";
                break;
            case "shadow":
                type.Icon = "shadow.cur";
                break;
            case "valorite":
                type.Icon = "valorite.cur";
                break;
            case "verite":
                type.Icon = "verite.cur";
                break;
            // The building cases set both Color and a .png icon; every one of these names is also
            // in tiltScaleTypes, so IconTiltsAndScales is already true when they arrive here.
            case "castle":
                type.Color = "#800080"; // Purple
                type.Icon = "castle.png";
                break;
            // Fortress is listed in halfTileTypes, which comes ahead of twoTileTypes in the zoom
            // chain, so it gets 0.5 while the other buildings here get 2.0.
            case "fortress":
                type.Color = "#800080"; // Purple (same as castle)
                type.Icon = "fortress.png";
                break;
            case "keep":
                type.Color = "#800080"; // Purple
                type.Icon = "keep.png";
                break;
            case "large house":
                type.Color = "#8B4513"; // Saddle Brown
                type.Icon = "large house.png";
                break;
            case "log cabin":
                type.Color = "#654321"; // Dark Brown
                type.Icon = "log cabin.png";
                break;
            case "marble patio":
                type.Color = "#F0F8FF"; // Alice Blue
                type.Icon = "marble patio.png";
                break;
            case "marble shop":
                type.Color = "#F5F5DC"; // Beige
                type.Icon = "marble shop.png";
                break;
            case "patio house":
                type.Color = "#DEB887"; // Burlywood
                type.Icon = "patio house.png";
                break;
            case "sandstone patio":
                type.Color = "#F4A460"; // Sandy Brown
                type.Icon = "sandstone patio.png";
                break;
            case "small house":
                type.Color = "#CD853F"; // Peru
                type.Icon = "small house.png";
                break;
            case "small tower":
                type.Color = "#708090"; // Slate Gray
                type.Icon = "small tower.png";
                break;
            case "stone shop":
                type.Color = "#696969"; // Dim Gray
                type.Icon = "stone shop.png";
                break;
            case "tower":
                type.Color = "#778899"; // Light Slate Gray
                type.Icon = "tower.png";
                break;
            case "two story house":
                type.Color = "#8B7355"; // Tan
                type.Icon = "two story house.png";
                break;
            case "villa":
                type.Color = "#FAEBD7"; // Antique White
                type.Icon = "villa.png";
                break;
            // Shrine, ruins and body of water explicitly clear Icon, so they carry a color but no
            // icon file.
            case "shrine":
                type.Color = "#FFFF00"; // Yellow
                type.Icon = string.Empty;
                break;
            case "ruins":
                type.Color = "#808080"; // Gray
                type.Icon = string.Empty;
                break;
            case "body of water":
                type.Color = "#0000FF"; // Blue
                type.Icon = string.Empty;
                break;
            // Names without an exact case land here. Hyphens become spaces, and one pass turns
            // each pair of spaces into one, so "Two-Story Villa" becomes "two story villa"; a run
            // of three spaces only shrinks to two.
            default:
                // Check for common patterns in unknown types using fuzzy matching
                var cleanName = typeName.ToLower().Replace("-", " ").Replace("  ", " ");

                // Checks run in order and the first substring match wins, so specific phrases come
                // before broader ones: "sandstone patio" is caught before "patio house", and
                // "small two story house" takes the two-story branch before the small-house test.
                if (cleanName.Contains("sandstone") && cleanName.Contains("patio"))
                {
                    type.Color = "#F4A460";
                    type.Icon = "sandstone patio.png";
                    // Every substring branch forces tilt on, because no name reaching the default
                    // branch is in tiltScaleTypes, so the earlier step set it false.
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("patio house") || cleanName.Contains("large patio"))
                {
                    type.Color = "#DEB887";
                    type.Icon = "patio house.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("two story") || cleanName.Contains("2 story"))
                {
                    // This color, #8B4513, differs from the #8B7355 used by the exact "two story
                    // house" case, so a name like "2 story house" ends with another shade.
                    type.Color = "#8B4513";
                    type.Icon = "two story house.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("small") && cleanName.Contains("house"))
                {
                    type.Color = "#CD853F";
                    type.Icon = "small house.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("large house"))
                {
                    type.Color = "#8B4513";
                    type.Icon = "large house.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("tent"))
                {
                    // Plain "tent" has no exact case, so it also reaches this branch, ending with
                    // tent.png, tilt on and the 2.0 minimum zoom from twoTileTypes.
                    type.Color = "#8B4513";
                    type.Icon = "tent.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("tower"))
                {
                    // Any name containing "tower" that the earlier tests missed, such as "watch
                    // tower", ends here with the tower icon.
                    type.Color = "#778899";
                    type.Icon = "tower.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("keep"))
                {
                    type.Color = "#800080";
                    type.Icon = "keep.png";
                    type.IconTiltsAndScales = true;
                }
                else if (cleanName.Contains("castle") || cleanName.Contains("fortress"))
                {
                    // Both the castle and the fortress substrings map to fortress.png, while the
                    // exact "castle" case uses castle.png.
                    type.Color = "#800080";
                    type.Icon = "fortress.png";
                    type.IconTiltsAndScales = true;
                }
                else
                {
                    // Unmatched names end white with no icon; "teleporter" and "graveyard", for
                    // example, reach here yet keep the 0.5 minimum zoom they got from
                    // halfTileTypes.
                    type.Color = "#FFFFFF";
                    type.Icon = string.Empty;
                }
                break;
            }
            
            // Each call returns a fresh instance, so callers can change its properties without
            // affecting the types of other markers.
            return type;
        }
    }
}
