// One test a job of the plugin, typed as lines at the example server.
namespace PelbeNex;

using static Game;

/// <summary>
/// Each test runs against a fresh Game created in a using declaration or block, so it is disposed
/// when the test ends. The optional dictionary given to the constructor overrides config values by
/// name, such as ApiKey, Language or ChangeMapOnBind below.
/// </summary>
public class JobTests
{
    [Fact]
    public void Status_counts_the_tournaments_in_progress()
    {
        using var game = new Game();
        game.Send("css_zalsavik status");
        // WaitFor gets the line that Text builds from a message key and its arguments, so the test
        // passes only when status_ok appears with the count 2.
        game.WaitFor(Text("status_ok", 2));
    }

    [Fact]
    public void Matches_lists_the_ready_matches_with_their_shortest_unique_ids()
    {
        using var game = new Game();
        game.Send("css_zalsavik matches");
        // Ids are printed as their shortest unique prefixes. a8e2 needs four characters, while
        // e19d4a needs six because e19d alone matches more than one match, as the match_ambiguous
        // step in the next test shows.
        game.WaitFor(Text("match_line", "a8e2", "Wingman Weekend", "Gale", "Frost", 1));
        game.WaitFor(Text("match_line", "e19d4a", "Spring Cup", "Lynx", "Harriers", 1));
        // The leading space limits the check to an id as it is printed in a line, so the match
        // whose id starts f03b must not be listed at all.
        Assert.DoesNotContain(" f03b", game.Output);
    }

    [Fact]
    public void Match_sets_team_names_publishes_the_address_changes_the_map_and_notes_unlinked_players()
    {
        using var game = new Game();
        // The argument checks come in order: no id gives the usage text, an id that matches
        // nothing gives match_not_found, and a prefix shared by two matches gives match_ambiguous.
        game.Send("css_zalsavik match");
        game.WaitFor(Text("match_usage"));
        game.Send("css_zalsavik match zzzz");
        game.WaitFor(Text("match_not_found", "zzzz"));
        game.Send("css_zalsavik match e19d");
        game.WaitFor(Text("match_ambiguous", "e19d"));

        // The id is given in upper case, so the lookup must ignore case to find match a8e2.
        game.Bind("A8E2", "Gale", "Frost");
        // Console commands the plugin runs appear in the output prefixed with "> ". The team names
        // sit inside quotes, and RuleTests shows Sanitize removing quote characters from names.
        game.WaitFor("> mp_teamname_1 \"Gale\"\n> mp_teamname_2 \"Frost\"");
        game.WaitFor(Text("server_shared", "127.0.0.1:27015"));
        game.WaitFor(Text("match_unlinked", 1, 4));
        // A wingman match sets game_type 0 and game_mode 2 before changelevel, which is the same
        // string MapPlanner.Command builds for a mode change.
        game.WaitFor("> game_type 0\n> game_mode 2\n> changelevel de_vertigo");
        game.WaitFor(Text("map_changing", "de_vertigo", "wingman"));
        // The stored match is read back as JSON, which proves the published address was saved on
        // the match under server.address and was not only printed.
        Assert.Equal("127.0.0.1:27015", (string?)game.Match(Wingman)["server"]!["address"]);
    }

    [Fact]
    public void Match_without_address_or_map_change_gives_hints_and_rejects_a_map_not_installed()
    {
        // An empty PublicAddress leaves nothing to publish, and ChangeMapOnBind set to false keeps
        // the current map, so the bind steps below give hints instead of running commands.
        using var game = new Game(new() { ["PublicAddress"] = "", ["ChangeMapOnBind"] = false });
        // de_cache is not an installed map here, so binding rejects it with map_invalid, which
        // also names de_dust2 as its second argument.
        game.EditMatch(Single, m => m["map"] = "de_cache");
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.WaitFor(Text("server_not_configured"));
        game.WaitFor(Text("map_invalid", "de_cache", "de_dust2"));
        game.Bind("e19d4a", "Lynx", "Harriers");
        // With a valid map but ChangeMapOnBind off, the plugin only suggests de_nuke through
        // map_hint.
        game.WaitFor(Text("map_hint", "de_nuke"));
        // No address was configured, so the match record gets no server entry at all.
        Assert.Null(game.Match(Single)["server"]);
        Assert.DoesNotContain("changelevel de_nuke", game.Output);
    }

    [Fact]
    public void Veto_wait_changes_to_the_first_map_once_the_veto_is_done()
    {
        using var game = new Game();
        // Match c7a4 is still in its veto, so binding only reports veto_waiting and changes no map
        // yet.
        game.Bind("c7a4", "Stone Fox", "Night Shift");
        game.WaitFor(Text("veto_waiting"));
        // Only the stored match changes here and no command is sent. The chat line and the
        // changelevel therefore prove that the plugin checks the match again after binding.
        game.EditMatch(Veto, m => { m["vetoStatus"] = "done"; m["map"] = "de_anubis"; });
        game.WaitFor(Chat("veto_done", "de_anubis"), 20);
        game.WaitFor("> changelevel de_anubis");
    }

    [Fact]
    public void Roster_shows_each_player_on_or_off_the_server_or_unlinked()
    {
        using var game = new Game();
        game.Bind("a8e2", "Gale", "Frost");
        // The connect command takes a Steam id, a side and the player name, and the name may
        // contain spaces.
        game.Send("connect 76561198000000111 ct Gale One");
        game.Send("css_zalsavik roster");
        // The three roster lines cover the three states in the test name: a linked player who is
        // connected, a roster entry with no linked account, and a linked player who is absent.
        game.WaitFor(Text("roster_connected", "Gale", "420000000000000011"));
        game.WaitFor(Text("roster_not_linked", "Gale", "420000000000000012"));
        game.WaitFor(Text("roster_not_connected", "Frost", "420000000000000021"));
    }

    [Fact]
    public void Score_shows_the_rounds_counted_for_each_participant()
    {
        using var game = new Game();
        game.Send("css_zalsavik score");
        // Before any bind, score gives no_bound rather than a zero score.
        game.WaitFor(Text("no_bound"));
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.Send("round ct");
        game.Send("round ct");
        game.Send("round t");
        game.Send("css_zalsavik score");
        // Northwind starts on CT by default, so two CT wins and one T win give 2 to 1. The last
        // two arguments follow the rounds played and the half-time swaps, 3 and 0 here, as the
        // later half-time and newmatch tests confirm.
        game.WaitFor(Text("score_line", "Northwind", 2, 1, "Red Harbor", 3, 0));
    }

    [Fact]
    public void Stats_sends_the_figures_of_the_players_on_the_server()
    {
        using var game = new Game();
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.Send("css_zalsavik stats");
        // Before any player connects, stats has nothing to send and prints stats_none.
        game.WaitFor(Text("stats_none"));
        game.Send("connect 76561198000000011 ct Alice");
        game.Send("connect 76561198000000021 t Bob");
        // The stats line sets the figures for one player by Steam id. The assertion below shows
        // that its first figure is kills and its last is damage.
        game.Send("stats 76561198000000011 20 10 3 9 2100");
        game.Send("css_zalsavik stats");
        game.WaitFor(Text("stats_sent", 2));
        var stats = game.Match(Single)["stats"]!.AsArray();
        // Alice joined on CT, the side participant 1 starts on, so she gets slot 1. Bob joined on
        // T and has no stats line, so he is sent with zeros.
        Assert.Equal([("Alice", 1, 20, 2100), ("Bob", 2, 0, 0)],
            stats.Select(p => ((string)p!["name"]!, (int)p["slot"]!, (int)p["kills"]!, (int)p["damage"]!)));
    }

    [Fact]
    public void Map_rereads_the_match_and_changes_to_its_map_and_mode()
    {
        // With ChangeMapOnBind off, binding only hints at the map, so the later map command is the
        // only source of a changelevel.
        using var game = new Game(new() { ["ChangeMapOnBind"] = false });
        game.Bind("a8e2", "Gale", "Frost");
        game.WaitFor(Text("map_hint", "de_vertigo"));
        // The stored map is edited after binding, which shows that css_zalsavik map reads the
        // match again instead of using the map seen at bind time.
        game.EditMatch(Wingman, m => m["map"] = "de_overpass");
        game.Send("css_zalsavik map");
        game.WaitFor(Text("map_changing", "de_overpass", "wingman"));
        game.WaitFor("> game_type 0\n> game_mode 2\n> changelevel de_overpass");
    }

    [Fact]
    public void Live_runs_the_live_config_of_the_match_mode()
    {
        using var game = new Game();
        game.Bind("a8e2", "Gale", "Frost");
        game.Send("css_zalsavik live");
        // The live config file is chosen by the match mode, wingman here, and mp_maxrounds 16
        // follows it.
        game.WaitFor("> exec zalsavik/zalsavik_live_wingman\n> mp_maxrounds 16");
        game.WaitFor(Text("live_started", "wingman"));
    }

    [Fact]
    public void Report_checks_its_numbers_sends_the_result_and_unbinds()
    {
        using var game = new Game();
        game.Send("css_zalsavik report 13");
        // One number is not enough, so the usage text comes back.
        game.WaitFor(Text("report_usage"));
        game.Send("css_zalsavik report 13 1000");
        // 1000 is rejected with bad_number even though no match is bound, so the numbers are
        // checked before the binding.
        game.WaitFor(Text("bad_number"));
        game.Bind("a8e2", "Gale", "Frost");
        game.Send("css_zalsavik report 13 7");
        // The last argument is the localized finished text. The automatic report in the single-map
        // test passes an empty string in that place.
        game.WaitFor(Text("report_sent", "Gale", 13, 7, "Frost", Text("finished")));
        var match = game.Match(Wingman);
        Assert.Equal(("done", 13, 7), ((string?)match["status"], (int)match["score1"]!, (int)match["score2"]!));
        game.Send("css_zalsavik score");
        // A sent report releases the server, so score no longer finds a bound match.
        game.WaitFor(Text("no_bound"));
    }

    [Fact]
    public void Walkover_records_the_winner_and_unbinds()
    {
        using var game = new Game();
        game.Send("css_zalsavik walkover 3");
        // 3 is refused with the usage text before any match is bound.
        game.WaitFor(Text("walkover_usage"));
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.Send("css_zalsavik walkover 2");
        game.WaitFor(Text("walkover_sent", "Red Harbor"));
        // Walkover 2 names Red Harbor, participant 2, and stores 2 as walkoverWinnerSlot.
        Assert.Equal(2, (int)game.Match(Single)["walkoverWinnerSlot"]!);
        game.Send("css_zalsavik score");
        game.WaitFor(Text("no_bound"));
    }

    [Fact]
    public void Retrymap_sends_again_a_series_map_result_the_api_refused()
    {
        using var game = new Game();
        game.Send("css_zalsavik retrymap");
        game.WaitFor(Text("series_nothing_pending"));
        game.Bind("b52e", "Iron Owls", "Blue Comets");
        game.Send("round ct");
        // Renaming the stored match makes the API answer Unknown match for the series id, so the
        // map result is refused at matchend.
        game.EditMatch(Series, m => m["id"] = "lost");
        game.Send("matchend");
        game.WaitFor(Chat("api_error", "Unknown match " + Series));
        // After the refusal the plugin keeps the result and says series_retry.
        game.WaitFor(Chat("series_retry"));
        game.EditMatch("lost", m => m["id"] = Series);
        game.Send("css_zalsavik retrymap");
        // With the id restored, retrymap sends the held result again. The series then stands at 1
        // to 0 with de_nuke next, and the first map is stored as done.
        game.WaitFor(Chat("series_status", 1, 0, "de_nuke"));
        Assert.Equal("done", (string?)game.Match(Series)["maps"]![0]!["status"]);
    }

    [Fact]
    public void Unbind_releases_the_server_from_the_match()
    {
        using var game = new Game();
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.Send("css_zalsavik unbind");
        // Unbind answers with unbound, and live then finds no match to act on.
        game.WaitFor(Text("unbound"));
        game.Send("css_zalsavik live");
        game.WaitFor(Text("no_bound"));
    }

    [Fact]
    public void Every_action_that_needs_the_api_says_the_key_is_not_set()
    {
        using var game = new Game(new() { ["ApiKey"] = ZalsavikConfig.KeyPlaceholder });
        // These ten actions each need the API, while unbind, sent after them, does not.
        string[] actions = ["status", "matches", "match 3f9c", "roster", "stats", "retrymap", "map", "live", "report 1 0", "walkover 1"];
        foreach (var action in actions) game.Send("css_zalsavik " + action);
        // Exact lines are counted, which proves that each action printed key_missing once.
        Assert.Equal(actions.Length, game.Output.Split('\n').Count(line => line == Text("key_missing")));
        game.Send("css_zalsavik unbind");
        game.WaitFor(Text("unbound"));
    }

    [Fact]
    public void Config_load_sets_language_api_and_key_and_warns_when_the_key_is_missing()
    {
        // Messages with pl gives the Polish texts the plugin must print once Language is set to
        // pl.
        var polish = new Messages("pl");
        using (var game = new Game(new() { ["Language"] = "pl" }))
        {
            game.Send("css_zalsavik status");
            game.WaitFor(polish.Get("status_ok", 2));
        }
        using (var game = new Game(new() { ["Language"] = "pl", ["ApiKey"] = "" }))
        {
            // With an empty key the plugin warns through its logger as soon as it loads, in the
            // configured language, without any command being sent.
            game.WaitFor("warn: GaltaLor[0] " + polish.Get("key_missing"));
        }
    }

    [Fact]
    public void Map_start_applies_names_and_warmup_and_on_later_series_maps_the_live_config()
    {
        using var game = new Game();
        game.Bind("b52e", "Iron Owls", "Blue Comets");
        // b52e is a series whose first map is de_inferno.
        game.WaitFor("> changelevel de_inferno");
        // When the first series map starts, the plugin applies team names and warmup but not the
        // live config, and the next assertion checks that the live config is absent.
        game.WaitFor("> mp_teamname_2 \"Blue Comets\"\n> exec zalsavik/zalsavik_warmup", 6);
        Assert.DoesNotContain("exec zalsavik/zalsavik_live", game.Output);

        // Marking the first map done and the second live makes the map command move the series on
        // to de_nuke.
        game.EditMatch(Series, m => { m["maps"]![0]!["status"] = "done"; m["maps"]![1]!["status"] = "live"; });
        game.Send("css_zalsavik map");
        game.WaitFor("> changelevel de_nuke");
        // Clearing the output means the waits below can only be met by lines printed after the
        // change to de_nuke.
        game.Clear();
        game.WaitFor("> mp_teamname_1 \"Iron Owls\"\n> mp_teamname_2 \"Blue Comets\"\n> exec zalsavik/zalsavik_warmup", 6);
        // On a later series map the live config runs by itself after warmup is set, and the chat
        // reports it with the competitive mode.
        game.WaitFor("> exec zalsavik/zalsavik_live\n", 6);
        game.WaitFor(Chat("live_started", "competitive"));
    }

    [Fact]
    public void Rounds_count_for_the_participant_on_the_winning_side_across_half_times()
    {
        // Participant 1 starts on T, so round t gives Northwind 1. The first halftime puts
        // Northwind on CT and round ct gives it 2, then round t goes to Red Harbor. The second
        // halftime puts Northwind back on T and round t gives it 3, ending at 3 to 1 after 4
        // rounds and 2 swaps.
        using var game = new Game(new() { ["Participant1StartsAs"] = "t" });
        game.Bind("3f9c", "Northwind", "Red Harbor", "T");
        game.Send("round t");
        game.Send("halftime");
        game.Send("round ct");
        game.Send("round t");
        game.Send("halftime");
        game.Send("round t");
        game.Send("css_zalsavik score");
        game.WaitFor(Text("score_line", "Northwind", 3, 1, "Red Harbor", 4, 2));
    }

    [Fact]
    public void Unexpected_player_is_warned_about_or_kicked_when_the_roster_is_fully_linked()
    {
        // Enforcement is on, yet for a8e2, whose roster is not fully linked, an unknown player
        // only gets a warning.
        using var game = new Game(new() { ["KickUnexpectedPlayers"] = true });
        game.Bind("a8e2", "Gale", "Frost");
        game.Send("connect 76561198000000999 t Mallory");
        game.WaitFor(Chat("unexpected_warn", "Mallory"));
        game.Bind("3f9c", "Northwind", "Red Harbor");
        // 3f9c has a fully linked roster, so Alice stays while Eve, who is not on it, is kicked.
        game.Send("connect 76561198000000011 ct Alice");
        game.Send("connect 76561198000000998 ct Eve");
        game.WaitFor(Chat("unexpected_kick", "Eve"));
        Assert.Contains("> kickid 3", game.Output);
        // Mallory is still on the server, so binding another match does not remove players who
        // joined earlier.
        Assert.Equal(["Mallory", "Alice"], CounterStrikeSharp.API.Utilities.GetPlayers().Select(p => p.PlayerName));
    }

    [Fact]
    public void A_player_who_left_still_counts_when_the_map_ends()
    {
        using var game = new Game();
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.WaitFor("> changelevel de_mirage");
        game.Send("connect 76561198000000011 ct Alice");
        game.Send("connect 76561198000000021 t Bob");
        // Bob's figures are recorded before he leaves, and these are what must survive the
        // disconnect.
        game.Send("stats 76561198000000021 5 7 1 2 600");
        game.Send("disconnect 76561198000000021");
        game.Send("round ct");
        game.Send("matchend");
        game.WaitFor(Chat("stats_sent", 2));
        var bob = game.Match(Single)["stats"]!.AsArray().Single(p => (string?)p!["name"] == "Bob")!;
        // Bob still counts at map end, in slot 2 with his 5 kills and 600 damage, even though he
        // left before the last round.
        Assert.Equal((2, 5, 600), ((int)bob["slot"]!, (int)bob["kills"]!, (int)bob["damage"]!));
    }

    [Fact]
    public void Single_map_end_sends_a_score_that_agrees_and_holds_one_that_does_not()
    {
        using (var game = new Game())
        {
            game.Bind("3f9c", "Northwind", "Red Harbor");
            game.WaitFor("> changelevel de_mirage");
            game.Send("round ct");
            game.Send("round ct");
            game.Send("round t");
            game.Send("matchend");
            // Two CT wins and one T win give 2 to 1, which agrees with the game's own score. With
            // AutoReport on, the result is sent and the match becomes done.
            game.WaitFor(Chat("match_ended_auto", "Northwind", 2, 1, "Red Harbor"));
            game.WaitFor(Chat("report_sent", "Northwind", 2, 1, "Red Harbor", ""));
            Assert.Equal("done", (string?)game.Match(Single)["status"]);
        }
        using (var game = new Game(new() { ["AutoReport"] = false }))
        {
            game.Bind("3f9c", "Northwind", "Red Harbor");
            game.WaitFor("> changelevel de_mirage");
            game.Send("connect 76561198000000011 ct Alice");
            game.Send("round ct");
            game.Send("matchend");
            // With AutoReport off, an agreeing score only asks for confirmation. Stats are still
            // sent, but the match stays ready.
            game.WaitFor(Chat("match_ended_confirm", "Northwind", 1, 0, "Red Harbor"));
            game.WaitFor(Chat("stats_sent", 1));
            Assert.Equal("ready", (string?)game.Match(Single)["status"]);
        }
        using (var game = new Game(new() { ["ChangeMapOnBind"] = false }))
        {
            // A round won before binding is on the scoreboard but was not counted.
            game.Send("round t");
            game.Bind("3f9c", "Northwind", "Red Harbor");
            game.Send("connect 76561198000000011 ct Alice");
            game.Send("round ct");
            game.Send("matchend");
            // The game's scoreboard shows 1 to 1 while the plugin counted 1 to 0, so the score is
            // held as a mismatch and the match stays ready.
            game.WaitFor(Chat("match_ended_mismatch", 1, 0, 1, 1));
            game.WaitFor(Chat("stats_sent", 1));
            Assert.Equal("ready", (string?)game.Match(Single)["status"]);
        }
    }

    [Fact]
    public void Series_map_end_sends_totals_and_the_map_result_then_plays_on_to_the_series_end()
    {
        using var game = new Game();
        game.Bind("b52e", "Iron Owls", "Blue Comets");
        game.WaitFor("> changelevel de_inferno");
        game.Send("connect 76561198000000031 ct Owl");
        game.Send("stats 76561198000000031 10 2 1 4 900");
        game.Send("round ct");
        game.Send("round ct");
        game.Send("matchend");
        // Two CT wins end the first map 2 to 0 and make the series 1 to 0 with de_nuke next, and
        // the server then changes to de_nuke.
        game.WaitFor(Chat("series_map_ended", 1, "de_inferno", 2, 0));
        game.WaitFor(Chat("series_status", 1, 0, "de_nuke"));
        game.WaitFor("> changelevel de_nuke", 15);

        game.Send("stats 76561198000000031 7 3 0 2 600");
        game.Send("round ct");
        game.Send("matchend");
        // Winning the second map ends the series at 2 to 0, so the stored scores count maps won,
        // not rounds.
        game.WaitFor(Chat("series_over", 2, 0));
        var match = game.Match(Series);
        Assert.Equal(("done", 2, 0), ((string?)match["status"], (int)match["score1"]!, (int)match["score2"]!));
        // The third map is not played once the series is decided, and it is marked skipped.
        Assert.Equal("skipped", (string?)match["maps"]![2]!["status"]);
        // Kills are summed over the series: 10 on the first map and 7 on the second give 17.
        Assert.Equal(17, (int)match["stats"]![0]!["kills"]!);
    }

    [Fact]
    public void New_match_starts_the_round_count_from_zero()
    {
        using var game = new Game();
        game.Bind("3f9c", "Northwind", "Red Harbor");
        game.Send("round ct");
        game.Send("round t");
        // newmatch drops the rounds counted so far, so only the final T win counts, giving 0 to 1
        // after 1 round and no swaps.
        game.Send("newmatch");
        game.Send("round t");
        game.Send("css_zalsavik score");
        game.WaitFor(Text("score_line", "Northwind", 0, 1, "Red Harbor", 1, 0));
    }
}
