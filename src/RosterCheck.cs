namespace PelbeNex;

/// <summary>One side of a match, named for the match record ("Participant 1" /
/// "Participant 2"), so roster lines can label a team by the side the API gave it.</summary>
public sealed record RosterEntry(int Slot, string ParticipantName, string DiscordUserId, ulong? SteamId, PlayerStatus Status);

/// <summary>
/// Reconciles the match roster against who is presently connected.
///
/// The roster decides who may take buttons and slots, and the expected-player
/// count a backup server waits for before going live. Each participant carries
/// their Discord ID and — once they have linked on the portal — a Steam ID.
/// Everything here is pure, so the hot paths (player connecting, the
/// waiting-for-players countdown) never block on the API.
/// </summary>
public static class RosterCheck
{
    /// <summary>Player.SteamId is a 64-bit decimal string. Anything that isn't
    /// a 17-digit individual Steam account ID is treated as not linked rather than
    /// thrown on.</summary>
    public static ulong? ParseSteamId(string? raw)
    {
        // The prefix check narrows accepted values to individual accounts; a well-formed 17-digit
        // number with another prefix still counts as not linked, and null or empty input yields
        // null without throwing.
        return raw is { Length: 17 } && ulong.TryParse(raw, out var n) && raw.StartsWith("7656119", StringComparison.Ordinal) ? n : null;
    }

    /// <summary>
    /// Side 1 is always yielded before side 2, so Evaluate lists every Participant 1 entry ahead of
    /// Participant 2.
    /// </summary>
    private static IEnumerable<(int slot, Participant? side)> Slots(Match match)
    {
        yield return (1, match.Participant1);
        yield return (2, match.Participant2);
    }

    /// <summary>Every participant, with whether they are connected right now.
    /// <paramref name="connected"/> is a snapshot keyed by Steam ID — nothing in
    /// here reaches back for the live game.</summary>
    public static List<RosterEntry> Evaluate(Match match, IReadOnlyCollection<ulong> connected)
    {
        var result = new List<RosterEntry>();
        foreach (var (slot, side) in Slots(match))
        {
            // A missing side contributes no entries instead of failing, so a half-provisioned
            // match still evaluates.
            if (side is null) continue;
            foreach (var player in side.PlayersOrEmpty)
            {
                var steamId = ParseSteamId(player.SteamId);
                // Not linked takes precedence: without a parsed ID there is nothing to look up in
                // the connected snapshot.
                var status = steamId is null
                    ? PlayerStatus.NotLinked
                    : connected.Contains(steamId.Value) ? PlayerStatus.Connected : PlayerStatus.NotConnected;
                // Duplicates are not merged; a player listed twice yields two entries.
                result.Add(new RosterEntry(slot, side.Name, player.DiscordUserId, steamId, status));
            }
        }
        return result;
    }

    /// <summary>Whether this Steam ID belongs to a participant at all — the
    /// spectator branch. Only a linked ID can ever be expected.</summary>
    public static bool IsExpected(Match match, ulong steamId) =>
        Slots(match).Any(s => s.side is not null && s.side.PlayersOrEmpty.Any(p => ParseSteamId(p.SteamId) == steamId));

    /// <summary>Participants the API has no Steam ID for yet — they link on the portal.</summary>
    public static int NotLinkedCount(Match match) =>
        Slots(match).Sum(s => s.side is null ? 0 : s.side.PlayersOrEmpty.Count(p => ParseSteamId(p.SteamId) is null));

    /// <summary>How many players the roster names at all. Zero means the match is
    /// not provisioned with rosters.</summary>
    public static int PlayerCount(Match match) =>
        Slots(match).Sum(s => s.side?.PlayersOrEmpty.Count ?? 0);

    /// <summary>Roster is enforceable only when it is present and fully linked: an
    /// unlinked participant would be locked out, and an incomplete expected-player
    /// count would let the match go live with a team missing.</summary>
    public static bool CanEnforce(Match match) =>
        PlayerCount(match) > 0 && NotLinkedCount(match) == 0;
}
