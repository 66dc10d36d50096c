namespace ZensaVio.App.Modules;

/// <summary>What the map line and the Navigraph picture are: where you are going, from what and to what.</summary>
public sealed record UiPlan(string From, string To, string? Name, string Source, IReadOnlyList<string> Stops);

/// <summary>One VoiceLink group on the live broker, shaped for the Flight Club card.</summary>
public sealed record UiClubFlight(string Code, string Name, string At, IReadOnlyList<string> Route, string Leader, int Pilots, bool Live);

/// <summary>The verdict on an airport, already reduced to the few numbers the card shows.</summary>
public sealed record UiAirport(int Landings, int BestFpm, int Handcrafted, int Scenery);

/// <summary>
/// Everything one poll brought back, and everything the cards need.
/// Null <see cref="Plan"/> means the aircraft is not in the plan at all.
/// </summary>
public sealed record UiFeed(UiPlan? Plan, IReadOnlyList<UiClubFlight> Clubs, bool ClubsKnown, IReadOnlyDictionary<string, UiAirport> Airports);
