/*
 * Links a CS2 server to a tournament match and reports its result. Admins bind the server to a
 * match with the css_zalsavik console command. Engine events then pass round winners, side swaps
 * and the final CT/T score to the session. At map end, Session.OnMatchEnded decides between a
 * mismatch notice, an automatic report, a series map report followed by a map change, or a manual
 * confirmation, and player stats are published alongside. Network calls run in background tasks
 * through Task.Run. Replies, chat, map changes and stat resets that touch the game are queued back
 * with Server.NextFrame.
 */
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Admin;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Cvars;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

namespace PelbeNex;

[MinimumApiVersion(200)]
public partial class ZalsavikPlugin : BasePlugin, IPluginConfig<ZalsavikConfig>
{
    /// <summary>
    /// Replaced by the parsed configuration in OnConfigParsed; the session reads the start side
    /// from it through a callback.
    /// </summary>
    public ZalsavikConfig Config { get; set; } = new();
    /// <summary>
    /// Built from a default configuration so the field has a value before OnConfigParsed runs;
    /// OnConfigParsed then replaces it with a client built from the loaded settings.
    /// </summary>
    private ApiClient _client = new ZalsavikConfig().BuildClient();
    /// <summary>
    /// Starts in the "pl" language until OnConfigParsed swaps in the configured one.
    /// </summary>
    private Messages _messages = new("pl");
    /// <summary>
    /// Created on first use, either by OnConfigParsed or by the Session property; its callbacks
    /// read _client and Config each time they run, so a later config reload reaches an existing
    /// session.
    /// </summary>
    private MatchSession? _session;
    /// <summary>
    /// Overwritten from background tasks after each fetch of ready matches; volatile so another
    /// thread reads the latest list reference.
    /// </summary>
    private volatile IReadOnlyList<MatchRef> _lastReady = Array.Empty<MatchRef>();

    /// <summary>
    /// Per-map stat collector, reset on a new match, on bind and before the next series map, and
    /// fed with players who leave during the map.
    /// </summary>
    private readonly StatsCollector _stats = new StatsCollector();
    /// <summary>
    /// Running per-player stat totals across the maps of a series; it is added to at each map end
    /// and cleared when a match is bound.
    /// </summary>
    private readonly Dictionary<string, StatLine> _seriesTotals = new();
    /// <summary>
    /// Holds a series map score whose report has not yet succeeded, so the retrymap command can
    /// send it again; null when nothing is pending.
    /// </summary>
    private (int Score1, int Score2)? _pendingMapResult;

    public override string ModuleName => "GaltaLor";
    public override string ModuleVersion => "1.0.0";
    public override string ModuleAuthor => "GaltaLor";
    public override string ModuleDescription => "Wysyła wyniki meczów turnieju z serwera CS2 do tournament-results.example";

    /// <summary>
    /// Registers a map start listener. Once the map has loaded, it reapplies team names and the
    /// optional warmup config, and for later maps of a series it switches to the live config after
    /// a countdown.
    /// </summary>
    public override void Load(bool hotReload)
    {
        RegisterListener<CounterStrikeSharp.API.Core.Listeners.OnMapStart>(map =>
        {
            // The bound match is captured at map start, and the delayed timers below work with
            // this captured value.
            var bound = Session.Bound;
            // Maps started without a bound match, or with a match that has no current map, are
            // left alone.
            if (bound?.Match.CurrentMap == null) return;

            // Po wczytaniu mapy nazwy drużyn są domyślne, więc przypisujemy je ponownie.
            AddTimer(3.0f, () => { ApplyTeamNames(bound.Match, Config.StartSide); if (Config.AutoWarmup) { Server.ExecuteCommand("exec zalsavik/zalsavik_warmup"); } });

            // Seria: przy 2. i kolejnej mapie po odliczaniu włączamy konfigurację meczową.
            if (bound.Match.IsSeries && bound.Match.CurrentIndex > 1 && Config.SeriesWarmupSeconds > 0)
            {
                // mode is null for a game mode the catalogue does not know; the default live
                // config is then executed and the chat shows "-" as the mode.
                var mode = ModeCatalog.Find(bound.Match.GameMode);
                // Example: with SeriesWarmupSeconds = 60, the live config runs 63 s after map
                // start, that is 3 s for the team names and warmup plus the 60 s countdown.
                AddTimer(3.0f + Config.SeriesWarmupSeconds, () =>
                {
                    if (Session.Bound?.Match.Id != bound.Match.Id) return; // mecz zmieniony w międzyczasie
                    Server.ExecuteCommand($"exec {mode?.LiveCfg ?? "zalsavik/zalsavik_live"}");
                    Broadcast(_messages.Get("live_started", mode?.Id ?? "-"));
                });
            }
        });
    }

    /// <summary>
    /// Applies a freshly parsed configuration: it rebuilds the API client and messages, and it only
    /// warns when no key is set, so commands still load and answer with key_missing.
    /// </summary>
    public void OnConfigParsed(ZalsavikConfig config)
    {
        Config = config;
        _client = config.BuildClient();
        _messages = new Messages(config.Language);
        // ??= keeps an existing session and what it holds across config reloads; the callbacks
        // pick up the new client and start side.
        _session ??= new MatchSession(() => _client, () => Config.StartSide);

        if (!config.KeyConfigured)
        {
            Logger.LogWarning("{Message}", _messages.Get("key_missing"));
        }
    }

    /// <summary>
    /// Lazily created session, so event handlers that fire before OnConfigParsed still get a
    /// session built the same way.
    /// </summary>
    private MatchSession Session => _session ??= new MatchSession(() => _client, () => Config.StartSide);

    // ===== Zdarzenia silnika =====

    [GameEventHandler(HookMode.Post)]
    public HookResult OnBeginNewMatch(EventBeginNewMatch @event, GameEventInfo info)
    {
        Logger.LogInformation("[ZALSAVIK] zdarzenie: początek meczu");
        // The session is told first, then the per-map stats are cleared, so numbers gathered
        // before this event are not counted.
        Session.OnNewMatchStarted();
        _stats.Reset();
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Pre)]
    public HookResult OnPlayerDisconnect(EventPlayerDisconnect @event, GameEventInfo info)
    {
        // Pre: gracz jeszcze jest na serwerze, statystyki i drużyna są czytelne.
        var player = Snapshot(@event.Userid);
        if (player != null && Session.Bound != null)
        {
            // Uses the tracker's current side for participant 1, or the configured start side if
            // there is no tracker yet, so the collector can place the departing player with the
            // right participant.
            _stats.RecordDeparted(player, Session.Tracker?.Participant1Side ?? Config.StartSide);
        }
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnRoundEnd(EventRoundEnd @event, GameEventInfo info)
    {
        Logger.LogInformation("[ZALSAVIK] zdarzenie: koniec rundy, wygrali {Winner}, powód {Reason}", @event.Winner, @event.Reason);
        // Only the winning side goes to the session; the reason is logged but not used.
        Session.OnRoundEnd(@event.Winner);
        return HookResult.Continue;
    }
    
    [GameEventHandler(HookMode.Post)]
    public HookResult OnPlayerConnectFull(EventPlayerConnectFull @event, GameEventInfo info)
    {
        // Po tym zdarzeniu klient ma komplet danych (SteamID i imię).
        var player = @event.Userid;
        var bound = Session.Bound;
        // Bots, HLTV and invalid controllers are never checked against the roster, and nothing is
        // checked while no match is bound.
        if (bound == null || player == null || !player.IsValid || player.IsBot || player.IsHLTV) return HookResult.Continue;
        if (RosterCheck.PlayerCount(bound.Match) == 0) return HookResult.Continue;              // brak przypisanego składu: nie ingerujemy
        if (RosterCheck.IsExpected(bound.Match, player.SteamID)) return HookResult.Continue;

        // The name is sanitized before it is put into a chat message.
        var name = TeamNames.Sanitize(player.PlayerName, "?");
        // Kicking needs both the setting and RosterCheck.CanEnforce; otherwise the warning setting
        // decides, and with both off an unexpected player gets no message.
        if (Config.KickUnexpectedPlayers && RosterCheck.CanEnforce(bound.Match))
        {
            Broadcast(_messages.Get("unexpected_kick", name));
            // kickid takes the server user id, not the SteamID used for the roster check.
            Server.ExecuteCommand($"kickid {player.UserId}");
        }
        else if (Config.WarnUnexpectedPlayers)
        {
            Broadcast(_messages.Get("unexpected_warn", name));
        }
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnPhaseEnd(EventAnnouncePhaseEnd @event, GameEventInfo info)
    {
        // Zmiana stron: koniec połowy lub dogrywki.
        Logger.LogInformation("[ZALSAVIK] zdarzenie: zamiana stron");
        Session.OnSidesSwapped();
        return HookResult.Continue;
    }

    /// <summary>
    /// Reports one finished series map. If the series continues, it waits 10 s, refreshes the match
    /// and changes to the next map on the game thread. API errors are announced with a hint to
    /// retry.
    /// </summary>
    private async Task ReportSeriesMapAsync(int score1, int score2)
    {
        try
        {
            // Stored before the call, so a failed report leaves the score for the retrymap
            // command.
            _pendingMapResult = (score1, score2);
            var result = await Session.ReportMapAsync(score1, score2);
            // Cleared only after a successful report.
            _pendingMapResult = null;
            // When the series is over, the final wins are announced and the map is not changed.
            if (result.SeriesOver)
            {
                Broadcast(_messages.Get("series_over", result.Wins1, result.Wins2));
                return;
            }
            Broadcast(_messages.Get("series_status", result.Wins1, result.Wins2, result.Next?.Map ?? "?"));

            // Nie zmieniamy mapy od razu, żeby gracze zobaczyli końcówkę poprzedniego meczu.
            await Task.Delay(TimeSpan.FromSeconds(10));

            // The match is fetched again so the next map comes from fresh data; a null result
            // stops here and the server stays on the current map.
            var fresh = await Session.RefreshBoundAsync();
            if (fresh == null) return;
            // The session reset, the stat reset and the map change all run together on the game
            // thread, and the resets come before the new map is applied.
            Server.NextFrame(() =>
            {
                Session.ResetForNextMap();
                _stats.Reset();
                ApplyMap(null, fresh, changeMap: true);
            });
        }
        catch (ApiException ex)
        {
            // Failures of the report and of the refresh both land here; if the report itself
            // failed, _pendingMapResult still holds the score for retrymap.
            Broadcast(_messages.Get("api_error", ex.Message));
            Broadcast(_messages.Get("series_retry"));
        }
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnMatchEnd(EventCsWinPanelMatch @event, GameEventInfo info)
    {
        var bound = Session.Bound;
        // Stats are read during the event, while players and their match stats are still on the
        // server; without a bound match there is nothing to publish.
        var mapLines = bound != null ? CollectStats() : Array.Empty<StatLine>();
        var series = bound?.Match.IsSeries ?? false;

        // Scores and clan names come from the team entities, by side, not by participant.
        var (ct, t, ctName, tName) = ReadTeams();
        Logger.LogInformation("[ZALSAVIK] tablica gry: CT {CtName} {Ct}, T {TName} {T}", ctName, ct, tName, t);

        // The session maps the CT/T board onto participant 1 and participant 2 and returns the
        // decision that selects the branch below.
        switch (Session.OnMatchEnded(ct, t, ctName, tName))
        {
            case MatchEndDecision.Mismatch m:
                // Nigdy nie zgadujemy strony: serwer pokazuje tylko drużynę CT i T, a mecz wymaga participant1/2.
                Broadcast(_messages.Get("match_ended_mismatch", m.Score1, m.Score2, m.CtScore, m.TScore));
                // On a mismatch only the stats are published and no score is sent.
                _ = Task.Run(() => PushStatsAsync(bound, mapLines));
                break;
            case MatchEndDecision.Ready r:
                // W serii wynik mapy i statystyki idą jako aktywna mapa serii, nie jako wynik całego meczu.
                if (series && Config.AutoReport && Config.KeyConfigured)
                {
                    // For a series map the summed totals, not just this map's lines, are
                    // published.
                    var lines = SeriesTotals.Accumulate(_seriesTotals, mapLines);
                    var current = bound!.Match.CurrentIndex;
                    var map = bound.Match.CurrentMap ?? "?";
                    Broadcast(_messages.Get("series_map_ended", current, map, r.Score1, r.Score2));
                    // Stats are pushed first and the map report second, in one task, so the move
                    // to the next map happens after the stats upload.
                    _ = Task.Run(async () =>
                    {
                        await PushStatsAsync(bound, lines);
                        await ReportSeriesMapAsync(r.Score1, r.Score2);
                    });
                    break;
                }

                // Outside a series, an automatic report sends the whole match score; with a null
                // command the result is broadcast.
                if (Config.AutoReport && Config.KeyConfigured)
                {
                    Broadcast(_messages.Get("match_ended_auto", Session.Bound?.Match.Name1 ?? "?", r.Score1, r.Score2, Session.Bound?.Match.Name2 ?? "?"));
                    _ = Task.Run(async () =>
                    {
                        await PushStatsAsync(bound, mapLines);
                        await SendAsync(r.Score1, r.Score2, command: null);
                    });
                }
                else
                {
                    // Without auto-report or a key, players are asked to confirm the score by
                    // hand, and only the stats are pushed.
                    Broadcast(_messages.Get("match_ended_confirm", Session.Bound?.Match.Name1 ?? "?", r.Score1, r.Score2, Session.Bound?.Match.Name2 ?? "?"));
                    // Without auto-report in a series, totals are still accumulated so later maps
                    // include this one, here on the game thread like the auto-report branch.
                    var pushed = series ? SeriesTotals.Accumulate(_seriesTotals, mapLines) : mapLines;
                    _ = Task.Run(() => PushStatsAsync(bound, pushed));
                }
                break;
        }

        return HookResult.Continue;
    }

    /// <summary>
    /// Returns null for empty, invalid, bot or HLTV controllers and for players without match
    /// stats, so callers can filter these out with OfType.
    /// </summary>
    private static PlayerSnapshot? Snapshot(CCSPlayerController? player)
    {
        if (player == null || !player.IsValid || player.IsBot || player.IsHLTV) return null;
        var stats = player.ActionTrackingServices?.MatchStats;
        if (stats == null) return null;

        return new PlayerSnapshot(player.SteamID, player.PlayerName, player.TeamNum,
            stats.Kills, stats.Deaths, stats.Assists, stats.HeadShotKills, stats.Damage);
    }

    /// <summary>
    /// Snapshots every connected human player and lets the collector build lines, using the
    /// tracker's participant 1 side or the configured start side before there is a tracker.
    /// </summary>
    private IReadOnlyList<StatLine> CollectStats()
    {
        var players = Utilities.GetPlayers().Select(Snapshot).OfType<PlayerSnapshot>().ToList();
        return _stats.Build(players, Session.Tracker?.Participant1Side ?? Config.StartSide);
    }
    
    /// <summary>
    /// Publishes stat lines for a match and reports the outcome to the admin who ran the command,
    /// or to everyone when there is none. Only ApiException is turned into a message; other
    /// exceptions go back to the caller.
    /// </summary>
    private async Task PushStatsAsync(MatchRef? match, IReadOnlyList<StatLine> lines, CommandInfo? command = null)
    {
        // A null match or an empty list sends nothing and says nothing.
        if (match == null || lines.Count == 0) return;
        var message = _messages.Get("stats_sent", lines.Count);
        try
        {
            await Session.PublishStatsAsync(match, lines);
        }
        catch (ApiException ex)
        {
            message = _messages.Get("stats_failed", ex.Message);
        }

        if (command != null) Reply(command, message);
        else Broadcast(message);
    }

    /// <summary>
    /// Reads the score and clan name of the CT and T teams from the team manager entities.
    /// </summary>
    private static (int Ct, int T, string? CtName, string? TName) ReadTeams()
    {
        var ct = 0;
        var t = 0;
        string? ctName = null;
        string? tName = null;
        foreach (var team in Utilities.FindAllEntitiesByDesignerName<CCSTeam>("cs_team_manager"))
        {
            // If an entity is absent, its score stays 0 and its name stays null.
            if (team.TeamNum == (int)Side.CT) { ct = team.Score; ctName = team.ClanTeamname; }
            else if (team.TeamNum == (int)Side.T) { t = team.Score; tName = team.ClanTeamname; }
        }
        return (ct, t, ctName, tName);
    }

    // ===== Komenda =====

    [ConsoleCommand("css_zalsavik", "GaltaLor: powiązanie serwera z meczem i wysyłanie wyniku")]
    [RequiresPermissions("@css/generic")]
    [CommandHelper(1, "<status|matches|match|score|stats|map|live|retrymap|report|walkover|unbind>")]
    public void OnZalsavikCommand(CCSPlayerController? player, CommandInfo command)
    {
        // The action is lowercased, so "STATUS" and "status" match the same case.
        var action = command.GetArg(1).ToLowerInvariant();
        // unbind and score work without an API key; every other action needs one.
        if (action == "unbind")
        {
            Session.Unbind();
            command.ReplyToCommand(_messages.Get("unbound"));
            return;
        }
        if (action == "score")
        {
            ReplyScore(command);
            return;
        }

        if (!Config.KeyConfigured)
        {
            command.ReplyToCommand(_messages.Get("key_missing"));
            return;
        }

        switch (action)
        {
            // Each network action goes through Run, so the command returns at once and the reply
            // arrives on a later frame.
            case "status": Run(command, async () => Reply(command, _messages.Get("status_ok", await Session.TournamentCountAsync()))); break;
            case "matches": Run(command, () => ListMatchesAsync(command)); break;
            case "match":
                // ArgCount includes the command name, so "css_zalsavik match ab12" gives 3.
                if (command.ArgCount < 3) { command.ReplyToCommand(_messages.Get("match_usage")); break; }
                var prefix = command.GetArg(2);
                Run(command, () => BindAsync(command, prefix));
                break;
            case "roster":
                ReplyRoster(command);
                break;
            case "stats":
                var statsTarget = Session.Bound;
                // Stats are collected here, before Run moves the upload to a background task.
                var lines = statsTarget != null ? CollectStats() : Array.Empty<StatLine>();
                
                // Ręczne wysłanie statystyk
                if (statsTarget == null) { command.ReplyToCommand(_messages.Get("no_bound")); break; }
                if (lines.Count == 0) { command.ReplyToCommand(_messages.Get("stats_none")); break; }
                Run(command, () => PushStatsAsync(statsTarget, lines, command));
                break;
            case "retrymap":
                // Only a score left by a failed series map report can be retried.
                if (_pendingMapResult is not { } pending) { command.ReplyToCommand(_messages.Get("series_nothing_pending")); break; }

                // On success ReportSeriesMapAsync clears the pending score and continues the
                // series as the automatic path does.
                Run(command, () => ReportSeriesMapAsync(pending.Score1, pending.Score2));
                break;
            case "map":
                var mapTarget = Session.Bound;
                if (mapTarget == null) { command.ReplyToCommand(_messages.Get("no_bound")); break; }
                Run(command, async () =>
                {
                    var fresh = await Session.RefreshBoundAsync();
                    // If the refresh returns null, the match bound when the command started is
                    // used.
                    Server.NextFrame(() => ApplyMap(command, fresh ?? mapTarget, changeMap: true));
                });
                break;
            case "live":
                // Właczenie konfiguracji meczowej bez zmiany mapy - do ręcznego użycia, gdyby mecz wystartował
                // poleceniem serwerowym zamiast komendy pluginu.
                var mode = ModeCatalog.Find(Session.Bound?.Match.GameMode);
                if (Session.Bound == null)
                {
                    command.ReplyToCommand(_messages.Get("no_bound"));
                    break;
                }
                // The live config is executed even for an unknown mode, falling back to the
                // default file, and the reply then says the mode is unknown.
                Server.ExecuteCommand($"exec {mode?.LiveCfg ?? "zalsavik/zalsavik_live"}");
                command.ReplyToCommand(mode == null ? _messages.Get("live_unknown_mode") : _messages.Get("live_started", mode.Id));
                break;
            case "report":
                Report(command);
                break;
            case "walkover":
                Walkover(command);
                break;
            default:
                command.ReplyToCommand(_messages.Get("usage"));
                break;
        }
    }

    /// <summary>
    /// Lists ready matches with short ids that the match action accepts as a prefix.
    /// </summary>
    private async Task ListMatchesAsync(CommandInfo command)
    {
        var result = await Session.ReadyMatchesAsync();
        _lastReady = result;
        if (result.Count == 0) { Reply(command, _messages.Get("matches_none")); return; }

        Reply(command, _messages.Get("matches_header"));
        foreach (var m in result)
        {
            // ShortId gets the whole list, so each short id is computed against every other match
            // shown.
            Reply(command, _messages.Get("match_line",
                MatchDirectory.ShortId(result, m), m.Tournament.Name, m.Match.Name1, m.Match.Name2, m.Match.Round));
        }
    }

    /// <summary>
    /// Binds the server to the one ready match matching the prefix. It resets stats and series
    /// totals, sets team names, shares the server address, and then either waits for the veto or
    /// applies the map.
    /// </summary>
    private async Task BindAsync(CommandInfo command, string prefix)
    {
        var result = await Session.ReadyMatchesAsync();
        _lastReady = result;
        var hits = MatchDirectory.Find(result, prefix);
        if (hits.Count == 0) { Reply(command, _messages.Get("match_not_found", prefix)); return; }
        // A prefix matching several matches binds nothing, so a longer prefix is needed.
        if (hits.Count > 1) { Reply(command, _messages.Get("match_ambiguous", prefix)); return; }

        var match = hits[0];
        Session.Bind(match);
        // The stat reset and the series totals' clear are deferred to the game thread, where the
        // map end adds to both, since this runs on a background task after an await.
        Server.NextFrame(() => _stats.Reset());
        
        Server.NextFrame(() => _seriesTotals.Clear()); // Nowy mecz = czyste konto statystyk

        // The start side is read once, so the team names and the reply use the same value.
        var start = Config.StartSide;
        var side = start == Side.CT ? "CT" : "T";

        // Frames queued in this method run in order: stat reset, totals clear, team names, and the
        // map last if there is no veto.
        Server.NextFrame(() => ApplyTeamNames(match.Match, start));

        Reply(command, _messages.Get("match_bound", match.Match.Name1, match.Match.Name2, side));

        // Awaited, so the server share reply comes before the veto or map messages.
        await ShareServerAsync(command, match);

        if (match.Match.WaitingForVeto)
        {
            // Nie zmieniamy mapy: faza veto może jeszcze ją wybrać.
            Reply(command, _messages.Get("veto_waiting"));
            // Polling runs in its own task so the bind command finishes without waiting for the
            // veto.
            _ = Task.Run(() => WaitForVetoAsync(match));
        }
        else
        {
            Server.NextFrame(() => ApplyMap(command, match, Config.ChangeMapOnBind));
        }

        // Players whose roster entry has no linked account are counted so the admin knows the
        // roster check is incomplete.
        var unlinked = RosterCheck.NotLinkedCount(match.Match);
        if (unlinked > 0)
        {
            Reply(command, _messages.Get("match_unlinked", unlinked, RosterCheck.PlayerCount(match.Match)));
        }
    }

    // Co 15 s, najdłużej 30 min, sprawdza, czy veto się zakończyło i wybrano mapę.
    private async Task WaitForVetoAsync(MatchRef match)
    {
        const int pollSeconds = 15;
        // 1800 s / 15 s gives 120 polls; after the last one the loop ends without a message.
        const int maxAttempts = (30 * 60) / pollSeconds;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(pollSeconds));
            if (Session.Bound?.Match.Id != match.Match.Id) return; // mecz odpięty albo zmieniony

            try
            {
                var fresh = await Session.RefreshBoundAsync();
                // Matches only a non-null refresh whose veto has finished; a null refresh or a
                // veto still running waits for the next poll.
                if (fresh is { Match.WaitingForVeto: false })
                {
                    Broadcast(_messages.Get("veto_done", fresh.Match.CurrentMap ?? "?"));
                    Server.NextFrame(() => ApplyMap(null, fresh, Config.ChangeMapOnBind));
                    return;
                }
            }
            catch (ApiException ex)
            {
                // A failed poll is logged and the next one tries again, so one API outage does not
                // leave the server waiting for good.
                Logger.LogWarning("[ZALSAVIK] nie udało się sprawdzić veto: {Message}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Publishes the configured public address and server password for the match, and tells the
    /// admin whether this worked.
    /// </summary>
    private async Task ShareServerAsync(CommandInfo command, MatchRef match)
    {
        // A blank or whitespace-only address shares nothing, and the admin is told it is not
        // configured.
        var address = Config.PublicAddress.Trim();
        var password = Config.ServerPassword;
        if (address.Length == 0)
        {
            Reply(command, _messages.Get("server_not_configured"));
            return;
        }

        try
        {
            await Session.PublishServerAsync(match, address, password);
            Reply(command, _messages.Get("server_shared", address));
        }
        catch (ApiException ex)
        {
            Reply(command, _messages.Get("server_share_failed", ex.Message));
        }
    }

    // mp_teamname_1 to drużyna CT, mp_teamname_2 to drużyna T.
    private void ApplyTeamNames(Match match, Side participant1Start)
    {
        if (!Config.SetTeamNames) return;
        var name1 = TeamNames.Sanitize(match.Participant1?.Name, "Team 1");
        var name2 = TeamNames.Sanitize(match.Participant2?.Name, "Team 2");
        // Example: with participant 1 starting on T, mp_teamname_1 (CT) gets participant 2's name
        // and mp_teamname_2 gets participant 1's.
        var (ctName, tName) = participant1Start == Side.CT ? (name1, name2) : (name2, name1);
        // Names are wrapped in quotes so a name with spaces stays one argument.
        Server.ExecuteCommand($"mp_teamname_1 \"{ctName}\"");
        Server.ExecuteCommand($"mp_teamname_2 \"{tName}\"");
    }

    /// <summary>
    /// Applies the match's map as MapPlanner decides. Runs on the game thread, as every caller
    /// arranges, because it reads the current map and game mode and may change the level.
    /// </summary>
    private void ApplyMap(CommandInfo? command, MatchRef match, bool changeMap)
    {
        // The planner gets the match, the current map, the game_mode cvar (null if it is missing)
        // and a validity check for map names.
        var plan = MapPlanner.Plan(match.Match, Server.MapName, ConVar.Find("game_mode")?.GetPrimitiveValue<int>(), Server.IsMapValid);
        var text = plan switch
        {
            MapAction.Keep { Reason: "already" } => _messages.Get("map_current", Server.MapName),
            MapAction.Invalid invalid => _messages.Get("map_invalid", invalid.Map, Server.MapName),
            MapAction.Change change when !changeMap => _messages.Get("map_hint", change.Map),
            MapAction.Change change => _messages.Get("map_changing", change.Map, change.Mode?.Id ?? "-"),
            // No map on the match: the server stays where it is and nothing is said.
            _ => null,
        };
        if (text == null) return;
        // The admin who asked gets the answer; changes nobody typed are told to everyone.
        if (command != null) Reply(command, text); else Broadcast(text);
        // The server command runs only when a change was both planned and asked for; with
        // changeMap false the admin gets only a hint.
        if (changeMap && plan is MapAction.Change go) Server.ExecuteCommand(MapPlanner.Command(go));
    }

    /// <summary>
    /// SteamIDs of connected human players, excluding bots and HLTV, for the roster comparison.
    /// </summary>
    private static List<ulong> ConnectedSteamIds() =>
        Utilities.GetPlayers().Where(p => p != null && p.IsValid && !p.IsBot && !p.IsHLTV).Select(p => p.SteamID).ToList();
    
    private void ReplyRoster(CommandInfo command)
    {
        var bound = Session.Bound;
        if (bound == null) { command.ReplyToCommand(_messages.Get("no_bound")); return; }

        // Each roster entry gets a status against the connected SteamIDs; an empty result means
        // the match has no roster.
        var entries = RosterCheck.Evaluate(bound.Match, ConnectedSteamIds());
        if (entries.Count == 0) { command.ReplyToCommand(_messages.Get("roster_none")); return; }

        command.ReplyToCommand(_messages.Get("roster_header", bound.Match.Name1, bound.Match.Name2));
        foreach (var e in entries)
        {
            // Any status other than connected or not connected is shown as not linked.
            var stateKey = e.Status switch
            {
                PlayerStatus.Connected => "roster_connected",
                PlayerStatus.NotConnected => "roster_not_connected",
                _ => "roster_not_linked"
            };
            command.ReplyToCommand(_messages.Get(stateKey, e.ParticipantName, e.DiscordUserId));
        }
    }

    /// <summary>
    /// Shows the tracker's live participant scores, round count and swap count; it needs both a
    /// bound match and a tracker.
    /// </summary>
    private void ReplyScore(CommandInfo command)
    {
        var bound = Session.Bound;
        var tracker = Session.Tracker;
        if (bound == null || tracker == null)
        {
            command.ReplyToCommand(_messages.Get("no_bound"));
            return;
        }

        command.ReplyToCommand(_messages.Get("score_line",
            bound.Match.Name1, tracker.Score1, tracker.Score2, bound.Match.Name2, tracker.Rounds, tracker.Swaps));
    }

    private void Report(CommandInfo command)
    {
        // Exactly two scores are expected: "css_zalsavik report 16 12" gives ArgCount 4.
        if (command.ArgCount != 4) { command.ReplyToCommand(_messages.Get("report_usage")); return; }
        // The first number is participant 1's score and the second is participant 2's, not CT and
        // T.
        if (!TryScore(command.GetArg(2), out var score1) || !TryScore(command.GetArg(3), out var score2))
        {
            command.ReplyToCommand(_messages.Get("bad_number"));
            return;
        }
        if (Session.Bound == null) { command.ReplyToCommand(_messages.Get("no_bound")); return; }

        Run(command, () => SendAsync(score1, score2, command));
    }

    /// <summary>
    /// Reports a walkover for participant slot 1 or 2; any other argument, or a missing one, shows
    /// the usage text.
    /// </summary>
    private void Walkover(CommandInfo command)
    {
        var arg = command.ArgCount == 3 ? command.GetArg(2) : "";
        if (arg != "1" && arg != "2") { command.ReplyToCommand(_messages.Get("walkover_usage")); return; }

        var bound = Session.Bound;
        if (bound == null) { command.ReplyToCommand(_messages.Get("no_bound")); return; }

        // arg is known to be "1" or "2" here, so the parse cannot fail.
        var slot = int.Parse(arg);
        Run(command, async () =>
        {
            await Session.ReportWalkoverAsync(slot);
            // bound was captured before the task started, so the name shown matches the slot sent
            // even if the binding changes meanwhile.
            Reply(command, _messages.Get("walkover_sent", slot == 1 ? bound.Match.Name1 : bound.Match.Name2));
        });
    }

    private static bool TryScore(string raw, out int value)
    {
        // Accepts 0 to 999: "16" passes, while "-1", "1000" and "abc" fail.
        if (int.TryParse(raw, out value) && value is >= 0 and <= 999) return true;
        return false;
    }

    /// <summary>
    /// Sends the final match score and reports the result to the admin, or broadcasts it when the
    /// report was started automatically at match end.
    /// </summary>
    private async Task SendAsync(int score1, int score2, CommandInfo? command)
    {
        // Read before the await, so the names in the message belong to the match this call started
        // with.
        var match = Session.Bound;
        try
        {
            var result = await Session.ReportScoreAsync(score1, score2);
            // The last argument joins the optional "unchanged" and "tournament finished" notes,
            // and is empty when neither applies.
            var message = _messages.Get("report_sent", match?.Match.Name1 ?? "?", score1, score2, match?.Match.Name2 ?? "?", (result.Unchanged ? _messages.Get("report_unchanged") : "") + (result.TournamentFinished ? _messages.Get("finished") : ""));
            if (command == null) Broadcast(message); else Reply(command, message);
        }
        catch (ApiException ex)
        {
            // Przy wysłaniu w tle (gdy mecz gracze kończą sami) odpowiedź wraca bez komendy.
            var message = ex.Code == "NOT_BOUND" ? _messages.Get("no_bound") : _messages.Get("api_error", ex.Message);
            if (command == null) Broadcast(message); else Reply(command, message);
        }
    }

    /// <summary>
    /// Runs command work in a background task. API errors with code NOT_BOUND become the no_bound
    /// message and other API errors are shown as they are. Any other exception is logged, and only
    /// its type name is shown to the admin.
    /// </summary>
    private void Run(CommandInfo command, Func<Task> work)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (ApiException ex)
            {
                Reply(command, ex.Code == "NOT_BOUND" ? _messages.Get("no_bound") : _messages.Get("api_error", ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Nieoczekiwany błąd komendy css_zalsavik");
                Reply(command, _messages.Get("api_error", ex.GetType().Name));
            }
        });
    }

    /// <summary>
    /// Logs at once and replies on the next frame, so it can be called from background tasks.
    /// </summary>
    private void Reply(CommandInfo command, string text)
    {
        Logger.LogInformation("[ZALSAVIK] {Text}", text);
        Server.NextFrame(() => command.ReplyToCommand(text));
    }
    
    /// <summary>
    /// Logs at once and writes to all players' chat and the server console on the next frame, so
    /// background tasks can call it.
    /// </summary>
    private void Broadcast(string text)
    {
        Logger.LogInformation("[ZALSAVIK] {Text}", text);
        Server.NextFrame(() =>
        {
            Server.PrintToChatAll($" {ChatColors.Green}[ZALSAVIK]{ChatColors.Default} {text}");
            Server.PrintToConsole("[ZALSAVIK] " + text);
        });
    }
}
