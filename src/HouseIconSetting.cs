namespace UOAMClient;

using System.Text.Json.Serialization;

/// <summary>
/// Visual settings for a house/boat icon rendered on the map.
/// Each setting names a base icon and applies display offsets, scale,
/// rotation and skew to it.
/// </summary>
public class HouseIconSetting
{
    /// <summary>Gets or sets the name of the base icon this setting customises.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the horizontal icon offset.</summary>
    public double OffsetX { get; set; }

    /// <summary>Gets or sets the vertical icon offset.</summary>
    public double OffsetY { get; set; }

    /// <summary>Gets or sets the horizontal scale of the drawn icon (1.0 = 100%).</summary>
    public double ScaleX { get; set; } = 1.0;

    /// <summary>Gets or sets the vertical scale of the drawn icon (1.0 = 100%).</summary>
    public double ScaleY { get; set; } = 1.0;

    /// <summary>Gets or sets the horizontal offset of the icon's label.</summary>
    public double LabelOffsetX { get; set; }

    /// <summary>Gets or sets the vertical offset of the icon's label.</summary>
    public double LabelOffsetY { get; set; }

    /// <summary>Gets or sets the rotation.</summary>
    public double Rotation { get; set; }

    /// <summary>Gets or sets the horizontal skew.</summary>
    public double SkewX { get; set; }

    /// <summary>Gets or sets the vertical skew.</summary>
    public double SkewY { get; set; }
}
