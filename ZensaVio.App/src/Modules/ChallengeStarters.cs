using System.Net.Http;
using System.Text.Json;
using ZensaVio.App.Config;
using ZensaVio.Group;
using Timer = System.Threading.Timer;

namespace ZensaVio.App.Modules;

/// <summary>
/// Keeps the group-challenge starters up to date: the list lives on the server, and this asks it
/// shortly after startup and again every three hours, saving any change in the given folder. The
/// kept copy is used at startup if there is one. If the kept file can't be read or the server's
/// answer isn't a usable list, nothing changes; calling <see cref="Start"/> doesn't block the
/// app's start. The file is "challenge-starters.json", in the shape <see cref="Challenges.ReadStarts"/> reads.
/// </summary>
public static class ChallengeStarters
{
    private const string FileName = "challenge-starters.json";
    /// <summary>
    /// One client for the app's lifetime; each ask gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private static Timer? _timer;

    public static void Start(string folder, Action<string, string> log)
    {
        var path = Path.Combine(folder, FileName);
        try
        {
            if (File.Exists(path) && Use(File.ReadAllText(path), out var n))
                log("info", $"challenge starters: {n} from the server, as last kept");
        }
        catch (Exception ex) { log("warn", "challenge starters: the kept list could not be read: " + ex.GetType().Name + ": " + ex.Message); }
        // The callback discards the task; Fetch catches everything itself, so a failed ask never
        // ends the timer. The first ask comes five seconds after Start, so Start never waits on
        // the network.
        _timer = new Timer(_ => _ = Fetch(path, log), null, TimeSpan.FromSeconds(5), TimeSpan.FromHours(3));
    }

    private static async Task Fetch(string path, Action<string, string> log)
    {
        try
        {
            using var res = await Http.GetAsync(ServerSite.Base("server.example") + "/places/challenges").ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) { log("info", $"challenge starters: the server answered {(int)res.StatusCode}; keeping what this ZENSAVIO has"); return; }
            var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (json.Length > 256 * 1024) { log("warn", "challenge starters: the server's list is too big; not used"); return; }
            var kept = File.Exists(path) ? File.ReadAllText(path) : "";
            // Comparing raw text with the kept file skips parsing and rewriting when the server's
            // answer hasn't changed; a missing file compares as empty.
            if (json == kept) return;                       // nothing new
            // Use both checks and switches the list, so a list with no starters is neither put
            // into use nor saved.
            if (!Use(json, out var n)) { log("warn", "challenge starters: the server's list had nothing usable; keeping what this ZENSAVIO has"); return; }
            // Written to a side file first, then moved over the kept copy, so a crash mid-write
            // never leaves a half-written list to be read at the next start.
            var tmp = path + ".new"; File.WriteAllText(tmp, json); File.Move(tmp, path, overwrite: true);
            log("info", $"challenge starters: {n} from the server");
        }
        catch (Exception ex) { log("info", "challenge starters: the server couldn't be asked (" + ex.GetType().Name + "); keeping what this ZENSAVIO has"); }
    }

    /// <summary>Switches the Challenges boards to the list in this JSON (<see cref="Challenges.ReadStarts"/>'s shape). False if it has nothing usable.</summary>
    public static bool Use(string json, out int count)
    {
        count = 0;
        // A malformed kept file throws here and is logged by the caller; a malformed server answer
        // lands in Fetch's catch.
        using var doc = JsonDocument.Parse(json);
        var starts = Challenges.ReadStarts(doc.RootElement);
        if (starts.Count == 0) return false;
        Challenges.ServerStarts = starts;
        count = starts.Count;
        return true;
    }
}
