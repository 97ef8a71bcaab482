/*
 * Holds one map cell: tile ID, signed Z and color.
 */
namespace UOAMClient.Models
{
    public struct MapCell
    {
        public ushort TileID { get; set; }
        public sbyte Z { get; set; }
        public uint Color { get; set; }
    }
}
