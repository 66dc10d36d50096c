using System.Globalization;
using System.Text.Json;

namespace ZensaVio.Health;

/// <summary>
/// Why a stutter happened, and what to do about it.
///
/// The report has always listed the numbers that bracket a stutter, and left
/// the reader to connect them. This connects them: the same facts, picked in a
/// fixed order, say what was full or flat out at the time. The order is the
/// point: a video memory squeeze makes the frame waiting for the graphics card
/// and the disk look busy as well, so asking those last keeps it straight.
/// </summary>
public static class StutterAdvice
{
    /// <summary>Video memory at or above this share of the sim's target counts as full.</summary>
    public const double VideoFullShare = 0.95;

    /// <summary>PC memory at or above this share of the total counts as full.</summary>
    public const double PcFullShare = 0.92;

    /// <summary>The graphics card at or above this busy percent is flat out.</summary>
    public const double GpuFlatOut = 95.0;

    /// <summary>Below this busy percent, a frame past the cap means waiting, not working.</summary>
    public const double GpuWaiting = 70.0;

    /// <summary>How long after entering the aircraft a stutter still counts as load-in, ms.</summary>
    public const long LoadWindowMs = 15_000;

    /// <summary>How long after a view change a stutter still counts as it, ms.</summary>
    public const long ViewWindowMs = 3_000;

    /// <summary>Added aircraft or vehicles at or above this count as fresh traffic.</summary>
    public const int TrafficSome = 3;

    /// <summary>Scenery read at or above this many bytes, just before, is worth saying.</summary>
    public const long DiskWorthSaying = 50L * 1024 * 1024;

    /// <summary>The sim's busiest thread at or above this percent is flat out.</summary>
    public const double ThreadFlatOut = 90.0;

    /// <summary>Spill at or above this many GB above the recorded baseline is worth saying.</summary>
    public const double SpillGb = 1.0;

    /// <summary>A download at or above this MB a second is worth saying.</summary>
    public const double StreamingMBps = 5.0;

    /// <summary>Below this height a download is scenery arriving, not the world being built.</summary>
    public const double StreamingBelowFt = 10_000.0;

    /// <summary>
    /// A negative age means the event never happened (callers pass -1), so it never counts as
    /// within the window; the window's own edge still counts.
    /// </summary>
    static bool Within(long ago, long window) => ago >= 0 && ago <= window;

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on every machine, and "0.#" drops a trailing
    /// zero: 7.0 prints "7", 7.46 prints "7.5".
    /// </summary>
    static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>What can be said about a stutter from what was happening at the time.</summary>
    public static StutterWhy Why(StutterFacts f)
    {
        // The sim in its menus and loading screens. The counters there are zero,
        // so dividing them by the limit they have not filled yet says nothing.
        if (InMenus(f.Camera))
            return new(StutterCause.LoadIn, "Sim loading",
                "The sim was loading, in its menus or a loading screen.");
        // Loading always stutters, and the rate counters come back too high
        // right after it, so say what the load is. The video memory share
        // below never reaches the wrong reason: VRAM only overshoots itself
        // once it is already full, and by then 15 seconds have passed.
        if (Within(f.EnteredAgoMs, LoadWindowMs))
            return new(StutterCause.LoadIn, "Load-in",
                "The sim was loading as you came into the aircraft.");
        // The load checks run in this order, so when two windows overlap, entering the aircraft
        // wins over a new aircraft, and a move wins over slewing.
        if (Within(f.NewAircraftAgoMs, LoadWindowMs))
            return new(StutterCause.NewAircraft, "New aircraft",
                "The sim was loading a new aircraft.");
        // Moved and slewing share one cause, so they rank as one line and give one piece of
        // advice; only the wording differs.
        if (Within(f.MovedAgoMs, LoadWindowMs))
            return new(StutterCause.Moved, "Moved",
                "The aircraft had just been moved (a teleport, a slew or a new position), so the sim loaded the new place.");
        // Slewing uses the 15 second load window too, not the shorter view window.
        if (Within(f.SlewAgoMs, LoadWindowMs))
            return new(StutterCause.Moved, "Slewing",
                "You were slewing, so the sim was loading the scenery as you moved through it.");

        // A new view makes the sim draw it, and load what it needs:
        // the outside of the aircraft, the scenery behind you. Its
        // own menus (camera 11, 12, 16, 30, 32, 35) are not a view change.
        if (Within(f.ViewAgoMs, ViewWindowMs))
            return new(StutterCause.ViewChange, "View change",
                "The view had just changed, and the sim loads the view you switch to.");

        // An add-on whose scripts were failing, while the stutter
        // ran: likely what crowded the event queue.
        if (f.AddonError.Length > 0)
            return new(StutterCause.AddonError,
                $"Add-on error: {f.AddonError}",
                $"{f.AddonError} had a script error in the sim's screens at the same moment.");

        // Memory full. A squeeze makes the frame waiting for the
        // graphics card and the disk look busy as well, so ask first.
        if (double.IsFinite(f.VideoGb) && double.IsFinite(f.VideoBudgetGb) &&
            f.VideoBudgetGb > 0 && f.VideoGb >= f.VideoBudgetGb * VideoFullShare)
            return new(StutterCause.VideoMemory, "Video memory full",
                $"Video memory was full: {N(f.VideoGb)} of the sim's {N(f.VideoBudgetGb)} GB.");
        // Video memory above the recorded baseline, with the card's memory
        // full too, is spill: textures in the PC's own memory, slower to
        // fetch. The card's memory full on its own is the branch above.
        if (double.IsFinite(f.SharedVideoGb))
        {
            // With no recorded baseline, all of the shared memory counts as spill.
            var baseShare = double.IsFinite(f.SharedBaseGb) ? f.SharedBaseGb : 0;
            // Spill needs two things: at least 1 GB over the baseline, and the card at 85% of its
            // target. With a 10 GB target that is 8.5 GB in use, so a card with room to spare is
            // never called full because of shared memory alone.
            if (f.SharedVideoGb - baseShare >= SpillGb && double.IsFinite(f.VideoGb) &&
                double.IsFinite(f.VideoBudgetGb) && f.VideoBudgetGb > 0 &&
                f.VideoGb >= f.VideoBudgetGb * 0.85)
                return new(StutterCause.VideoMemory, "Video memory full",
                    $"Video memory was spilling into the PC's own memory: {N(f.SharedVideoGb)} GB of it, with the card's {N(f.VideoGb)} of {N(f.VideoBudgetGb)} GB in use.");
        }
        // With a 32 GB PC this trips at 29.44 GB in use. A zero or unknown total never trips it.
        if (double.IsFinite(f.PcUsedGb) && double.IsFinite(f.PcGb) &&
            f.PcGb > 0 && f.PcUsedGb >= f.PcGb * PcFullShare)
            return new(StutterCause.PcMemory, "PC memory full",
                $"The PC's memory was nearly full: {N(f.PcUsedGb)} of {N(f.PcGb)} GB in use.");

        // Graphics card flat out.
        if (double.IsFinite(f.GpuPct) && f.GpuPct >= GpuFlatOut)
            return new(StutterCause.GraphicsCard, "Graphics card flat out",
                "The graphics card was flat out (" + N(f.GpuPct) + "% busy).");

        // The sim's busiest thread flat out, the frame late, and somewhere
        // to send it: fresh traffic in the minute before, or the graphics
        // card waiting on the processor. A late frame that sent neither is
        // loading or background work: Not clear below.
        if (double.IsFinite(f.BusiestThreadPct) && f.BusiestThreadPct >= ThreadFlatOut)
        {
            // Below three added aircraft or vehicles, traffic is not blamed, and the thread's own
            // work is named instead.
            if (f.TrafficAdded < TrafficSome)
                return new(StutterCause.Processor, "Processor side",
                    "The sim's busiest thread was flat out (" + N(f.BusiestThreadPct)
                    + "% of a core): its own work on the processor held the frame up.");
            return new(StutterCause.Traffic, "Traffic loading",
                $"The sim had just added {f.TrafficAdded} aircraft or vehicles, with its busiest thread flat out ({N(f.BusiestThreadPct)}% of a core).");
        }
        // The frame counts as past the cap when the rate before the stutter was at 90% of the cap
        // or more: with a 60 fps cap, 54 fps or better. No cap, or a cap of zero, means it is
        // never past.
        var framePast = double.IsFinite(f.FrameCap) && f.FrameCap > 0 &&
                        double.IsFinite(f.FpsBefore) && f.FpsBefore >= f.FrameCap * 0.9;
        // Waiting is only asked when the frame was not past the cap, so a capped sim idling its
        // graphics card is not read as the processor holding it up.
        var waiting = !framePast && double.IsFinite(f.GpuPct) && f.GpuPct < GpuWaiting;
        // Traffic after a capped frame is named without the graphics card's busy percent, since
        // that percent was not the reason here.
        if ((waiting || framePast) && f.TrafficAdded >= TrafficSome)
            return new(StutterCause.Traffic, "Traffic loading",
                waiting
                    ? $"The sim had just added {f.TrafficAdded} aircraft or vehicles, with the graphics card waiting ({N(f.GpuPct)}% busy)."
                    : $"The sim had just added {f.TrafficAdded} aircraft or vehicles.");

        // The graphics card waiting and nothing loaded: the processor's
        // side held the frame up.
        if (waiting)
            return new(StutterCause.Processor, "Processor side",
                "The graphics card was waiting (" + N(f.GpuPct)
                + "% busy): the sim's own work on the processor held the frame up.");

        // The sim reading from disk, when nothing else stands out. One
        // reading cannot prove the disk slow: it shows the reads, and
        // what else was added.
        if (f.DiskReadBytes >= DiskWorthSaying)
            return new(StutterCause.Disk, "Scenery from disk",
                $"The sim was reading scenery from disk: {f.DiskReadBytes / 1048576.0:N0} MB just before.");

        // Downloading at the same time, and only low and right down over
        // real scenery: scenery is arriving, not the world being built.
        if (double.IsFinite(f.NetMBps) && f.NetMBps >= StreamingMBps &&
            (!double.IsFinite(f.AglFt) || f.AglFt < StreamingBelowFt))
            return new(StutterCause.Streaming, "Scenery streaming",
                "The PC was downloading at " + N(f.NetMBps)
                + " MB a second: the sim streaming scenery.");

        // This is the only way to get None from a real set of facts; For gives it the empty advice
        // and marks it as nothing to change.
        return new(StutterCause.None, "Not clear", "Nothing ZENSAVIO measured stood out.");
    }

    /// <summary>
    /// These camera numbers are the sim's menus and loading screens. The view change window above
    /// leaves them out.
    /// </summary>
    static bool InMenus(int camera) => camera is 11 or 12 or 16 or 30 or 32 or 35;

    /// <summary>The one thing a cause lets you change, in ZENSAVIO's words.</summary>
    public static Suggestion For(StutterCause c) => c switch
    {
        StutterCause.VideoMemory => new(c, "Video memory was full",
            "Every texture the sim shows is held in your graphics card's own memory. Each step up in texture resolution doubles a texture's width and height, so it takes four times the room. When that memory is full, the sim has to throw textures out and fetch them again from the PC while you fly, and the frame waits for it. Terrain detail and pre-caching keep more of the ground loaded, which fills it too.",
            "One of these in the sim's Graphics settings: Texture resolution a step lower; Terrain level of detail lower; Off-screen terrain pre-caching lower.", false),
        StutterCause.PcMemory => new(c, "The PC's memory was nearly full",
            "When the PC's memory is full, Windows moves whatever was used least to the disk and fetches it back when it's needed, which is many times slower than memory. The sim keeps scenery and aircraft in memory as you fly, and every program left open takes its share of the same memory.",
            "Close programs you don't need while you fly (browsers with many tabs are often the biggest), and leave Windows' page file on and system managed.", false),
        StutterCause.GraphicsCard => new(c, "The graphics card was flat out",
            "Every frame, the graphics card draws everything on screen at your resolution. Running flat out, it has no room left, so a busy moment (a city, thick cloud, a sunset through the windscreen) makes it miss a frame. DLSS and FSR draw fewer pixels and fill the rest in, and clouds and shadows are among the heaviest things it draws.",
            "One of these in the sim's settings: DLSS or FSR a step towards Performance (or render scaling lower); Clouds a step lower; Shadows a step lower. Frame generation helps here too, if your card has it.", false),
        StutterCause.Traffic => new(c, "Traffic was loading",
            "Each aircraft or vehicle the sim adds is a whole model with its textures, loaded into memory and then worked out on the processor every frame. Multiplayer aircraft are full aircraft, often in their own liveries. Fewer of them, and at lower quality, means less to load and less to work out, which leaves more memory and processor time for the rest of the sim.",
            "Aircraft traffic quantity and Airport services quantity lower in the sim's Graphics settings, or Multiplayer traffic quantity and quality lower.", false),
        StutterCause.Processor => new(c, "The processor's side held it up",
            "Before the graphics card can draw a frame, the sim works out the world on the processor: what's in view and at what detail, every aircraft and vehicle, the weather. Here the graphics card was waiting for it, so graphics settings won't help much. Level of detail decides how far out the sim keeps things in full detail, so lowering it, and the amount of traffic, gives the processor less to do each frame.",
            "Terrain and Objects level of detail lower, Buildings and Trees a step lower, and AI and multiplayer traffic lower.", false),
        StutterCause.Disk => new(c, "Scenery was loading from disk",
            "The sim streams scenery from your drive as you fly. When it has to wait for the drive, the frame waits too. Photogrammetry cities and detailed airports are the biggest reads.",
            "If the sim is on a hard disk or a slow SSD, a faster drive (an NVMe SSD) helps most. Over big cities, Photogrammetry off cuts how much it reads.", false),
        StutterCause.Streaming => new(c, "Scenery was streaming in",
            "Over cities and detailed areas the sim downloads its scenery as you fly. When a piece isn't there in time, the frame waits for it. A rolling cache keeps what you've flown over before on your own drive, so the same places come from disk next time instead of the internet.",
            "In the sim's Data settings: Rolling cache on, on a fast drive, with plenty of room. Photogrammetry off over big cities cuts the download most.", false),
        StutterCause.AddonError => new(c, "An add-on had script errors",
            "An add-on whose scripts are failing is out of step with this version of the sim or with another add-on, and failing code often keeps trying, and failing, while you fly.",
            "Check for an update of that add-on, or turn it off for one flight and compare the stutters.", false),
        StutterCause.LoadIn => new(c, "Loading into the aircraft",
            "The sim loads the aircraft and the scenery around it as you come in; a short pause while it does is normal.", "Nothing to change.", true),
        StutterCause.NewAircraft => new(c, "A new aircraft loading",
            "The sim loads the aircraft's model, textures and systems; a short pause while it does is normal.", "Nothing to change.", true),
        StutterCause.Moved => new(c, "The aircraft was moved or slewed",
            "After a teleport, or while slewing, the sim loads the scenery at the new place; a short pause while it does is normal.", "Nothing to change.", true),
        StutterCause.ViewChange => new(c, "A view change",
            "The sim loads the view you switch to (the outside of the aircraft, the scenery behind you); a short pause while it does is normal.",
            "Nothing to change unless they bother you.", true),
        _ => new(c, "Nothing ZENSAVIO measured stood out", "", "", true),
    };

    /// <summary>What ended the flight, worked out from the last of the readings.</summary>
    public static StutterWhy AtTheEnd(IReadOnlyList<StutterHistory.Reading> last, double frameCap)
    {
        // With no readings there is nothing to take a maximum of, so the answer is made here and
        // Why is never called.
        if (last.Count == 0)
            return new(StutterCause.None, "Not clear", "ZENSAVIO had no readings from the end.");
        // The last 12 readings, or all of them when there are fewer. Each measure takes its worst
        // value over that stretch, so one quiet final reading does not hide a full memory a little
        // earlier.
        var minute = last.Skip(Math.Max(0, last.Count - 12)).ToList();
        // The totals and budgets come from the last reading alone, because they are limits rather
        // than loads. The frame rate does too, so the check against the frame cap sees the end of
        // the flight.
        var end = minute[^1];
        double Max(Func<StutterHistory.Reading, double> f)
        {
            // Unknown (NaN) readings are dropped. A measure that was never known stays NaN, which
            // every check in Why treats as not measured.
            var all = minute.Select(f).Where(double.IsFinite).ToList();
            // An empty list has no maximum, so NaN stands for "not measured" here.
            return all.Count == 0 ? double.NaN : all.Max();
        }
        // All event ages are -1, so none of the load, move or view windows can match. Traffic,
        // disk, add-on and camera are zero or empty, so the answer can only come from memory,
        // graphics card, processor or downloads.
        return Why(new(Max(x => x.VideoGb), end.VideoBudgetGb, Max(x => x.GpuPct),
            Max(x => x.PcUsedGb), end.PcGb, -1L, -1L, -1L, -1L, 0, 0L, "",
            end.Fps, frameCap, Max(x => x.BusiestPct), Max(x => x.SharedGb), double.NaN,
            Max(x => x.NetMBps), double.NaN, double.NaN, double.NaN, double.NaN,
            -1, "", null, -1L, double.NaN));
    }

    /// <summary>
    /// Guesses and checks, in order, grouped: two causes with the same one to do (or not to change) are one line with the times added up.
    /// </summary>
    public static List<(Suggestion suggestion, int count)> Rank(IEnumerable<StutterCause> causes) =>
        [.. from cause in causes
           group cause by cause into g
           select (For(g.Key), g.Count()) into x
           orderby x.Item2 descending, x.Item1.NothingToChange, (int)x.Item1.Cause
           select x];
}
