namespace ZensaVio.Overlay;

/// <summary>
/// One widget picture.
/// </summary>
public sealed record WidgetShown(string Short, string Label, string Value, string Unit = "",
                                 string Sub = "", string Tone = "");
