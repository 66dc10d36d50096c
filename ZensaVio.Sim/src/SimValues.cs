/*
 * Bit flags naming groups of sim values, combined with bitwise OR.
 */
namespace ZensaVio.Sim;

[Flags]
public enum SimValues
{
    /// <summary>
    /// Zero, so no group's bit is set.
    /// </summary>
    None = 0,
    Flight = 1 << 0,
    Bugs = 1 << 1,
    Outside = 1 << 2,
    Approach = 1 << 3,
    Route = 1 << 4,
    Radios = 1 << 5,
    Weather = 1 << 6,
    Names = 1 << 7,
    Throttle = 1 << 8,
    FlapsTrim = 1 << 9,
    Fuel = 1 << 10,
    Gear = 1 << 11,
    Autopilot = 1 << 12,
    Lights = 1 << 13,
    Engines = 1 << 14,
    EngineHealth = 1 << 15,
    Electrics = 1 << 16,
    Cabin = 1 << 17,
    AntiIce = 1 << 18,
    Weight = 1 << 19,
    Controls = 1 << 20,
    Date = 1 << 21,
    Running = 1 << 22,
    Fair = 1 << 23,
    /// <summary>
    /// (1 &lt;&lt; 24) - 1 sets bits 0 through 23, every group from Flight to Fair; Slow, at bit
    /// 30, stays outside All.
    /// </summary>
    All = (1 << 24) - 1,
    Slow = 1 << 30,
}
