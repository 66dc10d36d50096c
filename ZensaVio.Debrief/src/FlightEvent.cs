namespace ZensaVio.Debrief;

/// <summary>
/// One line of a flight's phase journal: when it happened, what kind of moment it was
/// (offBlocks, takeoff, toc, step, tod, landing, touchAndGo, onBlocks, visited, joined, resumed,
/// ended, group, mark) and the words shown for it. Saved inside the flight file.
/// </summary>
public sealed class FlightEvent
{
    public DateTime At { get; set; }
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>The altitude at that moment, in feet; null when it was not known.</summary>
    public double? AltFt { get; set; }
}
