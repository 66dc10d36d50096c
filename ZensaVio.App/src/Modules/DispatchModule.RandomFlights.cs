/*
 * Serves the page's two "feeling adventurous" requests: one airport for a single slot of the plan,
 * or a whole departure and arrival pair. The message handlers read the distance range and flags
 * from the JSON message, then start background tasks and return without waiting. Each task waits
 * for the hangar's airport index, optionally limits the candidates to real airline routes and to
 * the pilot's scenery airports, asks the index for a random pick and posts the result to the page
 * as "randomAirport" or "randomFlight". Exceptions go to the crash log instead of propagating,
 * since nothing awaits these tasks.
 */
using System.Text.Json;
using ZensaVio.App.Diagnostics;
using ZensaVio.Dispatch;
using ZensaVio.Hangar;

namespace ZensaVio.App.Modules;

public sealed partial class DispatchModule
{
    /// <summary>Where a four-letter identifier lies (false when it is not known).</summary>
    public delegate bool AirportPlace(string icao, out double lat, out double lon);

    /// <summary>The page's "feeling adventurous" for one slot: who asks, the slot, its neighbours and the airports already taken.</summary>
    private void RandomAirport(JsonElement m)
    {
        var (minNm, maxNm) = RandomReach(m);
        // Defaults to 0 when "slot" is missing, not a number or outside Int32 range, so it is then
        // handled as the first slot.
        var slot = m.TryGetProperty("slot", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n) ? n : 0;
        // Fire-and-forget: the task is discarded, so the try/catch inside RandomAirportAsync is
        // the only place its exceptions are seen.
        _ = Task.Run(() => RandomAirportAsync(Str(m, "who"), slot, SimBrief.Code(Str(m, "near")), SimBrief.Code(Str(m, "next")),
            Strings(m, "not"), Flag(m, "real"), Flag(m, "mine"), minNm, maxNm));
    }

    /// <summary>The page's "feeling adventurous" for a whole flight.</summary>
    private void RandomFlight(JsonElement m)
    {
        var (minNm, maxNm) = RandomReach(m);
        _ = Task.Run(() => RandomFlightAsync(Flag(m, "real"), Flag(m, "mine"), minNm, maxNm));
    }

    /// <summary>
    /// Only a JSON true counts; a missing property, false, the string "true" or 1 all give false.
    /// </summary>
    private static bool Flag(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// "Feeling adventurous" for one slot of the plan: an airport near or leading to the
    /// neighbouring ones, on a real airline route when asked for, posted to the page.
    /// </summary>
    private async Task RandomAirportAsync(string who, int slot, string near, string next, IEnumerable<string> not, bool real, bool mine, double minNm, double maxNm)
    {
        try
        {
            // The airport index loads in the background; give it a while before picking.
            for (int tries = 0; tries < 60 && !_hangar.Service.IndexLoaded; tries++)
                await Task.Delay(500);

            // The wait above is at most 60 × 500 ms = 30 s; after that the index is used whether
            // or not IndexLoaded has turned true.
            AirportIndex index = _hangar.Service.Index;
            RealRoutes? routes = real ? Routes() : null;
            AirportHit? hit = null;
            bool noRoute = false;
            bool widened = false;
            bool onRoute = false;
            string note = "";
            // Null means no scenery filter; the set's size is posted to the page as "scenery",
            // with 0 when there is no set.
            HashSet<string>? scenery = mine ? _hangar.Service.SceneryAirports() : null;

            if (routes != null)
            {
                IEnumerable<string> candidates;
                string routeNote = "";
                if (near.Length > 0 && next.Length > 0)
                {
                    // Airports that are flown to from near and that also fly on to next, compared
                    // without regard to case; if near flies to B and C, and only C flies to next,
                    // via is {C}.
                    List<string> via = routes.From(near).Intersect(routes.To(next), StringComparer.OrdinalIgnoreCase).ToList();
                    if (via.Count > 0)
                    {
                        candidates = via;
                    }
                    else
                    {
                        // Only the first leg stays a real route; routeNote tells the page so.
                        candidates = routes.From(near);
                        routeNote = $"No airline links {near} and {next} through one airport, so only the first leg is a real route.";
                    }
                }
                else if (near.Length > 0)
                {
                    candidates = routes.From(near);
                }
                else if (next.Length > 0)
                {
                    candidates = routes.To(next);
                }
                else
                {
                    // With no neighbours, slot 0 or below picks among route origins and any later
                    // slot picks among destinations.
                    candidates = slot <= 0 ? routes.Origins : routes.Destinations;
                }

                // widened is passed by ref so the index can report back through it; its value is
                // posted to the page.
                hit = index.RandomAirport(Random.Shared, near, not, candidates, scenery, ref widened, maxNm, next, minNm);
                onRoute = hit != null;
                if (hit != null)
                {
                    note = routeNote;
                }
                else
                {
                    noRoute = true;
                    string reach = ReachWords(minNm, maxNm);
                    note = near.Length > 0 ? "ZENSAVIO knows no airline flying from " + near + reach + "."
                        : next.Length > 0 ? "ZENSAVIO knows no airline flying into " + next + reach + "."
                        : "ZENSAVIO knows no airline route" + reach + ".";
                    // With real routes asked for, a failed pick ends here, so it never falls back
                    // to an airport off the routes; widened is posted as false.
                    _post("randomAirport", new { who, slot, icao = "", noRoute, note, mine, widened = false, scenery = scenery?.Count ?? 0 });
                    return;
                }
            }

            // Only reached when routes is null, because the route branch either sets hit or
            // returns.
            hit ??= index.RandomAirport(Random.Shared, near, not, null, scenery, ref widened, maxNm, next, minNm);
            if (hit == null)
            {
                _post("randomAirport", new { who, slot, icao = "", noRoute, note = "No airport fits" + ReachWords(minNm, maxNm) + ".", mine, widened = false, scenery = scenery?.Count ?? 0 });
                return;
            }

            // With a near airport the pick ends leg slot; without one it starts the next leg. For
            // example, slot 2 with only next set gives origin = hit, destination = next, leg 3.
            string fromIcao = near.Length > 0 ? near : hit.Icao;
            string toIcao = near.Length > 0 ? hit.Icao : next;
            int leg = near.Length > 0 ? slot : slot + 1;
            // Flights are listed only for a route pick with both ends known; with neither
            // neighbour set toIcao is "" and flights stays null.
            List<object>? flights = onRoute && fromIcao.Length > 0 && toIcao.Length > 0 ? FlightsOf(routes, fromIcao, toIcao) : null;
            _post("randomAirport", new
            {
                who, slot, icao = hit.Icao, name = hit.Name, lat = hit.Lat, lon = hit.Lon,
                noRoute, note, origin = fromIcao, destination = toIcao, leg, flights,
                mine, widened, scenery = scenery?.Count ?? 0
            });
        }
        catch (Exception ex)
        {
            // Nothing is posted on an exception, so the page gets no reply to this request.
            CrashLog.Record("dispatch.randomAirport", ex);
        }
    }

    /// <summary>
    /// "Feeling adventurous" for a whole flight: a departure and an arrival within the distance
    /// range, on a real airline route when asked for, posted to the page.
    /// </summary>
    private async Task RandomFlightAsync(bool real, bool mine, double minNm, double maxNm)
    {
        bool widened = false;
        try
        {
            // The airport index loads in the background; give it a while before picking.
            for (int tries = 0; tries < 60 && !_hangar.Service.IndexLoaded; tries++)
                await Task.Delay(500);

            RealRoutes? routes = real ? Routes() : null;
            HashSet<string>? scenery = mine ? _hangar.Service.SceneryAirports() : null;
            // With real routes the departure is drawn from route origins and routes.From gives its
            // reachable arrivals; without routes both are null.
            var pick = _hangar.Service.Index.RandomFlight(Random.Shared, routes?.Origins,
                routes == null ? null : new Func<string, IEnumerable<string>>(routes.From),
                scenery, ref widened, minNm, maxNm);

            // pick is a nullable pair; the pattern both checks it for null and binds the value as
            // flight.
            if (pick is not { } flight)
            {
                string note = routes == null
                    ? "No flight fits" + ReachWords(minNm, maxNm) + "."
                    : "ZENSAVIO knows no airline route" + ReachWords(minNm, maxNm) + ".";
                // real tells the page which kind of search failed, matching the note above.
                _post("randomFlight", new { failed = true, real = routes != null, note, mine, widened = false, scenery = scenery?.Count ?? 0 });
                return;
            }

            var (departure, arrival) = flight;
            // Flights between the two airports are looked up only when real routes were used;
            // otherwise null is posted.
            _post("randomFlight", new
            {
                failed = false,
                real = routes != null,
                origin = new { icao = departure.Icao, name = departure.Name, lat = departure.Lat, lon = departure.Lon },
                destination = new { icao = arrival.Icao, name = arrival.Name, lat = arrival.Lat, lon = arrival.Lon },
                flights = routes == null ? null : FlightsOf(routes, departure.Icao, arrival.Icao),
                mine,
                widened,
                scenery = scenery?.Count ?? 0
            });
        }
        catch (Exception ex)
        {
            CrashLog.Record("dispatch.randomFlight", ex);
        }
    }
}
