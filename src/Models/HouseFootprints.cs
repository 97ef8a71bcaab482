using System;
using System.Collections.Generic;
using System.Linq;

namespace UOAMClient.Models
{
    public static class HouseFootprints
    {
        /// <summary>
        /// Keys are lowercase, and the comparer ignores case anyway. In the contained-key pass the
        /// longest matching key wins; in the word pass the first matching key in enumeration order
        /// wins, so the order of entries can change that result.
        /// </summary>
        public static readonly Dictionary<string, (int Width, int Height)> Footprints = new(StringComparer.OrdinalIgnoreCase)
        {
            // 7x7 small houses
            { "small stone and plaster house", (7, 7) },
            { "small fieldstone house", (7, 7) },
            { "small brick house", (7, 7) },
            { "small brick", (7, 7) },
            { "small field stone house", (7, 7) },
            { "small field stone", (7, 7) },
            { "small marble workshop", (7, 7) },
            { "small stone workshop", (7, 7) },
            { "small wood and plaster house", (7, 7) },
            { "small wood house", (7, 7) },
            { "small wooden house", (7, 7) },
            { "small thatched roof cottage", (7, 7) },
            { "small thatch house", (7, 7) },
            { "small thatch", (7, 7) },
            { "small house", (7, 7) },
            { "small house with patio", (7, 7) },
            { "small stone shop", (7, 7) },
            { "small marble house", (7, 7) },
            { "small glass house", (7, 7) },
            { "blue tent", (7, 7) },
            { "green tent", (7, 7) },
            { "tent", (7, 7) },
            { "marble shop", (7, 7) },
            { "stone shop", (7, 7) },
            { "workshop", (7, 7) },

            // 8x7 small towers
            { "small stone tower", (8, 7) },
            { "small tower", (8, 7) },

            // 11x11 villas, 8x13 cabins
            { "two story villa", (11, 11) },
            { "villa", (11, 11) },
            { "2 story villa", (11, 11) },
            { "2-story villa", (11, 11) },
            { "log cabin", (8, 13) },
            { "cabin", (8, 13) },

            // 12x8 sandstone patio
            { "sandstone patio house", (12, 8) },
            { "sandstone patio", (12, 8) },
            { "sandstone", (12, 8) },

            // 14x14 large houses
            { "large brick house", (14, 14) },
            { "large brick", (14, 14) },
            { "large house", (14, 14) },
            { "two story stone and plaster house", (14, 14) },
            { "two story stone and plaster", (14, 14) },
            { "2 story stone and plaster", (14, 14) },
            { "2-story stone and plaster", (14, 14) },
            { "stone and plaster", (14, 14) },
            { "two story wood and plaster house", (14, 14) },
            { "two story wood and plaster", (14, 14) },
            { "2 story wood and plaster", (14, 14) },
            { "2-story wood and plaster", (14, 14) },
            { "wood and plaster", (14, 14) },
            { "two story house", (14, 14) },
            { "2 story house", (14, 14) },
            { "2-story house", (14, 14) },

            // 15x14 patio houses
            { "large patio house", (15, 14) },
            { "large house with a patio", (15, 14) },
            { "large patio", (15, 14) },
            { "patio house", (15, 14) },
            { "large marble patio house", (15, 14) },
            { "marble house with a patio", (15, 14) },
            { "marble patio house", (15, 14) },
            { "marble patio", (15, 14) },
            { "large marble house", (15, 14) },
            { "sandstone house with patio", (15, 14) },

            // 24x14 large towers
            { "large tower", (24, 14) },
            { "tower", (24, 14) },

            // 24x24 stone keeps
            { "stone keep", (24, 24) },
            { "sandstone keep", (24, 24) },
            { "small stone keep", (24, 24) },
            { "stone keep, small", (24, 24) },
            { "large stone keep", (24, 24) },
            { "stone keep, large", (24, 24) },
            { "keep", (24, 24) },

            // 31x31 castles / fortresses
            { "castle", (31, 31) },
            { "fortress", (31, 31) }
        };

        /// <summary>
        /// Null or empty input returns null. There are three passes: the exact name, then any key
        /// contained in the name, then any key whose space-separated words all appear in the name.
        /// </summary>
        public static (int Width, int Height)? GetFootprint(string? houseName)
        {
            if (string.IsNullOrEmpty(houseName)) return null;
            var lowerName = houseName.ToLowerInvariant();

            if (Footprints.TryGetValue(lowerName, out var exact))
            {
                return exact;
            }

            // Fallback matching: look for a key contained within the name, longest key first
            foreach (var kvp in Footprints.OrderByDescending(pair => pair.Key.Length))
            {
                // For example, "large brick house (east)" contains "large brick house" and yields
                // 14x14. Short keys such as "tower", "keep" or "cabin" match any name that
                // contains them and no longer key.
                if (lowerName.Contains(kvp.Key))
                {
                    return kvp.Value;
                }
            }

            // Check if name contains all words of a key
            foreach (var kvp in Footprints)
            {
                // Words match as substrings, not whole words. For example, "brick house, small"
                // fails the first two passes but contains "small", "brick" and "house", so it
                // yields 7x7.
                var words = kvp.Key.Split(' ');
                if (words.All(word => lowerName.Contains(word)))
                {
                    return kvp.Value;
                }
            }

            return null;
        }
    }
}
