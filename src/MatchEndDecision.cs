namespace PelbeNex;

/// <summary>
/// What should happen once the scoreboard of a finished map has been read. Kept as a value instead of
/// side effects so the confirm-vs-send rule (<see cref="MatchTracker.MatchesGameScores"/> plus team
/// names) can be unit tested like the other plugin decisions.
/// </summary>
public abstract record MatchEndDecision
{
    /// <summary>Nothing to do: no bound match, no tracker, no rounds, or the map already ended.</summary>
    public sealed record Ignore(string Reason) : MatchEndDecision;

    /// <summary>The rounds played agree with the scoreboard: send the result on its own.</summary>
    public sealed record Ready(int Score1, int Score2) : MatchEndDecision;

    /// <summary>
    /// The rounds played disagree with the scoreboard. Nothing is sent so the operator can check and
    /// use <c>css_zalsavik report</c>.
    /// </summary>
    public sealed record Mismatch(int Score1, int Score2, int CtScore, int TScore) : MatchEndDecision;
}
