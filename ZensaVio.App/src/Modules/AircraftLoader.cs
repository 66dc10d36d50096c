using ZensaVio.Sim;

namespace ZensaVio.App.Modules;

// Loads a plan's fuel and payload into the sim's tanks and payload stations, for an aircraft with no
// tablet or FMC to do it with.
public static class AircraftLoader
{
    // The sim's fuel tank names: the two mains first, then the rest in the order they are filled.
    public static readonly string[] Tanks = ["LEFT MAIN", "RIGHT MAIN", "CENTER", "CENTER2", "CENTER3",
                                             "LEFT AUX", "RIGHT AUX", "LEFT TIP", "RIGHT TIP",
                                             "EXTERNAL1", "EXTERNAL2"];

    public const string InAir = "You're in the air: load fuel and payload on the ground.";

    // Shares the gallons between the tanks: the mains evenly first, then each other tank in turn up to its
    // capacity. A tank with no usable capacity gets nothing.
    public static double[] Share(double gallons, IReadOnlyList<double> capacity)
    {
        // A missing, non-finite, zero or negative capacity counts as 0, so capacity lists that are
        // short or hold NaN never put fuel in a tank.
        double Cap(IReadOnlyList<double> l, int i) => i < l.Count && double.IsFinite(l[i]) && l[i] > 0 ? l[i] : 0;
        var q = new double[capacity.Count];
        double left = Math.Max(0, gallons);
        double main = Math.Min(left, Cap(capacity, 0) + Cap(capacity, 1));
        if (main > 0)
        {
            double half = main / 2;
            // When one main is smaller than half, its share is capped and the surplus moves to the
            // other. Example: caps 100 and 300, 300 gallons: 150 each, left capped at 100, right
            // gets 200.
            double l = Math.Min(half, Cap(capacity, 0)), r = Math.Min(half, Cap(capacity, 1));
            double over = main - l - r;
            if (over > 0)
            {
                double dl = Math.Min(over, Cap(capacity, 0) - l); l += dl;
                r += Math.Min(over - dl, Cap(capacity, 1) - r);
            }
            q[0] = l; if (capacity.Count > 1) q[1] = r;
            left -= l + r;
        }
        // The 1e-6 margin keeps rounding leftovers from spilling a trace of fuel into the next
        // tank; fuel beyond every capacity is dropped.
        for (int i = 2; i < capacity.Count && left > 1e-6; i++)
        {
            double c = Math.Min(left, Cap(capacity, i));
            q[i] = c; left -= c;
        }
        return q;
    }

    public static double[] Stations(double payloadLb, int stations)
    {
        if (stations <= 0) return Array.Empty<double>();
        var w = new double[stations];
        // With three or more stations the first two are left at zero; with one or two all share
        // the payload.
        int first = stations > 2 ? 2 : 0;
        double each = Math.Max(0, payloadLb) / (stations - first);
        // Example: 1,000 lb over 5 stations leaves the first two empty and puts 333.3 lb on each
        // of the other three.
        for (int i = first; i < stations; i++) w[i] = Math.Round(each, 1);
        return w;
    }

    public static string PayloadNote(int stations)
        => (stations > 2 ? "The two seats up front keep what they had. " : "")
         + "The payload is shared evenly with no thought for balance, so check the centre of gravity in the aircraft before you fly.";

    public static void Load(SimService sim, double fuelLb, double payloadLb,
                            Action<bool, string> done)
    {
        var v = sim.LastInstruments;
        if (!sim.Connected || !sim.InFlight)
            done(false, "Load into an aircraft in the sim first.");
        else if (v is not null && !v.OnGround && DateTime.UtcNow - v.At < TimeSpan.FromSeconds(5))
            done(false, InAir);   // only a read a few seconds old is trusted here
        else
        {
            // Each tank's capacity, the fuel weight per gallon, the station count and whether the aircraft
            // is on the ground, read together.
            var reads = Tanks.Select(t => ("FUEL TANK " + t + " CAPACITY", "gallons"))
                .Concat(new[] { ("FUEL WEIGHT PER GALLON", "pounds"), ("PAYLOAD STATION COUNT", "number"),
                                ("SIM ON GROUND", "bool") })
                .ToList();
            sim.ReadOnce(reads, v =>
            {
                if (v is null) { done(false, "The sim didn't say how big this aircraft's tanks are."); return; }
                // Checked again here: the aircraft may have left the ground while the read was on its way.
                if (!(v[Tanks.Length + 2] >= 0.5)) { done(false, InAir); return; }
                var gallons = v[..Tanks.Length];
                double perGallon = v[Tanks.Length], stations = v[Tanks.Length + 1];
                // A missing or bad weight per gallon falls back to 6.7 lb.
                if (!double.IsFinite(perGallon) || perGallon <= 0) { perGallon = 6.7; }
                double total = gallons.Where(c => double.IsFinite(c) && c > 0).Sum();
                if (total <= 0) { done(false, "This aircraft has no fuel tanks the sim will set."); return; }
                // Share receives capacities before any are filtered, so its indices stay aligned
                // with Tanks.
                var q = Share(fuelLb / perGallon, gallons);
                for (int i = 0; i < Tanks.Length; i++)
                    if (double.IsFinite(gallons[i]) && gallons[i] > 0)
                        sim.Set("FUEL TANK " + Tanks[i] + " QUANTITY", "gallons", Math.Round(q[i], 1));
                // The station count is rounded and clamped to 0..40; a NaN count means no payload
                // is set.
                int n = double.IsFinite(stations) ? (int)Math.Clamp(Math.Round(stations), 0, 40) : 0;
                var w = Stations(payloadLb, n);
                for (int i = 0; i < n; i++)
                    if (w[i] > 0) sim.Set($"PAYLOAD STATION WEIGHT:{i + 1}", "pounds", w[i]);
                // Read back after 1.5 s: a write takes a moment to land.
                string over = fuelLb / perGallon > total + 0.5
                    ? $" The plan's fuel is more than the tanks hold, so they are full ({total * perGallon:#,0} lb)." : "";
                // The read-back runs on a thread-pool continuation, so done may be called off the
                // caller's thread.
                Task.Delay(1500).ContinueWith(_ => sim.ReadOnce(new[] { ("FUEL TOTAL QUANTITY WEIGHT", "pounds"), ("TOTAL WEIGHT", "pounds") }, back =>
                {
                    // Fuel may be off by the larger of 50 lb or 2 % of the planned weight,
                    // compared against what the tanks could hold.
                    string check = back is null ? "The sim didn't read back the tanks, so check them in the aircraft."
                        : !(Math.Abs(back[0] - Math.Min(fuelLb, total * perGallon)) <= Math.Max(50, fuelLb * 0.02))
                        ? $"The tanks read {back[0]:#,0} lb, not {Math.Min(fuelLb, total * perGallon):#,0}: this aircraft loads through its own tablet or FMC, so use that."
                        : $"The tanks read {back[0]:#,0} lb now.";
                    done(true, $"Fuel set to {Math.Min(fuelLb, total * perGallon):#,0} lb, mains first"
                        + (n > 0 && payloadLb > 0 ? $" and {payloadLb:#,0} lb of payload across {n - (n > 2 ? 2 : 0)} stations" : "")
                        + $".{over} {check}" + (n > 0 && payloadLb > 0 ? " " + PayloadNote(n) : ""));
                }));
            });
        }
    }
}
