/*
 * Holds one player's serial, name, X, Y and Z position, map number and last update value, plus
 * font and color strings.
 */
using System.Windows;

namespace UOAMClient.Models
{
    public class UOAMPlayer
    {
        public uint Serial { get; set; }
        public string Name { get; set; } = string.Empty;
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Map { get; set; }
        public long LastUpdate { get; set; }
        public string Font { get; set; } = "Arial";
        public string Color { get; set; } = "003B";
        
    }
}
