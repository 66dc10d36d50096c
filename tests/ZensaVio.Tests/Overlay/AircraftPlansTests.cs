using ZensaVio.Overlay;

namespace ZensaVio.Tests.Overlay;

/// <summary>
/// The aircraft plans the moving map draws, as the embedded set holds them. A plan itself carries WPF
/// geometry, so For, Extent and Draw are not run here.
/// </summary>
public class AircraftPlansTests
{
    [Fact]
    public void Every_type_and_family_in_the_embedded_set_names_a_plan()
    {
        Assert.Equal(AircraftPlans.Types["A320"], AircraftPlans.Kinds["airliner"]);
        Assert.NotEqual(AircraftPlans.Kinds["heli"], AircraftPlans.Kinds["single"]);
        Assert.All(AircraftPlans.Types.Values.Concat(AircraftPlans.Kinds.Values), id => Assert.Contains(id, AircraftPlans.Ids));
    }
}
