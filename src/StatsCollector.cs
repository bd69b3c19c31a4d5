namespace PelbeNex;

public sealed record PlayerSnapshot(
    ulong SteamId, string Name, int Team, int Kills, int Deaths, int Assists, int? HeadShots, int? Damage);

public sealed record StatLine(
    string SteamId, string Name, int Slot, int Kills, int Deaths, int Assists, int? HeadShots, int? Damage);

public static class SeriesTotals
{
    /// <summary>
    /// Null only when both sides are null, so a missing figure on one map does not erase the other
    /// map's total: Add(null, 5) is 5, Add(null, null) is null.
    /// </summary>
    static int? Add(int? a, int? b) => (a.HasValue || b.HasValue) ? (a ?? 0) + (b ?? 0) : null;

    /// <summary>
    /// Sums one map's stats into running per-player totals keyed by Steam ID.
    /// A player who switched teams between maps keeps one row — the later
    /// team/slot wins.
    /// </summary>
    public static IReadOnlyList<StatLine> Accumulate(Dictionary<string, StatLine> totals, IEnumerable<StatLine> map)
    {
        foreach (var line in map)
        {
            // The newer line supplies name and slot, while the counters are summed from both; for
            // example 10 kills then 7 kills gives 17.
            totals[line.SteamId] = totals.TryGetValue(line.SteamId, out var prior)
                ? line with
                {
                    Kills = prior.Kills + line.Kills,
                    Deaths = prior.Deaths + line.Deaths,
                    Assists = prior.Assists + line.Assists,
                    HeadShots = Add(prior.HeadShots, line.HeadShots),
                    Damage = Add(prior.Damage, line.Damage),
                }
                : line;
        }
        // The caller's dictionary is mutated in place, so it must be reused across maps to build
        // series totals.
        return totals.Values.OrderBy(l => l.Slot).ThenByDescending(l => l.Kills).ToList();
    }
}

/// <summary>
/// Collects per-player stats for the map that is ending.
///
/// Departed players are kept by RecordDeparted so a mid-match leaver is not
/// forgotten; Build is the snapshot of the map that is ending.
/// </summary>
public sealed class StatsCollector
{
    private readonly Dictionary<ulong, StatLine> _departed = [];

    /// <summary>
    /// Call between maps so departed players from a previous map are not credited to the next one.
    /// </summary>
    public void Reset() => _departed.Clear();

    /// <summary>Remember a player who has left mid-map, so their kills are still
    /// credited when this map is reported.</summary>
    public void RecordDeparted(PlayerSnapshot player, Side participant1Side)
    {
        // Players ToLine rejects, such as spectators or a zero Steam ID, are not stored, and a
        // later departure overwrites an earlier one.
        if (ToLine(player, participant1Side) is { } line)
            _departed[player.SteamId] = line;
    }

    public IReadOnlyList<StatLine> Build(IEnumerable<PlayerSnapshot> present, Side participant1Side)
    {
        var byId = new Dictionary<string, StatLine>();
        // Departed lines go in first so a player who left and rejoined is replaced by their
        // present line.
        foreach (var (steamId, line) in _departed)
            byId[steamId.ToString()] = line;

        foreach (var p in present)
            if (ToLine(p, participant1Side) is { } line)
                byId[line.SteamId] = line;

        // The Deaths tiebreak is applied here only; Accumulate orders by slot and kills alone.
        return byId.Values
            .OrderBy(l => l.Slot)
            .ThenByDescending(l => l.Kills)
            .ThenBy(l => l.Deaths)
            .ToList();
    }

    private static StatLine? ToLine(PlayerSnapshot p, Side participant1Side)
    {
        // A zero Steam ID cannot key a row, so such players are skipped.
        if (p.SteamId == 0)
            return null;
        // A player on neither team — spectator, or still in the join flow — is in no
        // roster slot.
        if (p.Team != (int)Side.CT && p.Team != (int)Side.T)
            return null;
        // Slot is team-relative: 1 for whichever side is Participant 1, else 2.
        var slot = p.Team == (int)participant1Side ? 1 : 2;
        // Negative kills/deaths/assists clamp to 0; HS/damage pass through.
        return new StatLine(
            p.SteamId.ToString(), p.Name, slot,
            Math.Max(p.Kills, 0), Math.Max(p.Deaths, 0), Math.Max(p.Assists, 0), p.HeadShots, p.Damage);
    }
}
