namespace PelbeNex;

/// <summary>
/// Owns the plugin's picture of how it is used: which match the server is bound to, which side each
/// participant started on and what the rounds seen so far add up to. Kept apart from the plugin so
/// the flow rules can be tested without a running CS2 server.
/// </summary>
public sealed class MatchSession
{
    /// <summary>
    /// Factories instead of instances, so each call picks up the current client and starting side,
    /// for example after the configuration is reloaded.
    /// </summary>
    private readonly Func<ApiClient> _client;
    private readonly Func<Side> _participant1Start;
    /// <summary>
    /// Guards _bound, _tracker and _autoStarted. Game events and awaited API calls can reach the
    /// session from different threads.
    /// </summary>
    private readonly object _gate = new();

    private MatchRef? _bound;
    private MatchTracker? _tracker;
    /// <summary>
    /// Set once the end of the current map has been decided, so a repeated end event does not
    /// report twice; cleared on bind, reset and unbind.
    /// </summary>
    private bool _autoStarted;

    public MatchSession(Func<ApiClient> client, Func<Side> participant1Start)
    {
        _client = client;
        _participant1Start = participant1Start;
    }

    public MatchRef? Bound { get { lock (_gate) { return _bound; } } }
    public MatchTracker? Tracker { get { lock (_gate) { return _tracker; } } }

    /// <summary>Ready matches across every tournament.</summary>
    public async Task<List<MatchRef>> ReadyMatchesAsync()
    {
        ApiClient api = _client();
        var result = new List<MatchRef>();
        // One request per tournament plus one per listing, so the cost grows with the number of
        // running tournaments.
        foreach (Tournament tournament in await api.ListTournamentsAsync())
        {
            foreach (Match match in await api.ListMatchesAsync(tournament.Id, "ready"))
            {
                result.Add(new MatchRef(match, tournament));
            }
        }
        return result;
    }

    public async Task<int> TournamentCountAsync() => (await _client().ListTournamentsAsync()).Count;

    /// <summary>
    /// Binds the server to one match: results go there from now on and the round counting restarts.
    /// </summary>
    public void Bind(MatchRef match)
    {
        lock (_gate)
        {
            _bound = match;
            // The starting side is read at bind time, so a later configuration change takes effect
            // only on the next bind.
            _tracker = new MatchTracker(_participant1Start());
            _autoStarted = false;
        }
    }

    /// <summary>Publishes the Connect address, but only while the bound match is still the one we mean.</summary>
    public async Task PublishServerAsync(MatchRef match, string address, string? password)
    {
        // The match may have been unbound or replaced while the caller was awaiting, so the
        // publish is dropped unless the reference is still the one bound.
        if (!ReferenceEquals(Bound, match))
        {
            return;
        }
        await _client().PutServerAsync(match.Match.Id, address, password);
    }

    /// <summary>
    /// Publishes per-player statistics the same way <see cref="PublishServerAsync"/> publishes the
    /// address: only while the bound match is still the one we mean, so refreshing a match that has
    /// already ended cannot write numbers to the wrong one.
    /// </summary>
    public async Task PublishStatsAsync(MatchRef match, IReadOnlyList<StatLine> lines)
    {
        if (!ReferenceEquals(Bound, match))
        {
            return;
        }
        await _client().PutStatsAsync(match.Match.Id, lines);
    }

    /// <summary>Reports the result of the current map of the series; the match is released once the series is over.</summary>
    public async Task<MapResultResponse> ReportMapAsync(int score1, int score2)
    {
        // Status 0 marks a local error: no request was sent.
        MatchRef target = Bound ?? throw new ApiException(0, "NOT_BOUND", "no_bound");
        // The map index comes from the bound copy of the match, so a stale copy would report
        // against the wrong map; ReplaceBound keeps it current.
        MapResultResponse result = await _client().PostMapResultAsync(target.Match.Id, target.Match.CurrentIndex, score1, score2);
        if (result.SeriesOver)
        {
            // Releases the server only if no other match was bound while the request was in
            // flight.
            UnbindIf(target);
        }
        return result;
    }

    /// <summary>
    /// Makes <paramref name="fresh"/> the target of reports when it is the match the server is
    /// bound to, so later maps are reported against the current copy of the match.
    /// </summary>
    public void ReplaceBound(MatchRef fresh)
    {
        lock (_gate)
        {
            // Matched by id rather than reference, because a refreshed copy is a new object; any
            // other match is ignored.
            if (_bound is { } bound && bound.Match.Id == fresh.Match.Id)
            {
                _bound = fresh;
            }
        }
    }

    /// <summary>
    /// The bound match re-read from the tournament, or null when the tournament no longer lists it
    /// among the ready matches.
    /// </summary>
    public async Task<MatchRef?> RefreshBoundAsync()
    {
        MatchRef? bound = Bound;
        if (bound is null)
        {
            return null;
        }
        // Only ready matches are searched, so a match the tournament has moved on from counts as
        // gone and null is returned.
        foreach (Match match in await _client().ListMatchesAsync(bound.Tournament.Id, "ready"))
        {
            if (match.Id != bound.Match.Id)
            {
                continue;
            }
            var fresh = new MatchRef(match, bound.Tournament);
            ReplaceBound(fresh);
            return fresh;
        }
        return null;
    }

    /// <summary>
    /// Starts counting the next map of the same series: the score is counted from zero again and the
    /// end of the freshly loaded map may be reported.
    /// </summary>
    public void ResetForNextMap()
    {
        lock (_gate)
        {
            // The tracker is kept and only zeroed, so the starting side chosen at bind time still
            // applies to the next map.
            _tracker?.Reset();
            _autoStarted = false;
        }
    }

    /// <summary>Back to the idle state: the next match is reported the way a single map is.</summary>
    public void Unbind()
    {
        lock (_gate)
        {
            _bound = null;
            _tracker = null;
            _autoStarted = false;
        }
    }

    public void OnRoundEnd(int winnerTeam)
    {
        lock (_gate)
        {
            if (_tracker is null)
            {
                return;
            }
            _tracker.OnRoundEnd(winnerTeam);
        }
    }

    public void OnSidesSwapped()
    {
        lock (_gate)
        {
            if (_tracker is null)
            {
                return;
            }
            _tracker.OnSidesSwapped();
        }
    }

    /// <summary>A new match begins once the previous one has been decided, so round counting restarts.</summary>
    public void OnNewMatchStarted()
    {
        lock (_gate)
        {
            _tracker?.Reset();
            _autoStarted = false;
        }
    }

    /// <summary>
    /// The map is over: the coordinator decides what to do with it.
    /// </summary>
    public MatchEndDecision OnMatchEnded(int ctScore, int tScore, string? ctTeamName = null, string? tTeamName = null)
    {
        lock (_gate)
        {
            if (_bound is null || _tracker is null)
            {
                return new MatchEndDecision.Ignore("no_bound");
            }
            // Ignores an end with no counted rounds, such as one reached on a warmup or straight
            // after a reset.
            if (_tracker.Rounds == 0)
            {
                // Not a played game – nothing to report.
                return new MatchEndDecision.Ignore("no_rounds");
            }
            if (_autoStarted)
            {
                // The end of the same map can be reached more than once; report it only once.
                return new MatchEndDecision.Ignore("already_handled");
            }
            // Set before the scores are compared, so a Mismatch also blocks later automatic
            // reports of the same map.
            _autoStarted = true;

            // Ready needs the round totals to agree with the scoreboard in either order and the
            // team names to put those totals on the right sides.
            return _tracker.MatchesGameScores(ctScore, tScore) && OrderMatchesTeamNames(ctScore, tScore, ctTeamName, tTeamName)
                ? new MatchEndDecision.Ready(_tracker.Score1, _tracker.Score2)
                : new MatchEndDecision.Mismatch(_tracker.Score1, _tracker.Score2, ctScore, tScore);
        }
    }

    /// <summary>
    /// <c>MatchesGameScores</c> alone also accepts the scores the wrong way round: when the scoreboard
    /// shows our team names, confirm only when the scores agree with the side each team is on.
    /// </summary>
    private bool OrderMatchesTeamNames(int ctScore, int tScore, string? ctName, string? tName)
    {
        // With no names from the scoreboard, the order cannot be checked and the score check alone
        // decides.
        if (_bound is null || _tracker is null || ctName is null || tName is null)
        {
            return true;
        }
        string name1 = TeamNames.Sanitize(_bound.Match.Participant1?.Name, "Team 1");
        string name2 = TeamNames.Sanitize(_bound.Match.Participant2?.Name, "Team 2");
        // Identical names (both defaulted, for example) cannot tell the sides apart, so they
        // settle nothing.
        if (name1 == name2)
        {
            return true;
        }
        if (ctName == name1 && tName == name2)
        {
            return _tracker.Score1 == ctScore && _tracker.Score2 == tScore;
        }
        // Names in reverse order need the reverse scores; names that are neither order settle
        // nothing and pass.
        return ctName != name2 || tName != name1 || (_tracker.Score1 == tScore && _tracker.Score2 == ctScore);
    }

    /// <summary>Reports a result and detaches the server from the match.</summary>
    public async Task<ResultResponse> ReportScoreAsync(int score1, int score2)
    {
        MatchRef target = Bound ?? throw new ApiException(0, "NOT_BOUND", "no_bound");
        ResultResponse result = await _client().PostScoreAsync(target.Match.Id, score1, score2);
        // The server is released even if the result was already recorded, but only when no other
        // match was bound meanwhile.
        UnbindIf(target);
        return result;
    }

    /// <summary>Ends the match by organiser decision: the named participant wins by walkover.</summary>
    public async Task<ResultResponse> ReportWalkoverAsync(int winnerSlot)
    {
        MatchRef target = Bound ?? throw new ApiException(0, "NOT_BOUND", "no_bound");
        ResultResponse result = await _client().PostWalkoverAsync(target.Match.Id, winnerSlot);
        UnbindIf(target);
        return result;
    }

    private void UnbindIf(MatchRef sent)
    {
        lock (_gate)
        {
            // Unbind takes _gate again; C# locks are reentrant on the same thread, so this does
            // not deadlock.
            if (ReferenceEquals(_bound, sent))
            {
                Unbind();
            }
        }
    }
}
