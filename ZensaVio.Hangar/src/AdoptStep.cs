namespace ZensaVio.Hangar;

/// <summary>
/// One folder move, noted in adopt-journal.json before it starts and dropped once it is done: into
/// the library (From is the Community side), back to Community (Back) or aside for deleting
/// (Aside). Relinks are the other links that point at the folder and follow it.
/// </summary>
public sealed class AdoptStep
{
    public string Name { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public List<string> Relinks { get; set; } = new();
    public bool Aside { get; set; }
    public bool Back { get; set; }
    /// <summary>Whether a link held the folder's place in Community before it moved back.</summary>
    public bool WasLinked { get; set; }
}
