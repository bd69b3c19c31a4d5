using System.Text.RegularExpressions;

namespace PelbeNex;

/// <summary>
/// Decides what to do about the map of a bound match. The panel only knows a map *name*, so anything
/// that is not a valid map on this server is rejected here rather than being handed to the server:
/// a malformed name would make <c>changelevel</c> fail and leave the match on the wrong map with no
/// obvious cause.
/// </summary>
public static partial class MapPlanner
{
    /// <summary>
    /// Only lowercase ASCII letters, digits and underscores, 1 to 48 characters, so the name cannot
    /// carry spaces, semicolons or other console commands into the changelevel line.
    /// </summary>
    [GeneratedRegex("^[a-z0-9_]{1,48}$")]
    private static partial Regex SafeMap();

    /// <param name="isMapValid">Answers whether the map exists on this server. Kept as a delegate so
    /// the decision stays testable without a file system.</param>
    /// <param name="currentGameMode">Null when the engine has not reported a game mode yet.</param>
    public static MapAction Plan(Match match, string currentMap, int? currentGameMode, Func<string, bool> isMapValid)
    {
        // Trimmed and lowercased before the checks, so " DE_Mirage " is tested and changed to as
        // "de_mirage".
        string? name = match.CurrentMap?.Trim().ToLowerInvariant();
        // No map set on the match is not an error: the server simply stays where it is.
        if (string.IsNullOrEmpty(name))
        {
            return new MapAction.Keep("no_map");
        }
        // The pattern is checked first, so isMapValid only ever sees names that passed it.
        if (!SafeMap().IsMatch(name) || !isMapValid(name))
        {
            return new MapAction.Invalid(name);
        }

        // An unknown mode gives null, and the mode is then left alone and only the map is
        // compared.
        ModeSettings? mode = ModeCatalog.Find(match.GameMode);
        // Map names are compared case-insensitively, so "de_mirage" and "DE_Mirage" are the same map.
        bool sameMap = string.Equals(name, currentMap, StringComparison.OrdinalIgnoreCase);
        // A game mode not yet reported (null) never equals a known mode, so the map is changed
        // even when the name already matches.
        bool sameMode = mode is null || currentGameMode == mode.GameMode;
        return sameMap && sameMode ? new MapAction.Keep("already") : new MapAction.Change(name, mode);
    }

    /// <summary>
    /// The console line that switches the map: the game mode is applied first so the server reloads
    /// once with the right rules instead of flipping between modes on a half-loaded level.
    /// </summary>
    public static string Command(MapAction.Change change)
    {
        // Without mode settings only the level is changed and the server keeps its current
        // game_type and game_mode.
        if (change.Mode is null)
        {
            return $"changelevel {change.Map}";
        }
        return $"game_type {change.Mode.GameType}; game_mode {change.Mode.GameMode}; changelevel {change.Map}";
    }
}
