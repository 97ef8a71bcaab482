using UOAMClient.Services;
using Xunit;

namespace UOAMClient.Tests;

/// <summary>
/// Map loading on a tiny game data folder: a 7168 x 8 map, one block row.
/// </summary>
public class MapLoaderServiceTests : IDisposable
{
    private const int Width = 7168, Height = 8, Blocks = Width / 8;
    private const ushort GrassTile = 3, RockStatic = 5;
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "uoam-map-" + Guid.NewGuid().ToString("N"));
    private readonly string _cacheFolder = Path.Combine(AppContext.BaseDirectory, "Data", "Cache");

    public MapLoaderServiceTests()
    {
        Directory.CreateDirectory(_dataFolder);
        Directory.CreateDirectory(_cacheFolder);
        DeleteCache();

        // Radar colours: terrain ids from 0, statics from 0x4000. 0x7C00 and 0x001F are the two
        // ends of the 15-bit colour.
        var radar = new ushort[0x4000 + 16];
        radar[GrassTile] = 0x7C00;
        radar[0x4000 + RockStatic] = 0x001F;
        File.WriteAllBytes(Path.Combine(_dataFolder, "radarcol.mul"), radar.SelectMany(BitConverter.GetBytes).ToArray());

        WriteMap(GrassTile);

        // Block 1 (x 8-15) holds one static at its tile (2, 3); every other block has none.
        using (var index = new BinaryWriter(File.Create(Path.Combine(_dataFolder, "staidx0.mul"))))
        {
            for (int block = 0; block < Blocks; block++)
            {
                index.Write(block == 1 ? 0 : -1);
                index.Write(block == 1 ? 7 : 0);
                index.Write(0);
            }
        }
        using (var statics = new BinaryWriter(File.Create(Path.Combine(_dataFolder, "statics0.mul"))))
        {
            statics.Write(RockStatic);
            statics.Write((byte)2);
            statics.Write((byte)3);
            statics.Write((sbyte)5);
            statics.Write((ushort)0);
        }
    }

    public void Dispose()
    {
        DeleteCache();
        Directory.Delete(_dataFolder, true);
    }

    private void DeleteCache()
    {
        foreach (var file in new[] { "map0.cache", "map0.bin" })
            File.Delete(Path.Combine(_cacheFolder, file));
    }

    /// <summary>
    /// Every block: a 4-byte header, then 64 tiles of id and height.
    /// </summary>
    private void WriteMap(ushort tile)
    {
        using var map = new BinaryWriter(File.Create(Path.Combine(_dataFolder, "map0.mul")));
        for (int block = 0; block < Blocks; block++)
        {
            map.Write(0);
            for (int i = 0; i < 64; i++)
            {
                map.Write(tile);
                map.Write((sbyte)0);
            }
        }
    }

    private async Task<uint[]> LoadImageAsync()
    {
        var loader = new MapLoaderService(_dataFolder);
        try
        {
            Assert.True(await loader.InitializeAsync());
            return loader.LoadFullMapImage(0);
        }
        finally
        {
            loader.Dispose();
        }
    }

    [Fact]
    public async Task MapImageComesFromRadarColoursWithStaticsOverTerrainAndIsCached()
    {
        var image = await LoadImageAsync();

        Assert.Equal(Width * Height, image.Length);
        // 0x7C00 fills the low byte, the R of the renderer's pixels, fully opaque.
        Assert.Equal(0xFF0000FFu, image[0]);
        Assert.Equal(0xFF0000FFu, image[3 * Width + 9]);
        Assert.Equal(0xFFFF0000u, image[3 * Width + 10]);

        // New terrain with the old timestamp: the cache still answers with the first image.
        var mapPath = Path.Combine(_dataFolder, "map0.mul");
        var written = File.GetLastWriteTimeUtc(mapPath);
        WriteMap(0);
        File.SetLastWriteTimeUtc(mapPath, written);

        Assert.Equal(image, await LoadImageAsync());
    }
}
