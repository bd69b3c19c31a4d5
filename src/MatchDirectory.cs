namespace PelbeNex;

/// <summary>
/// Finds ready matches by (partial) id. Kept apart from <see cref="MatchSession"/> so the matching
/// rules and the shortest-unique-prefix calculation can be unit tested without the game or HTTP.
/// </summary>
public static class MatchDirectory
{
    /// <summary>Matches whose id starts with the given prefix, case-insensitively.</summary>
    public static List<MatchRef> Find(IReadOnlyList<MatchRef> all, string prefix)
    {
        // Surrounding spaces from chat input are ignored; an empty or blank prefix finds nothing,
        // never every match.
        string needle = prefix.Trim();
        if (needle.Length == 0)
        {
            return new List<MatchRef>();
        }
        return all.Where(m => m.Match.Id.StartsWith(needle, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// The shortest prefix of this match's own id that identifies it uniquely among the open matches,
    /// which is what chat output should show so the operator can copy it into <c>match</c>.
    /// </summary>
    public static string ShortId(IReadOnlyList<MatchRef> all, MatchRef match)
    {
        string id = match.Match.Id;
        // Starts at four characters so short ids are still readable. For ids "abcd12" and "abcd34"
        // the result is "abcd1". The full id is only reached when no shorter prefix is unique.
        for (int length = 4; length < id.Length; length++)
        {
            if (Find(all, id[..length]).Count == 1)
            {
                return id[..length];
            }
        }
        return id;
    }
}
