using ZensaVio.Overlay;

namespace ZensaVio.Tests.Overlay;

/// <summary>The route strip's hover: which pilot's name the pointer is on.</summary>
public class RouteStripTests
{
    private static RouteDot Dot(string name, double pct, int z = 1, bool you = false) =>
        new(name, pct, "peer", false, you, z, false);

    [Fact]
    public void The_pointer_on_the_line_names_the_nearest_dot_within_reach()
    {
        // A 400 x 50 strip: the line at y 17, SAM at x 100, MIKE at x 200.
        var dots = new[] { Dot("SAM", 25), Dot("MIKE", 50) };
        Assert.Equal("MIKE", DotHover.NameAt(dots, 400, 50, 195, 20));
        Assert.Null(DotHover.NameAt(dots, 400, 50, 150, 17));
        // Off the line's band nothing is named, even straight over a dot.
        Assert.Null(DotHover.NameAt(dots, 400, 50, 200, 40));
    }

    [Fact]
    public void Dots_on_top_win_and_edge_dots_are_hit_where_they_are_drawn()
    {
        // Dots in one place: the one drawn on top is named, the higher layer, and of one layer your own.
        Assert.Equal("SAM", DotHover.NameAt([Dot("YOU", 50, 1, you: true), Dot("SAM", 50, 2)], 400, 50, 200, 17));
        Assert.Equal("YOU", DotHover.NameAt([Dot("YOU", 50, 2, you: true), Dot("SAM", 50, 2)], 400, 50, 200, 17));
        // A dot at 0 % is drawn at 1 % of the width, 4 px in.
        Assert.Equal("LEAD", DotHover.NameAt([Dot("LEAD", 0)], 400, 50, 14, 17));
        Assert.Null(DotHover.NameAt([], 400, 50, 14, 17));
    }
}
