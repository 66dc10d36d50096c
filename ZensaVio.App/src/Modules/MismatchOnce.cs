using ZensaVio.Debrief;

namespace ZensaVio.App.Modules;

/// "Your plan is an A320 from EDDM; you're in a B752 at KSED": said once per
/// loaded flight, a short while after the world is entered, not on load.
///
/// When the first look finds the aircraft airborne, it only notes where and
/// what it is, and waits for a landing before it may say anything.
public sealed class MismatchOnce
{
    /// Time from entering the world to the look.
    public static readonly TimeSpan AfterEntering = TimeSpan.FromSeconds(15);
    /// On the ground within this of where the last look was made, with the same
    /// aircraft, counts as the same place.
    public const double SamePlaceNm = 3;

    /// <summary>
    /// MaxValue means no look is due; Due clears it after each look, so one entering gives at most
    /// one look.
    /// </summary>
    private DateTime _due = DateTime.MaxValue;
    /// The place and aircraft of the last look, and whether a touchdown has
    /// happened since.
    private (double Lat, double Lon, string Type)? _looked;
    private bool _airborne, _landedSince;

    /// The world was entered: the look is due AfterEntering from now.
    public void Entered(DateTime now) => _due = now + AfterEntering;

    /// The world was left: no look is due.
    public void Left() => _due = DateTime.MaxValue;

    /// Every tick while a world is loaded, so a landing between looks is seen.
    public void Note(bool onGround)
    {
        // Only a ground tick after an airborne one marks a landing, so sitting on the ground never
        // counts.
        if (!onGround) _airborne = true;
        else if (_airborne) { _airborne = false; _landedSince = true; }
    }

    /// Whether to say it now. Once due, it says it unless nothing has changed
    /// since the last look: no landing since, and either airborne, or on the
    /// ground within SamePlaceNm of it in the same aircraft.
    public bool Due(DateTime now, double lat, double lon, bool onGround, string? flownType)
    {
        if (now < _due) return false;
        _due = DateTime.MaxValue;
        var type = (flownType ?? "").Trim().ToUpperInvariant();
        if (!onGround)
        {
            // A first look made airborne only records the position and type and waits for a later
            // landing.
            if (_looked == null) { _looked = (lat, lon, type); _landedSince = false; return false; }
        }
        if (_looked is { } l)
        {
            if (!_landedSince)
            {
                // No landing since the last look: airborne, or still in the same
                // place and aircraft, is nothing new.
                if (!onGround) return false;
                // A different type in the same place counts as new and is said.
                if (Geo.Nm(l.Lat, l.Lon, lat, lon) <= SamePlaceNm && l.Type == type) return false;
            }
        }
        // Every look that speaks becomes the reference for the next one.
        _looked = (lat, lon, type);
        _landedSince = false;
        return true;
    }
}
