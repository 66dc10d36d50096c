namespace ZensaVio.Hangar;

/// <summary>An add-on folder, with its title and the kind of place it was found in.</summary>
public sealed record FinderAddon(string Name, string Title, string Kind);

/// <summary>
/// What the Find assistant is computed from, in one place. <see cref="Problem"/> is set when there is something
/// to say before the assistant can start.
/// </summary>
public sealed record FinderStart(
    string? Problem, List<FinderAddon> On, int InCommunity, Dictionary<string, List<string>> Needs);
