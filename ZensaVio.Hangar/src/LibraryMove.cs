namespace ZensaVio.Hangar;

/// <summary>
/// What moving the library would take: how many add-ons and bytes, whether the new folder is on the
/// same drive, the free space there, and what stands in the way (null when nothing does).
/// </summary>
public sealed record LibraryMovePlan(string From, string To, int Count, long Bytes, bool SameDrive, long FreeBytes, string? Problem);

/// <summary>
/// A library move in progress, kept in library-move.json until it is finished: where from, where
/// to, and the links still owed to the add-ons that have moved.
/// </summary>
public sealed class LibraryMoveJournal
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public List<OwedLink> Links { get; set; } = new();

    /// <summary>A link in a sim's Community folder that is to point at To.</summary>
    public sealed class OwedLink
    {
        public string Link { get; set; } = "";
        public string To { get; set; } = "";
    }
}
