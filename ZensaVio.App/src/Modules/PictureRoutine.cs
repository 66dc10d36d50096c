using ZensaVio.Debrief;

namespace ZensaVio.App.Modules;

/// <summary>Places each change at a clock minute, resolving anchored times against the day's sunrise/sunset.</summary>
public static class PictureRoutine
{
    /// <summary>Sunrise and sunset (minutes into the local day) for a position, sampled minute by minute in the given time zone.</summary>
    public static (double? Rise, double? Set) Sun(double lat, double lon, DateTime localDay, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        double? rise = null, set = null;
        double prev = double.NaN;
        var day = localDay.Date;
        // Samples 1441 points so a crossing in the last minute before the next midnight is still
        // caught; the 0.833 shift puts the horizon at apparent altitude zero.
        for (var m = 0; m <= 1440; m++)
        {
            var local = DateTime.SpecifyKind(day.AddMinutes(m), DateTimeKind.Unspecified);
            DateTime utc;
            try { utc = TimeZoneInfo.ConvertTimeToUtc(local, zone); }
            catch (ArgumentException) { continue; }                  // skipped DST minute: nothing to place there
            var alt = LandingScore.SunAltitude(lat, lon, utc) + 0.833; // refraction and solar semidiameter at the horizon
            if (!double.IsNaN(prev))
            {
                // Linear interpolation between the two samples: prev -2, alt 1 at m 400 gives 400
                // - 1/3, about 399.67. Only the first crossing is kept.
                if (prev < 0 && alt >= 0 && rise is null) rise = m - alt / (alt - prev);
                if (prev >= 0 && alt < 0 && set is null) set = m - alt / (alt - prev);
            }
            prev = alt;
        }
        return (rise, set);
    }

    /// <summary>One change with the minute it applies at, in 0–1440, sorted ascending.</summary>
    public sealed record Placed(RoutineChange Change, double Minute);

    /// <summary>Drops changes whose time can't be resolved (no horizon at that position today, or an unreadable time).</summary>
    public static List<Placed> Place(IEnumerable<RoutineChange> changes, double? rise, double? set)
    {
        var placed = new List<Placed>();
        foreach (var c in changes)
        {
            var m = c.When switch
            {
                "sunrise" => rise is { } r ? r + c.Offset : (double?)null,
                "sunset" => set is { } s ? s + c.Offset : (double?)null,
                _ => ParseTime(c.Time)
            };
            // Wraps offsets past either midnight into 0–1440: sunset 1430 + 30 gives 20, sunrise 5
            // - 20 gives 1425.
            if (m is { } minute) placed.Add(new Placed(c, ((minute % 1440) + 1440) % 1440));
        }
        // At relies on this ascending order to find the last change at or before a minute.
        return placed.OrderBy(p => p.Minute).ToList();
    }

    /// <summary>Minute past midnight for an "HH:mm", or null.</summary>
    public static double? ParseTime(string? t)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        var p = t.Trim().Split(':');
        if (p.Length != 2 || !int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var mi) ||
            h is < 0 or > 23 || mi is < 0 or > 59) return null;
        return h * 60.0 + mi;
    }

    /// <summary>The effective change for a minute and the one before it, plus 0–1 progress through the change's fade. Day counts from the earliest change.</summary>
    public static (RoutineChange Effective, RoutineChange Previous, double Fade)? At(IReadOnlyList<Placed> day, double minute)
    {
        if (day.Count == 0) return null;
        var i = day.Count - 1;                       // after the last change: still the night set
        for (var k = 0; k < day.Count; k++) if (day[k].Minute <= minute) i = k;
        // Covers the wrap-around before dawn, so the last change of the day still holds.
        if (day[0].Minute > minute) i = day.Count - 1; // before the first change: the night set again
        var cur = day[i];
        // For the first change the previous one wraps to the last, the one it fades from.
        var prev = day[(i - 1 + day.Count) % day.Count];
        // Wraps so a minute before the change's own minute counts as late in the previous day:
        // change at 1400, minute 30 gives 70.
        var elapsed = ((minute - cur.Minute) % 1440 + 1440) % 1440;
        // A zero or negative fade applies the change at once instead of dividing by it.
        var fade = cur.Change.Fade <= 0 ? 1.0 : Math.Clamp(elapsed / cur.Change.Fade, 0.0, 1.0);
        return (cur.Change, prev.Change, fade);
    }

    /// <summary>The night set, or null for an empty day.</summary>
    public static RoutineChange? Night(IReadOnlyList<Placed> day) => day.Count == 0 ? null : day[^1].Change;
}
