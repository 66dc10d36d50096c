using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

/// <summary>a move another Routine makes partway in, on the clock or when sunset lands</summary>
public sealed class RoutineChange
{
    public string When { get; set; } = "time";     // time | sunset
    public string Time { get; set; } = "21:30";
    /// <summary>
    /// Applies only when When is sunset; a negative value lands before sunset.
    /// </summary>
    public int Offset { get; set; }                // minutes from sunset
    public string To   { get; set; } = "";         // the routine taken over
    /// <summary>
    /// Length of the crossfade into the new routine.
    /// </summary>
    public int Fade    { get; set; } = 20;
}
