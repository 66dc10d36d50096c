using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ZensaVio.Overlay;

public sealed partial class RaceTickerWindow
{
    /// <summary>
    /// One horse in the line: its place, its name (in the accent when it is you), its figure in its
    /// state's colour, and its running clock, which Step keeps ticking through <paramref name="clocks"/>.
    /// </summary>
    private static UIElement Entry(TickerEntry e, int index, DateTime now, List<(TextBlock, int)> clocks)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(Theme.Text(e.Place.ToString(CultureInfo.InvariantCulture), Theme.Mono, 13,
            Theme.Brush(Theme.Bone, .45), FontWeights.Medium));
        var name = Theme.Text(e.Name.ToUpperInvariant(), Theme.Display, 18, e.IsYou ? Theme.Brush(Theme.Teal) : BoneB, FontWeights.Bold);
        name.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(name);
        if (e.Figure.Length > 0)
        {
            var figure = Theme.Text(e.Figure, Theme.Mono, 14, Theme.Brush(ToneOf(e.State)), FontWeights.Medium);
            figure.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(figure);
        }
        if (e.RunningFrom is DateTime from)
        {
            // At least as wide as "88:88", so the line keeps still while the seconds change.
            var clock = Theme.Text(Running(now - from), Theme.Mono, 14, BoneB, FontWeights.Medium);
            clock.MinWidth = ClockMin();
            clock.TextAlignment = TextAlignment.Right;
            clock.Margin = new Thickness(10, 0, 0, 0);
            clocks.Add((clock, index));
            row.Children.Add(clock);
        }
        return row;
    }
}
