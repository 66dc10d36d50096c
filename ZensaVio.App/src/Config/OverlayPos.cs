using System.Text.Json.Serialization;
namespace ZensaVio.App.Config;

/// <summary>
/// The overlay's remembered top-left corner, in screen pixels.
/// </summary>
public sealed class OverlayPos
{
    /// <summary>
    /// Fixed lowercase names keep the JSON keys "x" and "y" whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
}
