using System.Text.Json;

namespace ZensaVio.Hangar;

/// <summary>
/// One thing in the list. Tone is a colour name, Action says what the entry
/// does and Arg is the thing it acts on, for whatever UI is showing this.
/// </summary>
public sealed record HangarItem(
    string Tone,
    string Title,
    string Text,
    string Action,
    string Arg,
    string Key = "",
    string Also = "")
{
    /// <summary>Where this add-on's files live. Used by the Where tab.</summary>
    public IReadOnlyList<AddonWhere>? Where { get; init; }
}

/// <summary>An add-on's files, and where they are on this computer.</summary>
public sealed record AddonWhere(string Title, IReadOnlyList<WherePlace> Places);

/// <summary>One place on disk. Label says what it is in plain words; Path is where to open.</summary>
public sealed record WherePlace(string Label, string Path);

/// <summary>What Apply did. On is how many add-ons are now on, Failed is the ones that could not be switched.</summary>
public sealed record ApplyResult(int On, int Off, IReadOnlyList<string> Failed);

/// <summary>What Adopt did.</summary>
public sealed record AdoptResult(
    int Moved,
    IReadOnlyList<string> Failed,
    IReadOnlyList<AdoptFailure>? NotMoved = null,
    IReadOnlyList<string>? Skipped = null);

/// <summary>An add-on Adopt could not move, and why, in plain words you can put on a screen as is.</summary>
public sealed record AdoptFailure(string Name, string Why, string Fix, string? Detail = null)
{
    /// <summary>
    /// Why and Fix are joined as two sentences, so Why is expected to carry no trailing full stop;
    /// a Fix that is empty still leaves the stop and space after Why.
    /// </summary>
    public override string ToString() => $"{Name}: {Why}. {Fix}";
}
