using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ZensaVio.Sim;
using Brushes = System.Windows.Media.Brushes;

namespace ZensaVio.Overlay;

/// <summary>
/// A label and its shown value, both kept as text, and the value's unit where it has one.
/// </summary>
public sealed record WidgetRow(string Key, string Value, string Unit = "");
/// <summary>
/// One ranked entry; IsYou marks the user's own row.
/// </summary>
public sealed record WidgetRank(int Rank, string Name, string Value, string Unit, string Tone, bool IsYou);
