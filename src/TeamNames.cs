namespace PelbeNex;

/// <summary>
/// Team names for mp_teamname_1/2. A team name flows into a console command
/// (`mp_teamname_1 "<name>"`), so this filter keeps only letters, digits,
/// spaces and the characters ! ' ( ) + - . [ ] _; anything else is removed, at
/// most 32 characters are kept, and an empty result falls back.
/// </summary>
public static class TeamNames
{
    public const int MaxLength = 32;

    public static string Sanitize(string? name, string fallback)
    {
        var kept = new System.Text.StringBuilder();
        // A null name is treated as empty, so it ends in the fallback.
        foreach (var ch in name ?? "")
        {
            // A space too: `mp_teamname_1 "<name>"` is a quoted arg, so a
            // multi-word name has to survive.
            if (char.IsLetterOrDigit(ch) || ch is ' ' or '!' or '\'' or '(' or ')' or '+' or '-' or '.' or '[' or ']' or '_')
                kept.Append(ch);
            // The cap counts kept characters before trimming, so leading spaces consume room and
            // the result can be shorter than 32.
            if (kept.Length >= MaxLength) break;
        }
        // Trim can empty a name of spaces only, which then falls back.
        var result = kept.ToString().Trim();
        return result.Length > 0 ? result : fallback;
    }
}
