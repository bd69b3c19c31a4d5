// The rules, branches and error paths the jobs rest on.
using System.Net;

namespace PelbeNex;

/// <summary>
/// Each part of the plugin is checked on its own with plain objects, without a Game, and the API
/// client uses a fake message handler, so each rule and error path is reached directly.
/// </summary>
public class RuleTests
{
    private static readonly Tournament Cup = new("t", "Cup", "cs2", "in_progress");

    /// <summary>
    /// Builds a ready match in which participant 1 gets one Player per given Steam id, with ids d0,
    /// d1 and so on, while participant 2 has no players. Map and mode are passed on as given.
    /// </summary>
    private static Match MatchOf(string id = "m1", string? map = null, string? mode = "competitive",
        string name1 = "Alpha", string name2 = "Beta", params string[] steamIds) =>
        new(id, "upper", 1, 1, 1, "ready",
            new Participant("p1", name1, [], steamIds.Select((s, i) => new Player("d" + i, s, "", "")).ToList()),
            new Participant("p2", name2, []), null, null, mode, map);

    [Fact]
    public void Tracker_follows_participants_across_swaps_and_ignores_draws_early_swaps_until_reset()
    {
        var tracker = new MatchTracker(Side.CT);
        // A swap before any round is played is ignored, so participant 1 stays on CT.
        tracker.OnSidesSwapped();
        Assert.Equal(Side.CT, tracker.Participant1Side);
        // OnRoundEnd returns whether the round was counted. The value 3 is credited to participant
        // 1 on CT, while 1 returns false and changes no score.
        Assert.True(tracker.OnRoundEnd(3));
        Assert.False(tracker.OnRoundEnd(1));
        tracker.OnSidesSwapped();
        // After a counted swap the same value 3 goes to participant 2, which gives 1 to 1 with one
        // swap and participant 1 now on T.
        Assert.True(tracker.OnRoundEnd(3));
        Assert.Equal((1, 1, 1, Side.T), (tracker.Score1, tracker.Score2, tracker.Swaps, tracker.Participant1Side));
        // Reset zeroes rounds and swaps and puts participant 1 back on the starting side.
        tracker.Reset();
        Assert.Equal((0, 0, Side.CT), (tracker.Rounds, tracker.Swaps, tracker.Participant1Side));
    }

    [Fact]
    public void Match_end_is_ignored_once_and_ready_only_when_the_team_names_fit_the_scores()
    {
        // The API factory throws, so every step in this test must reach its decision without
        // calling the API.
        var session = new MatchSession(() => throw new InvalidOperationException("no API here"), () => Side.CT);
        // No bound match gives no_bound, and a bound match with no rounds counted gives no_rounds.
        Assert.Equal(new MatchEndDecision.Ignore("no_bound"), session.OnMatchEnded(0, 0));
        session.Bind(new MatchRef(MatchOf(), Cup));
        Assert.Equal(new MatchEndDecision.Ignore("no_rounds"), session.OnMatchEnded(0, 0));

        // Rounds 3, 3 and 2 leave Alpha, participant 1, at 2 and Beta at 1.
        session.OnRoundEnd(3);
        session.OnRoundEnd(3);
        session.OnRoundEnd(2);
        // The totals agree in reverse, but the names say Alpha (2 rounds) is on CT with 1.
        Assert.Equal(new MatchEndDecision.Mismatch(2, 1, 1, 2), session.OnMatchEnded(1, 2, "Alpha", "Beta"));
        // The first decision marks the map as handled, so a second end is ignored even when its
        // score agrees.
        Assert.Equal(new MatchEndDecision.Ignore("already_handled"), session.OnMatchEnded(2, 1));

        // ResetForNextMap clears the handled mark and the rounds, so the next map is judged
        // afresh.
        session.ResetForNextMap();
        session.OnRoundEnd(3);
        session.OnRoundEnd(3);
        session.OnRoundEnd(2);
        // Now Beta is on CT with 1 and Alpha on T with 2, which fits the counted 2 to 1, so the
        // result is Ready.
        Assert.Equal(new MatchEndDecision.Ready(2, 1), session.OnMatchEnded(1, 2, "Beta", "Alpha"));
    }

    [Fact]
    public void Directory_finds_by_trimmed_case_blind_prefix_and_falls_back_to_the_whole_id()
    {
        // Find trims the query and compares prefixes without regard to case. A blank query matches
        // nothing, and " ABCD " matches both ids that start with abcd.
        var all = new[] { "abcde", "abcdef", "ffff99" }.Select(id => new MatchRef(MatchOf(id), Cup)).ToList();
        Assert.Empty(MatchDirectory.Find(all, "  "));
        Assert.Equal(2, MatchDirectory.Find(all, " ABCD ").Count);
        // abcde is a prefix of abcdef, so no shorter prefix is unique and ShortId falls back to
        // the whole id. ffff99 gets ffff although one f would already be unique, so four
        // characters is the shortest it gives.
        Assert.Equal("abcde", MatchDirectory.ShortId(all, all[0]));
        Assert.Equal("ffff", MatchDirectory.ShortId(all, all[2]));
    }

    [Fact]
    public void Map_plan_rejects_unsafe_or_missing_maps_keeps_the_same_map_and_mode_and_builds_the_command()
    {
        // Only de_nuke counts as installed. The second argument of Plan is the current map, and
        // the third is compared with the match mode.
        Func<string, bool> installed = map => map == "de_nuke";
        Assert.Equal(new MapAction.Keep("no_map"), MapPlanner.Plan(MatchOf(map: " "), "de_dust2", 1, installed));
        // A map name that holds a semicolon is refused even though every map is reported as
        // installed.
        Assert.Equal(new MapAction.Invalid("de_nuke;quit"), MapPlanner.Plan(MatchOf(map: "de_nuke;quit"), "de_dust2", 1, _ => true));
        Assert.Equal(new MapAction.Invalid("de_cache"), MapPlanner.Plan(MatchOf(map: "de_cache"), "de_dust2", 1, installed));
        // The map is trimmed and compared without regard to case, so " DE_Nuke " equals de_nuke,
        // and with competitive and 1 nothing changes.
        Assert.Equal(new MapAction.Keep("already"), MapPlanner.Plan(MatchOf(map: " DE_Nuke "), "de_nuke", 1, installed));

        // The same map with wingman and 1 still needs a change, and the command sets the mode
        // before changelevel.
        var otherMode = Assert.IsType<MapAction.Change>(MapPlanner.Plan(MatchOf(map: "de_nuke", mode: "wingman"), "de_nuke", 1, installed));
        Assert.Equal("game_type 0; game_mode 2; changelevel de_nuke", MapPlanner.Command(otherMode));
        // An unknown mode such as retakes, with null as the third argument, yields a bare
        // changelevel with no mode commands.
        var unknownMode = Assert.IsType<MapAction.Change>(MapPlanner.Plan(MatchOf(map: "de_nuke", mode: "retakes"), "de_dust2", null, installed));
        Assert.Equal("changelevel de_nuke", MapPlanner.Command(unknownMode));
    }

    [Fact]
    public void Roster_takes_only_individual_steam_ids_and_enforces_only_a_fully_linked_roster()
    {
        // Only the first id passes. 12345678901234567 also has 17 digits and is still refused, and
        // a 16-digit id or null gives null.
        Assert.Equal(76561198000000011UL, RosterCheck.ParseSteamId("76561198000000011"));
        Assert.Null(RosterCheck.ParseSteamId("12345678901234567"));
        Assert.Null(RosterCheck.ParseSteamId("7656119800000001"));
        Assert.Null(RosterCheck.ParseSteamId(null));

        // Enforcing needs at least one player and every Steam id parsed. One id in STEAM_0 form,
        // or no players at all, turns it off.
        Assert.True(RosterCheck.CanEnforce(MatchOf(steamIds: ["76561198000000011"])));
        Assert.False(RosterCheck.CanEnforce(MatchOf(steamIds: ["76561198000000011", "STEAM_0:1:1"])));
        Assert.False(RosterCheck.CanEnforce(MatchOf()));
    }

    [Fact]
    public void Stats_keep_departed_players_drop_spectators_clamp_negatives_and_sum_null_figures()
    {
        var stats = new StatsCollector();
        // The snapshot arguments start with Steam id, name, team, kills and deaths. The asserted
        // lines show that team 3, with participant 1 on CT, becomes slot 1 and team 2 becomes slot
        // 2.
        stats.RecordDeparted(new PlayerSnapshot(1, "Gone", 2, 5, 3, 0, null, null), Side.CT);
        stats.RecordDeparted(new PlayerSnapshot(2, "Back", 3, 1, 1, 1, 1, 100), Side.CT);
        var lines = stats.Build(
        [
            new PlayerSnapshot(2, "Back", 3, 4, -1, 0, 2, 300),
            new PlayerSnapshot(3, "Spectator", 1, 9, 0, 0, 0, 0),
            new PlayerSnapshot(0, "No id", 3, 9, 0, 0, 0, 0),
        ], Side.CT);
        // Present players come first, then departed ones. Back's present snapshot replaces its
        // departed one and its deaths of -1 clamp to 0, while the spectator on team 1 and the
        // player with id 0 are dropped.
        Assert.Equal([("2", 1, 4, 0), ("1", 2, 5, 3)], lines.Select(l => (l.SteamId, l.Slot, l.Kills, l.Deaths)));

        var totals = new Dictionary<string, StatLine>();
        // The first call seeds the totals, and the second adds Gone again with HeadShots 4. Kills
        // become 5 plus 5, head shots go from null to 4, and damage stays null because both values
        // are null.
        SeriesTotals.Accumulate(totals, lines);
        var gone = SeriesTotals.Accumulate(totals, [lines[1] with { HeadShots = 4 }]).Single(l => l.SteamId == "1");
        Assert.Equal((10, 4, (int?)null), (gone.Kills, gone.HeadShots, gone.Damage));
        // Reset forgets departed players, so a build from an empty list is empty.
        stats.Reset();
        Assert.Empty(stats.Build([], Side.CT));
    }

    [Fact]
    public void Team_names_lose_console_characters_are_capped_and_fall_back()
    {
        // Quotes and semicolons are removed while spaces stay, which gives Team one quit.
        Assert.Equal("Team one quit", TeamNames.Sanitize("Team \"one\"; quit", "x"));
        // A 40-character name is cut to MaxLength.
        Assert.Equal(TeamNames.MaxLength, TeamNames.Sanitize(new string('a', 40), "x").Length);
        // A name that is empty after stripping, or null, gives the fallback.
        Assert.Equal("Team 1", TeamNames.Sanitize(" ;; ", "Team 1"));
        Assert.Equal("Team 1", TeamNames.Sanitize(null!, "Team 1"));
    }

    /// <summary>
    /// Answers each request with the next queued status and body and records the method, URL and
    /// Authorization header. Queue.Dequeue throws if more requests arrive than answers were given.
    /// </summary>
    private sealed class Answers(params (HttpStatusCode Status, string Body)[] answers) : HttpMessageHandler
    {
        private readonly Queue<(HttpStatusCode Status, string Body)> _answers = new(answers);
        public List<string> Seen { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen.Add($"{request.Method} {request.RequestUri!.AbsoluteUri} {request.Headers.Authorization}");
            var (status, body) = _answers.Dequeue();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task Api_client_retries_server_errors_with_backoff_but_not_client_errors_and_reads_error_bodies()
    {
        var waits = new List<double>();
        // The last constructor argument replaces the wait between attempts, so the test records
        // the delays instead of sleeping.
        ApiClient Client(Answers answers) =>
            new("http://api.test/", "key", "en", 5, 3, answers, span => { waits.Add(span.TotalSeconds); return Task.CompletedTask; });

        // One 503 then a 200 makes the client retry once after a 1-second wait, and it sends the
        // key as a Bearer header both times.
        var recovered = new Answers((HttpStatusCode.ServiceUnavailable, "<html>"), (HttpStatusCode.OK, """{"tournaments":[]}"""));
        Assert.Empty(await Client(recovered).ListTournamentsAsync());
        Assert.Equal(["GET http://api.test/tournaments Bearer key", "GET http://api.test/tournaments Bearer key"], recovered.Seen);
        Assert.Equal([1.0], waits);

        // A 404 is not retried. Code and message come from the JSON body, and the space in the id
        // is escaped as %20 in the path.
        var refused = new Answers((HttpStatusCode.NotFound, """{"error":"Unknown match","code":"MATCH_NOT_FOUND"}"""));
        var error = await Assert.ThrowsAsync<ApiException>(() => Client(refused).PostScoreAsync("m 1", 1, 0));
        Assert.Equal((404, "MATCH_NOT_FOUND", "Unknown match", false), (error.Status, error.Code, error.Message, error.Retryable));
        Assert.Equal(["POST http://api.test/matches/m%201/result Bearer key"], refused.Seen);

        waits.Clear();
        // Three 502s use up the attempts, with waits of 1 and then 2 seconds. The HTML body holds
        // no JSON error, so code and message fall back to HTTP_502 and HTTP 502.
        var down = new Answers((HttpStatusCode.BadGateway, "<html>"), (HttpStatusCode.BadGateway, "<html>"), (HttpStatusCode.BadGateway, "<html>"));
        error = await Assert.ThrowsAsync<ApiException>(() => Client(down).ListMatchesAsync("t", null));
        Assert.Equal((502, "HTTP_502", "HTTP 502"), (error.Status, error.Code, error.Message));
        Assert.Equal([1.0, 2.0], waits);
    }

    [Fact]
    public void Messages_pick_english_only_for_en_and_give_a_missing_key_back()
    {
        // The language check ignores case, so EN gives English, and any other code, de here, falls
        // back to Polish.
        Assert.Equal(Messages.En["unbound"], new Messages("EN").Get("unbound"));
        Assert.Equal(Messages.Pl["unbound"], new Messages("de").Get("unbound"));
        // A key with no text comes back as itself, and its arguments are ignored.
        Assert.Equal("no_such_key", new Messages("en").Get("no_such_key", 1));
        // Both tables must hold the same keys, so no language lacks a message.
        Assert.Equal(Messages.Pl.Keys.Order(), Messages.En.Keys.Order());
    }

    [Fact]
    public void Config_counts_a_blank_or_placeholder_key_as_missing_and_only_t_as_the_t_side()
    {
        // The key is trimmed before it is compared, so the placeholder with spaces and a blank key
        // both count as not configured.
        Assert.False(new ZalsavikConfig { ApiKey = $" {ZalsavikConfig.KeyPlaceholder} " }.KeyConfigured);
        Assert.False(new ZalsavikConfig { ApiKey = "  " }.KeyConfigured);
        Assert.True(new ZalsavikConfig { ApiKey = "key" }.KeyConfigured);
        // Only t, in any case, means the T side, and anything else, tt here, gives CT.
        Assert.Equal(Side.T, new ZalsavikConfig { Participant1StartsAs = "T" }.StartSide);
        Assert.Equal(Side.CT, new ZalsavikConfig { Participant1StartsAs = "tt" }.StartSide);
    }
}
