using System;
using System.Collections.Generic;

namespace ZensaVio.Dispatch;

/// <summary>
/// Normalised dispatch briefing. This is the shape the downstream backend
/// consumes.
///
/// One record, vendor-neutral field names. Raw values are carried verbatim
/// from whichever vendor supplied them (SimBrief metres/kilograms, Lido
/// feet/pounds); the `Units` stamp ("metric" | "imperial") tells the consumer
/// which basis applies, so no quiet unit conversion happens here.
///
/// Sentinel normalisation already applied: SimBrief's
/// "no CI" value of 0 is emitted as null; Lido's 6-space SSBLANK field as
/// null; an all-zero OFP date as null.
///
/// Lido-only fields SimBrief cannot derive (fuel policies, area of
/// operation) are deliberately absent. They will be added when the backend
/// needs them, as new nullable properties - never silently populated from the
/// wrong vendor.
/// </summary>
public sealed record Briefing(
    string Source,            // "simbrief" | "lido-staticofpserver"
    DateTime LoadedAt,        // UTC, when we built it

    // Provenance / computation context
    long? GeneratedAt,        // epoch seconds - Lido's <GenerationDate>/<UTStamp>,
                              // SimBrief's <params>/<time_generated>; null if not supplied
    string? Units,            // "metric" | "imperial"

    // Identity
    string? Airline,
    string? FlightNumber,
    string? Callsign,
    string? AircraftType,     // ICAO, e.g. "DH8C"
    string? AircraftName,     // Lido INFO1; null for SimBrief
    string? Reg,

    // Endpoints
    BriefAirport Origin,
    BriefAirport Destination,
    BriefAirport? Alternate,  // null when the vendor left the name blank

    // Route
    string? Route,
    int? CruiseFt,
    string? CostIndex,        // ECON CI from Lido; null for SimBrief

    // Wind (route average). Absent from the SimBrief xml we've seen entirely -
    // it is computed server-side at generation, not stored. So this is nullable
    // for BOTH vendors even though Lido/SIMBRIF-WND01 carries it underneath its
    // own <Wind> element (MultiValues "MEANWIND", a single scalar - index/
    // compCmp are display indices, not start-end pairs).
    int? AvgWindComp,         // +head / -tail, units per Units
    int? AvgWindDir,          // degrees true
    int? AvgWindKt,           // null for Lido: compCmp is a display index 1-9,
                              // NOT knots - consumers must not treat it as such
    int? AvgIsaDev,           // the "A-ISA" variable (A deliberately separates it
                              // from the time-unit ISADEV, which shares the word)

    // Distances, same unit basis as fuel/weight
    int? RouteDistanceNm,     // SimBrief <NAVIGATION_NM> / Lido PLANNING DISDN
    int? AirDistanceNm,       // null where the vendor doesn't carry it (Lido doesn't)

    // Derived, not consumed from the vendor file. "ISA+12/-4/Max" etc - a
    // whole-route 200ft-step profile with direction chosen per sub-segment to
    // give the most-positive net ISA deviation. Computed downstream (it's not
    // stored anywhere).
    string? StepClimbs,

    // Times, all UTC epoch seconds
    BriefTimes Times,
    BriefFuel Fuel,
    BriefWeights Weights,

    IReadOnlyList<BriefFix> Fixes,   // every waypoint, not just TOC/TOD - consumers pick their own
    BriefFix? Toc,                   // convenience; also present in Fixes where the vendor marks it
    BriefFix? Tod,

    // The vendor's own human-readable print of the flightplan, verbatim.
    // Neither SimBrief nor Lido stores this as a single blob - the structured
    // fields above are a parse of it, not a copy. Use this when what you want
    // is the flight dispatcher's pre-formatted block (ICAO flight plan form);
    // use the structured fields when you want to select among fields.
    //   SimBrief: rebuilt from <params>, the <aircraft> block, and
    //             <navlog><fix>, in the layout SimBrief's own .txt release uses.
    //   Lido:     <templates><template name="OFP "> with the INSTRUCTION block
    //             stripped - verbatim from the provider, from "OFP" through
    //             "NOT SUBJECT TO A FINAL TAKE OFF CHECK".
    string? OfpText,

    // The raw vendor file id when the OFP was fetched by id via a Static OFP
    // service rather than an inline string: SimBrief's static_id, Lido's <id>.
    // It is a LOOKUP KEY, not a document id - re-fetching the same id two
    // minutes later silently returns a different OFP. Record it for support if
    // the briefing ever needs to be matched against the vendor again; without
    // it, a later "was showing this OFP to the crew" query might not be
    // answerable.
    string? StaticId);
