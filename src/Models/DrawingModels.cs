/*
 * Data types for map drawings. A document holds an ordered list of layers, and each layer maps
 * tile coordinates to 256x256 pixel buffers with 4 bytes per pixel. The tile dictionary and the
 * active-layer lookup are marked JsonIgnore, so the document and its layers serialize only their
 * metadata. DrawingManifest and DrawingLayerManifest carry that same metadata, with each layer's
 * tiles listed as strings. Fill plans carry a point list plus a confirmation flag, and placements
 * carry a bitmap with a centre, size and angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace UOAMClient.Models
{
    public readonly record struct DrawingTileKey(int X, int Y)
    {
        /// <summary>
        /// Produces the X_Y text form: for example, (3, -1) becomes "3_-1".
        /// </summary>
        public override string ToString() => $"{X}_{Y}";
    }

    public sealed class DrawingTile
    {
        public const int Size = 256;
        public const int BytesPerPixel = 4;
        /// <summary>
        /// 256 * 256 * 4 = 262144 bytes per tile.
        /// </summary>
        public const int ByteLength = Size * Size * BytesPerPixel;

        public byte[] Pixels { get; }

        public DrawingTile()
        {
            Pixels = new byte[ByteLength];
        }

        public DrawingTile(byte[] pixels)
        {
            // Rejects any buffer of the wrong size, so every tile's Pixels has exactly ByteLength
            // bytes.
            if (pixels.Length != ByteLength)
            {
                throw new ArgumentException($"Drawing tiles must contain exactly {ByteLength} bytes.", nameof(pixels));
            }

            // Keeps the caller's array rather than a copy, so later writes to that array change
            // this tile.
            Pixels = pixels;
        }

        public bool IsEmpty()
        {
            // Starts at index 3 and steps by 4, so only the fourth byte of each pixel is tested. A
            // tile counts as empty when all of those bytes are 0, whatever the other bytes hold.
            for (var i = 3; i < Pixels.Length; i += BytesPerPixel)
            {
                if (Pixels[i] != 0)
                {
                    return false;
                }
            }

            return true;
        }

        public DrawingTile Clone()
        {
            // Copies the pixel array, so edits to the clone leave this tile unchanged.
            return new DrawingTile((byte[])Pixels.Clone());
        }
    }

    public sealed class DrawingLayer
    {
        /// <summary>
        /// True for a layer with no tiles and also for one whose tiles are all empty, so this scans
        /// every tile.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Tiles.Count == 0 || Tiles.Values.All(tile => tile.IsEmpty());

        [JsonIgnore]
        public Dictionary<DrawingTileKey, DrawingTile> Tiles { get; } = new();

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Layer";
        public bool IsVisible { get; set; } = true;
    }

    public sealed class DrawingDocument
    {
        public const int CurrentFormatVersion = 1;

        public int FormatVersion { get; set; } = CurrentFormatVersion;
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "My Map Drawings";
        public int MapFacet { get; set; }
        /// <summary>
        /// New documents take their size from entry 0 of MapDimensions until MapWidth and MapHeight
        /// are set.
        /// </summary>
        public int MapWidth { get; set; } = MapDimensions.Dimensions[0].Width;
        public int MapHeight { get; set; } = MapDimensions.Dimensions[0].Height;
        public List<DrawingLayer> Layers { get; set; } = new();
        public Guid ActiveLayerId { get; set; }

        [JsonIgnore]
        public DrawingLayer? ActiveLayer => Layers.FirstOrDefault(layer => layer.Id == ActiveLayerId);
    }

    public sealed class DrawingManifest
    {
        public int FormatVersion { get; set; } = DrawingDocument.CurrentFormatVersion;
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int MapFacet { get; set; }
        public int MapWidth { get; set; }
        public int MapHeight { get; set; }
        public Guid ActiveLayerId { get; set; }
        public List<DrawingLayerManifest> Layers { get; set; } = new();
    }

    public sealed class DrawingLayerManifest
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsVisible { get; set; }
        public List<string> Tiles { get; set; } = new();
    }

    public readonly record struct DrawingFillPoint(int X, int Y);

    public sealed class DrawingFillPlan
    {
        public IReadOnlyList<DrawingFillPoint> Points { get; init; } = Array.Empty<DrawingFillPoint>();
        public bool ExceedsConfirmationThreshold { get; init; }
    }

    public sealed class DrawingPlacement
    {
        public BitmapSource? Bitmap { get; init; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Angle { get; set; }
    }
}
