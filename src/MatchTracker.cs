namespace PelbeNex;

/// <summary>
/// Counts rounds for one match while the plugin is bound to it. The game itself only reports which
/// side won the round, so the current participant behind a side has to be tracked across half swaps.
/// Pure logic, which is what the unit tests pin down.
/// </summary>
public sealed class MatchTracker
{
    /// <summary>
    /// Kept apart from Participant1Side so Reset can return to the starting side after any number
    /// of swaps.
    /// </summary>
    private readonly Side _participant1Start;

    public MatchTracker(Side participant1Start)
    {
        _participant1Start = participant1Start;
        Participant1Side = participant1Start;
    }

    /// <summary>The side on which participant 1 of the match currently plays.</summary>
    public Side Participant1Side { get; private set; }

    /// <summary>Participant 1 / participant 2 scores, exactly as the result endpoint expects them.</summary>
    public int Score1 { get; private set; }
    public int Score2 { get; private set; }

    public int Rounds => Score1 + Score2;
    public int Swaps { get; private set; }

    /// <summary>Back to the start of a match: both sides are empty and participant 1 is back where he started.</summary>
    public void Reset()
    {
        Score1 = 0;
        Score2 = 0;
        Swaps = 0;
        Participant1Side = _participant1Start;
    }

    /// <summary>Counts a round for the participant who currently plays on the winning side.</summary>
    /// <returns>True when the round counted, false for anything that is not a team win (draws, restarts).</returns>
    public bool OnRoundEnd(int winnerTeam)
    {
        // Only the values of Side.CT and Side.T count; any other winner value, such as a draw,
        // adds no round.
        if (winnerTeam != (int)Side.CT && winnerTeam != (int)Side.T)
        {
            return false;
        }
        // Score follows the participant, not the side: after one swap a CT win goes to whoever is
        // now on CT.
        if (winnerTeam == (int)Participant1Side)
        {
            Score1++;
        }
        else
        {
            Score2++;
        }
        return true;
    }

    /// <summary>The teams switched sides: participant 1 is on the other one from now on.</summary>
    /// <remarks>
    /// Only counted once a round has been played; before that participant 1 is still on the side he
    /// started on.
    /// </remarks>
    public void OnSidesSwapped()
    {
        // A swap before any round is ignored, so swap events fired during warmup or setup do not
        // flip the starting side.
        if (Rounds == 0)
        {
            return;
        }
        // Two swaps bring participant 1 back to the starting side, as in regulation plus overtime
        // halves.
        Participant1Side = Participant1Side == Side.CT ? Side.T : Side.CT;
        Swaps++;
    }

    /// <summary>
    /// Reported automatically only when the rounds played agree with the game's own scoreboard.
    /// </summary>
    public bool MatchesGameScores(int ctScore, int tScore) =>
        (Score1 == ctScore && Score2 == tScore) || (Score1 == tScore && Score2 == ctScore);
}
