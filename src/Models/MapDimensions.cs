/*
 * Width and height per map number, for keys 0 to 5; looking up any other key throws.
 */
namespace UOAMClient.Models
{
    public static class MapDimensions
    {
        public static readonly Dictionary<int, (int Width, int Height)> Dimensions = new()
        {
            { 0, (7168, 4096) },
            { 1, (7168, 4096) },
            { 2, (2304, 1600) },
            { 3, (2560, 2048) },
            { 4, (1448, 1448) },
            { 5, (1280, 4096) }
        };
    }
}
