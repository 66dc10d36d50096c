/*
 * Immutable records that pair an airport's code, name and coordinates with a read-only list of its
 * store listings.
 */
using System.Collections.Generic;

namespace ZensaVio.Hangar;

public sealed record ForSaleAirport(
    string Icao,
    string Name,
    double Lat,
    double Lon,
    IReadOnlyList<ForSaleListing> Listings);

public sealed record ForSaleListing(
    string Store,
    string Title,
    string Publisher,
    string Url,
    string Price,
    string Currency,
    string Sims);
