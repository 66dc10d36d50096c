using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Media;
using ZensaVio.Group;

namespace ZensaVio.App.Modules;

/// <summary>
/// The Group's branding: colours, banner texts and picture, corner options and
/// the publish stamps, as stored in the settings file.
/// </summary>
public sealed class GroupLivery
{
    /// <summary>
    /// Serialized under the short keys given here, so renaming a JSON name loses the stored value
    /// on the next load.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    /// <summary>The base livery colour, <c>#RRGGBB</c>.</summary>
    [JsonPropertyName("base")]
    public string Base { get; set; } = "#0B1320";

    /// <summary>The foreground/accent colour, <c>#RRGGBB</c>.</summary>
    [JsonPropertyName("accent")]
    public string Accent { get; set; } = "#00E4E6";

    [JsonPropertyName("word")]
    public string Word { get; set; } = "";

    /// <summary>The chosen LONG banner text (top half).</summary>
    [JsonPropertyName("lb")]
    public string Lb { get; set; }

    /// <summary>The chosen LONG banner text (bottom half).</summary>
    [JsonPropertyName("lbB")]
    public string LbB { get; set; }

    /// <summary>A banner picture, carried here so the stream can draw it.</summary>
    [JsonPropertyName("bannerPic")]
    public string BannerPic { get; set; }

    /// <summary>
    /// Defaults to false, unlike FlagCode, so an older file without this key loads with the logo
    /// off.
    /// </summary>
    [JsonPropertyName("logo")]
    public bool Logo { get; set; }

    /// <summary>Whether the "FLAG" mini corner shows the generated flag.</summary>
    [JsonPropertyName("flagCode")]
    public bool FlagCode { get; set; } = true;

    /// <summary>The FLAG mini corner's TOP-edge image switch.</summary>
    [JsonPropertyName("flagPicture")]
    public bool FlagPicture { get; set; }

    /// <summary>The FLAG mini corner's BOTTOM-edge image switch.</summary>
    [JsonPropertyName("flagPictureB")]
    public bool FlagPictureB { get; set; }

    /// <summary>
    /// WHEN the payload was last RECEIVED. Null when never published.
    /// </summary>
    [JsonPropertyName("seen")]
    public DateTime? Seen { get; set; }

    /// <summary>
    /// WHEN the branding itself last CHANGED. Null until the first publish.
    /// </summary>
    [JsonPropertyName("written")]
    public DateTime? Written { get; set; }

    /// <summary>
    /// The recipe fingerprint of the last publish. Empty → not yet published.
    /// </summary>
    [JsonPropertyName("writtenSig")]
    public string WrittenSig { get; set; } = "";

    /// <summary>
    /// The look this recipe draws, for the stream's markers.
    /// <c>null</c> when nothing is set.
    /// </summary>
    public MarkerLook Look =>
        new MarkerLook(Lb, LbB, BannerPic, FlagCode) is { Any: true } look ? look : null;

    /// <summary>
    /// Overwrite from a computed recipe. The stamps <see cref="Seen"/> and
    /// <see cref="Written"/> are left alone.
    /// </summary>
    public void SetLook(MarkerLook look)
    {
        // A null look clears all three banner fields to null, which makes Look return null
        // afterwards.
        Lb = look?.Lb;
        LbB = look?.LbB;
        BannerPic = look?.Banner;
        // A null look, or a look with CodeOn unset, turns the flag back on, so clearing the look
        // never leaves the flag off.
        FlagCode = look?.CodeOn ?? true;   // default ON — only an explicit false carries
    }

    /// <summary>
    /// Takes exactly '#' and six hex digits, in either letter case. A null string, the short "#RGB"
    /// form and an alpha "#AARRGGBB" form all fail.
    /// </summary>
    public static bool IsHex(string s) =>
        s is { Length: 7 }
        && s[0] == '#'
        && s.Skip(1).All(Uri.IsHexDigit);

    /// <summary>
    /// Expects a string that already passes IsHex; it reads fixed pairs from index 1, so "#0B1320"
    /// gives R=0x0B (11), G=0x13 (19), B=0x20 (32). A shorter string makes AsSpan throw, and
    /// non-hex digits make byte.Parse throw.
    /// </summary>
    public static Color ColorOf(string hex) => Color.FromRgb(
        byte.Parse(hex.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber),
        byte.Parse(hex.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber),
        byte.Parse(hex.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber));
}
