using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZensaVio.App.Modules;

/// <summary>
/// Which look each of the game's four display slots holds, kept between runs;
/// an empty one is free.
/// </summary>
public sealed class LookSlots
{
    public const int Unknown = -1; // not known whether it is shown

    public sealed class Slot
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("look")] public string Look { get; set; } = "";
        [JsonPropertyName("shownPid")] public int ShownPid { get; set; }
        [JsonPropertyName("at")] public DateTime At { get; set; }
    }

    [JsonPropertyName("slots")] public List<Slot> Slots { get; set; } = new();
    public static readonly string[] Names = { "SL1", "SL2", "SL3", "SL4" };

    /// <summary>What a display stands for: its car, and its look as far as it is known.</summary>
    public static string KeyOf(string lb, string lbB, string banner) => $"5|{lb}|{lbB}|{banner}";

    /// <summary>
    /// The display a car's look is given: its own, or — when it has none — a free one,
    /// empty ones first and then the oldest, which is therefore changed and must be
    /// painted like one that was asked for. Returns that name too.
    /// </summary>
    public (string? use, string? change) Pick(string code, string look, int pid)
    {
        Fill();
        var own = Slots.FirstOrDefault(s => s.Code == code && s.Look == look);
        if (own is not null)
        {
            // Marking it for this pid keeps a later Pick for the same pid from offering it as
            // free.
            own.ShownPid = pid;
            own.At = DateTime.UtcNow;
            return (own.Name, null);
        }
        // Slots already marked for this pid or of unknown state are never offered. False sorts
        // before true, so empty slots come first, then the least recently touched. Null when none
        // qualifies.
        var free = Slots.Where(s => s.ShownPid != pid && s.ShownPid != Unknown)
            .OrderBy(s => s.Code.Length > 0).ThenBy(s => s.At).FirstOrDefault();
        return (null, free?.Name);
    }

    /// <summary>
    /// Once the game has closed, no display of unknown state is still shown; returns
    /// whether any changed.
    /// </summary>
    public bool SimClosed()
    {
        Fill();
        var changed = false;
        // Zero makes these slots eligible for Pick again.
        foreach (var s in Slots.Where(s => s.ShownPid == Unknown)) { s.ShownPid = 0; changed = true; }
        return changed;
    }

    /// <summary>A display is announced, loaded or unloaded: what it shows is as the game has it.</summary>
    public void Painted(string name, string code, string look)
    {
        Fill();
        var s = Slots.FirstOrDefault(s => s.Name == name);
        if (s is null) return;
        s.Code = code;
        s.Look = look;
        s.ShownPid = 0;
        s.At = DateTime.UtcNow;
    }

    /// <summary>Every one of these displays is empty.</summary>
    public void Emptied(IEnumerable<string> names)
    {
        Fill();
        // Unrecognised names match nothing; At is left unchanged.
        foreach (var s in Slots.Where(s => names.Contains(s.Name)))
        {
            s.Code = "";
            s.Look = "";
            s.ShownPid = 0;
        }
    }

    private void Fill()
    {
        // Slots with unrecognised names are dropped and missing ones added, so every name in Names
        // is present before any lookup.
        Slots.RemoveAll(s => !Names.Contains(s.Name));
        foreach (var n in Names.Where(n => Slots.All(s => s.Name != n)))
            Slots.Add(new Slot { Name = n });
    }

    public static LookSlots Load(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                var s = JsonSerializer.Deserialize<LookSlots>(File.ReadAllText(file));
                // A file holding the JSON null yields null and falls through to a fresh set.
                if (s is not null) { s.Fill(); return s; }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning($"insim: the look slots file couldn't be read, so every slot counts as shown: {ex.GetType().Name}: {ex.Message}");
            // A slot of unknown state is never given to another look, since the game
            // may well still hold it shown.
            var unknown = new LookSlots();
            unknown.Fill();
            foreach (var s in unknown.Slots) s.ShownPid = Unknown;
            return unknown;
        }
        // With no file, every slot starts empty with ShownPid zero, so all are free.
        var fresh = new LookSlots();
        fresh.Fill();
        return fresh;
    }

    public void Save(string file)
    {
        // A failed save is only traced; the in-memory state stays as it is.
        try { File.WriteAllText(file, JsonSerializer.Serialize(this)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning($"insim: the look slots file couldn't be saved: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
