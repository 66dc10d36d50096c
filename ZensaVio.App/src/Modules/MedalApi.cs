/*
 * Records for one given medal and for an airport's medals, keyed by string, with waiting entries.
 */
using System.Net.Http;
using System.Text.Json;

namespace ZensaVio.App.Modules;

public sealed record MedalGiven(string Id, string Name, string Detail, string? Group, string Value);
public sealed record MedalAirport(string Icao, bool SoFar, IReadOnlyList<string> Waiting, IReadOnlyDictionary<string, MedalGiven> Medals);
