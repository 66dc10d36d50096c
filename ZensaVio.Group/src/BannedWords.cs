namespace ZensaVio.Group;

/// <summary>
/// The words a pilot name may not hold and the three-letter codes a group may not take. A name is
/// refused when one of its words (letters only, digits read as the letters they stand in for) is on
/// the list, or when all its letters run together are; a word that only contains one, such as a
/// town's name, is fine.
/// </summary>
internal static class BannedWords
{
    private static readonly HashSet<string> Words = new(StringComparer.Ordinal)
    {
        "fuck", "fucker", "fucking", "shit", "cunt", "bitch", "whore", "slut", "rape", "rapist",
        "porn", "dick", "cock", "pussy", "wank", "wanker", "twat", "nazi", "hitler", "kkk",
    };

    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal)
    {
        "ASS", "CUM", "DIK", "FAG", "FUC", "FUK", "KKK", "NAZ", "SEX", "SHT", "TIT", "WTF", "XXX",
    };

    public static bool ContainsBannedWord(string text)
    {
        var letters = new string((text ?? "").ToLowerInvariant().Select(Plain).ToArray());
        var words = letters.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Any(Words.Contains) || Words.Contains(letters.Replace(" ", ""));
    }

    public static bool IsCodeBanned(string code) => Codes.Contains((code ?? "").ToUpperInvariant());

    /// <summary>A letter as itself, a digit as the letter it stands in for, anything else as a break.</summary>
    private static char Plain(char c) => c switch
    {
        >= 'a' and <= 'z' => c,
        '0' => 'o', '1' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't', '@' => 'a', '$' => 's',
        _ => ' ',
    };
}
