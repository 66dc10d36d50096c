namespace ZensaVio.Dispatch;

/// <summary>
/// Rough planning figures for one leg or a trip. Times come from cruise TAS and distance, and the
/// fuel figures in kilograms come from the aircraft&apos;s typical burn, so the arithmetic is checkable
/// by the reader. These are constant-cruise estimates and nothing more.
/// </summary>
public sealed record RoughBrief(
	string Type,
	string TypeName,
	int Nm,
	int AirS,
	int BlockS,
	int CruiseFt,
	IReadOnlyList<RoughLeg> Legs,
	int? TaxiKg,
	int? TripKg,
	int? ExtraKg,
	int? ReserveKg,
	int? BurnKgH)
{
	/// <summary>Total of the weighed figures, or null if any of them isn&apos;t known.</summary>
	public int? TotalKg =>
		TripKg is { } trip && TaxiKg is { } taxi && ExtraKg is { } extra && ReserveKg is { } reserve
			? taxi + trip + extra + reserve
			: null;
}

/// <summary>One leg of a <see cref="RoughBrief"/> — what a drawn line amounts to, before any flying has happened.</summary>
public sealed record RoughLeg(
	string From,
	string To,
	int Nm,
	int AirS,
	int CruiseFt);
