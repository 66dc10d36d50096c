/*
 * Sealed positional record of ten nullable integers, compared by value.
 */
namespace ZensaVio.Dispatch;

/// <summary>
/// No validation: nulls, negatives and any ordering of limits are accepted.
/// </summary>
public sealed record BriefWeights(
    int? Pax,
    int? Cargo,
    int? Payload,
    int? Oew,
    int? Zfw,
    int? MaxZfw,
    int? Tow,
    int? MaxTow,
    int? Ldw,
    int? MaxLdw);
