using System.Globalization;
using System.Linq;

namespace ZensaVio.Dispatch;

/// <summary>
/// The performance of one aircraft type as this program knows it — typical figures, not a licensed
/// AFM curve: a real airframe differs by config, weight, and weather.
/// </summary>
public sealed record AircraftPerf(
	string Type,
	string Name,
	int CruiseKt,
	int BurnKgH,
	int CruiseFt);

/// <summary>
/// The built-in performance lookup table, keyed by ICAO type code (case-insensitive), and the rough
/// planning arithmetic built on it.
/// </summary>
public static class Aircraft
{
	/// <summary>
	/// These are used for both the block time and the fuel, so changing one value moves both.
	/// </summary>
	const int TaxiMinutes = 18;
	const int ReserveMinutes = 30;
	const double ExtraShare = 0.05;

	static readonly AircraftPerf[] Table = {
		new("A19N", "Airbus A319neo", 447, 2100, 36000),
		new("A20N", "Airbus A320neo", 450, 2200, 36000),
		new("A21N", "Airbus A321neo", 450, 2500, 36000),
		new("A319", "Airbus A319", 447, 2400, 36000),
		new("A320", "Airbus A320", 447, 2500, 36000),
		new("A321", "Airbus A321", 447, 2900, 36000),
		new("A332", "Airbus A330-200", 470, 5600, 37000),
		new("A333", "Airbus A330-300", 470, 6000, 37000),
		new("A339", "Airbus A330-900neo", 470, 5200, 39000),
		new("A343", "Airbus A340-300", 470, 6800, 37000),
		new("A359", "Airbus A350-900", 488, 5800, 39000),
		new("A35K", "Airbus A350-1000", 488, 6600, 39000),
		new("A388", "Airbus A380-800", 490, 11800, 39000),
		new("B712", "Boeing 717-200", 420, 2400, 34000),
		new("B733", "Boeing 737-300", 430, 2600, 35000),
		new("B737", "Boeing 737-700", 447, 2500, 36000),
		new("B738", "Boeing 737-800", 447, 2700, 36000),
		new("B739", "Boeing 737-900", 447, 2900, 36000),
		new("B38M", "Boeing 737 MAX 8", 447, 2400, 37000),
		new("B39M", "Boeing 737 MAX 9", 447, 2600, 37000),
		new("B744", "Boeing 747-400", 490, 10500, 35000),
		new("B748", "Boeing 747-8", 490, 9800, 37000),
		new("B752", "Boeing 757-200", 460, 3400, 36000),
		new("B763", "Boeing 767-300", 460, 4800, 37000),
		new("B772", "Boeing 777-200", 490, 6800, 37000),
		new("B77W", "Boeing 777-300ER", 490, 7500, 37000),
		new("B77L", "Boeing 777-200LR", 490, 6900, 37000),
		new("B788", "Boeing 787-8", 488, 5100, 39000),
		new("B789", "Boeing 787-9", 488, 5400, 39000),
		new("B78X", "Boeing 787-10", 488, 5800, 39000),
		new("E170", "Embraer 170", 430, 1600, 35000),
		new("E190", "Embraer 190", 447, 1800, 36000),
		new("E195", "Embraer 195", 447, 1900, 36000),
		new("E290", "Embraer E190-E2", 450, 1500, 37000),
		new("E295", "Embraer E195-E2", 450, 1600, 37000),
		new("CRJ7", "Bombardier CRJ700", 424, 1500, 35000),
		new("CRJ9", "Bombardier CRJ900", 447, 1700, 35000),
		new("BCS1", "Airbus A220-100", 447, 1700, 37000),
		new("BCS3", "Airbus A220-300", 447, 1900, 37000),
		new("MD11", "McDonnell Douglas MD-11", 473, 7300, 35000),
		new("CONC", "Concorde", 1176, 20500, 55000),
		new("AT72", "ATR 72-600", 275, 700, 20000),
		new("AT45", "ATR 42-500", 265, 600, 20000),
		new("DH8D", "De Havilland Dash 8 Q400", 360, 900, 25000),
		new("SF34", "Saab 340", 250, 500, 20000),
		new("B350", "Beechcraft King Air 350", 310, 400, 27000),
		new("BE20", "Beechcraft King Air 200", 290, 350, 25000),
		new("C208", "Cessna 208 Caravan", 175, 160, 12000),
		new("DHC6", "De Havilland Twin Otter", 160, 180, 10000),
		new("PC12", "Pilatus PC-12", 280, 230, 28000),
		new("TBM9", "Daher TBM 930", 330, 220, 31000),
		new("EPIC", "Epic E1000", 330, 210, 30000),
		new("E55P", "Embraer Phenom 300", 450, 600, 41000),
		new("E50P", "Embraer Phenom 100", 390, 400, 39000),
		new("C25C", "Cessna Citation CJ4", 415, 500, 43000),
		new("C68A", "Cessna Citation Longitude", 476, 800, 43000),
		new("CL35", "Bombardier Challenger 350", 470, 900, 43000),
		new("GLF6", "Gulfstream G650", 516, 1500, 43000),
		new("GL7T", "Bombardier Global 7500", 516, 1500, 43000),
		new("LJ45", "Learjet 45", 460, 700, 43000),
		new("HDJT", "Honda HA-420 HondaJet", 380, 300, 41000),
		new("VJET", "Cirrus Vision SF50", 300, 220, 28000),
		new("C172", "Cessna 172 Skyhawk", 120, 32, 8000),
		new("C152", "Cessna 152", 105, 22, 7000),
		new("C182", "Cessna 182 Skylane", 140, 45, 9000),
		new("C72R", "Cessna 172RG", 140, 40, 9000),
		new("C210", "Cessna 210 Centurion", 180, 65, 12000),
		new("BE36", "Beechcraft Bonanza A36", 170, 60, 10000),
		new("BE58", "Beechcraft Baron 58", 195, 110, 12000),
		new("P28A", "Piper PA-28 Cherokee", 115, 30, 7000),
		new("P28R", "Piper PA-28R Arrow", 135, 40, 8000),
		new("PA44", "Piper Seminole", 155, 75, 10000),
		new("DA40", "Diamond DA40", 140, 28, 9000),
		new("DA42", "Diamond DA42", 170, 55, 12000),
		new("DA62", "Diamond DA62", 190, 70, 14000),
		new("SR20", "Cirrus SR20", 155, 40, 10000),
		new("SR22", "Cirrus SR22", 180, 55, 12000),
		new("M20P", "Mooney M20", 170, 45, 11000),
		new("RV10", "Van's RV-10", 175, 45, 10000),
		new("SAVG", "Zlin Savage Cub", 85, 18, 5000),
		new("C170", "Cessna 170", 105, 28, 7000),
		new("DR40", "Robin DR400", 130, 30, 7000),
		new("SPIT", "Supermarine Spitfire", 300, 320, 15000),
		new("P51", "North American P-51 Mustang", 315, 300, 20000),
		new("DC3", "Douglas DC-3", 150, 400, 8000),
		new("B17", "Boeing B-17 Flying Fortress", 160, 700, 20000),
		new("JU52", "Junkers Ju 52", 120, 350, 6000),
		new("BE9L", "Beechcraft King Air C90", 245, 300, 24000)
	};

	/// <summary>
	/// ToDictionary throws on a duplicate key, and with OrdinalIgnoreCase "a320" and "A320" would
	/// collide. Type codes in Table must be unique ignoring case, or the whole class fails to
	/// initialise.
	/// </summary>
	static readonly Dictionary<string, AircraftPerf> ByType = Table
		.ToDictionary(p => p.Type, StringComparer.OrdinalIgnoreCase);

	/// <summary>How many aircraft are in the lookup table.</summary>
	public static int Count => Table.Length;

	/// <summary>
	/// Look an ICAO type code up in the table. Honest `null` for a type it doesn&apos;t hold rather than
	/// guessing a performance curve.
	/// </summary>
	public static AircraftPerf? Find(string? type) =>
		type is { Length: > 0 } && ByType.TryGetValue(type.Trim(), out var perf) ? perf : null;

	/// <summary>
	/// Rough legs + conservative weighing for a set of legs and an aircraft type. Per leg: air time at
	/// the type&apos;s cruise TAS (420 kt if unknown), and a cruise level of about 1,000 ft per 6 NM,
	/// between 3,000 ft and the type&apos;s typical ceiling. Block time adds 18 minutes of taxi per leg.
	/// Fuel: trip from the typical burn over the air time, extra 5% of the trip, reserve 30 minutes,
	/// taxi at a quarter of the burn. Unknown aircraft type is honest: nulls, no burn.
	/// </summary>
	public static RoughBrief Build(IReadOnlyList<(string From, string To, double Nm)> legs, string? type)
	{
		var perf = Find(type);
		var kt = perf?.CruiseKt ?? 420;
		// This total is taken from the unrounded distances, so it can differ by a mile or so from
		// the sum of RoughLeg.Nm.
		var total = legs.Sum(l => l.Nm);

		int LevelFor(double legNm)
		{
			// Unknown types are capped at 36,000 ft, paired with the 420 kt default above.
			var cap = perf?.CruiseFt ?? 36000;
			// Rounds legNm / 6 to whole thousands, then clamps it between 3,000 ft and the cap.
			// For example, 200 NM gives 33.3, which rounds to 33,000 ft, and an A332 caps at
			// 37,000. The *1000/1000 pair cancels out.
			var wanted = (int)Math.Round(legNm / 6.0 * 1000.0 / 1000.0) * 1000;   // ~1,000 ft per 6 NM
			return Math.Max(3000, Math.Min(cap, wanted));
		}

		var rough = legs.Select(l => new RoughLeg(
			l.From, l.To, (int)Math.Round(l.Nm),
			(int)Math.Round(l.Nm / Math.Max(1, kt) * 3600.0),
			LevelFor(l.Nm))).ToList();
		var air = rough.Sum(l => l.AirS);
		// Taxi is counted once per leg. The Max(1, ...) means an empty leg list still gets 18
		// minutes of block (1,080 s) with 0 s of air time.
		var block = air + TaxiMinutes * 60 * Math.Max(1, legs.Count);
		// With no legs, the cruise level is reported as 0 instead of calling Max on an empty
		// sequence, which would throw.
		var cruiseFt = rough.Count > 0 ? rough.Max(l => l.CruiseFt) : 0;

		// An unknown type keeps the code as given, with an empty name and null fuel figures, so
		// TotalKg is null as well.
		if (perf is null)
			return new(type ?? "", "", (int)Math.Round(total), air, block, cruiseFt, rough, null, null, null, null, null);

		// Trip fuel uses the sum of the rounded per-leg seconds, not the total distance. For an
		// A320 flying 447 NM: 3,600 s gives 2,500 kg trip, 125 kg extra and 1,250 kg reserve.
		var trip = (int)Math.Round(perf.BurnKgH * (air / 3600.0));
		// Taxi fuel is a quarter of the hourly burn over the same taxi minutes as block time. For
		// an A320 on one leg: 2500 × 0.3 h × 0.25 = 187.5, which rounds to 188 kg (Math.Round
		// rounds to even).
		var taxi = (int)Math.Round(perf.BurnKgH * (TaxiMinutes * Math.Max(1, legs.Count) / 60.0) * 0.25);
		var extra = (int)Math.Round(trip * ExtraShare);
		// The reserve is a flat 30 minutes of burn, however many legs there are.
		var reserve = (int)Math.Round(perf.BurnKgH * (ReserveMinutes / 60.0));
		return new(perf.Type, perf.Name, (int)Math.Round(total), air, block, cruiseFt, rough,
			taxi, trip, extra, reserve, perf.BurnKgH);
	}

	/// <summary>A cruise level for a wanted altitude and a true course: east odd thousands, west even (the plain convention), 3,000-ft minimum.</summary>
	public static int Level(int wantFt, double courseTrue)
	{
		// Rounds to whole thousands with a floor of 3. For example, 35,400 ft gives 35.
		var thousands = Math.Max(3, (int)Math.Round(wantFt / 1000.0));
		// Only courses in [0, 180) count as east. Negative values and values of 360 or more fall
		// to west.
		var east = courseTrue >= 0 && courseTrue < 180;   // 0=N eastward, 180=S westward (north-up, clockwise)
		// The result only ever moves up. For example, 35 on a course of 270 becomes 36 (36,000
		// ft), while 35 on a course of 090 stays at 35.
		if (thousands % 2 == (east ? 0 : 1)) thousands++;   // shift up a thousand to match the course parity
		return thousands * 1000;
	}

	/// <summary>An altitude as text — feet under 18,000 ft, flight level from there up (18000 → FL180).</summary>
	public static string LevelText(int ft) =>
		ft < 18000
			? ft.ToString("#,0", CultureInfo.InvariantCulture) + " ft"
			: "FL" + (ft / 100).ToString("000", CultureInfo.InvariantCulture);

}
