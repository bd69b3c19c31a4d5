/*
 * Holds every chat and console text in two languages and resolves it by key. The constructor picks
 * one of the two static tables once, from the configured language. Get then looks the key up,
 * fills the numbered placeholders from its arguments and returns the finished line. Callers pass
 * the same key and the same arguments whichever language is active, so a key and its placeholder
 * numbers have to agree between the two tables. A key that is in neither table comes back
 * unchanged instead of failing, so a missing entry shows up in chat as the raw key.
 */
namespace PelbeNex;

/// <summary>
/// An instance keeps one language for its whole lifetime; a different language needs a new
/// instance.
/// </summary>
public sealed class Messages
{
    /// <summary>
    /// Points at one of the two shared static dictionaries, so instances share the table rather
    /// than holding a copy of their own.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _table;

    public Messages(string language)
    {
        // Only the exact code "en" selects English, in any letter case: "EN" gives English, but
        // "en-US", an empty string or null all fall back to Polish.
        _table = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? En : Pl;
    }

    /// <summary>
    /// When no arguments are passed, the template is returned as it stands, and any {n}
    /// placeholders in it stay literal text. With arguments, string.Format fills them by index: for
    /// example Get("veto_done", "de_nuke") on the English table gives "Veto finished. First map:
    /// de_nuke.". string.Format throws a FormatException when a template refers to an index beyond
    /// the arguments given. For example, match_ended_mismatch uses {0} to {3}, so it needs four
    /// values. Extra arguments are ignored. An unknown key such as "nope" returns "nope" and never
    /// throws, even when arguments are passed.
    /// </summary>
    public string Get(string key, params object[] args) =>
        _table.TryGetValue(key, out string? template)
            ? args.Length == 0 ? template : string.Format(template, args)
            : key;

    /// <summary>
    /// The Polish table, used for every language other than English. Placeholder indices are
    /// positional. In match_ended_confirm, {1} and {2} appear twice: once in the score and once in
    /// the suggested report command, so the same two numbers are printed in both places.
    /// report_unchanged and finished begin with a space, which keeps them apart from the preceding
    /// text when either one is put into the trailing {4} of report_sent. Templates with no
    /// placeholders, such as matches_none or unbound, are returned as they stand when called
    /// without arguments.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Pl = new Dictionary<string, string>
    {
        ["usage"] = "Użycie: css_zalsavik <status|matches|match <id>|roster|score|stats|map|live|retrymap|report <wynik1> <wynik2>|walkover <1|2>|unbind>",
        ["key_missing"] = "W konfiguracji nie ustawiono ApiKey. Wklej klucz z panelu serwera (zakładka Integracje (API)).",
        ["status_ok"] = "Połączono z Warp Drive Control Zone. Turnieje w toku: {0}.",
        ["matches_none"] = "Brak meczów gotowych do rozegrania.",
        ["matches_header"] = "Mecze gotowe do rozegrania (użyj css_zalsavik match <id>):",
        ["match_line"] = " {0}  {1}: {2} (1) vs {3} (2)  [runda {4}]",
        ["match_usage"] = "Użycie: css_zalsavik match <początek id meczu> (lista: css_zalsavik matches).",
        ["match_not_found"] = "Nie znaleziono gotowego meczu o id zaczynającym się od „{0}”.",
        ["match_ambiguous"] = "Kilka meczów pasuje do „{0}” – wpisz więcej znaków id.",
        ["match_bound"] = "Serwer powiązany z meczem: {0} (1) vs {1} (2). Uczestnik 1 zaczyna po stronie {2}. Wynik zostanie wysłany po zakończeniu meczu.",
        ["no_bound"] = "Serwer nie jest powiązany z żadnym meczem. Użyj css_zalsavik match <id>.",
        ["unbound"] = "Odłączono od meczu.",
        ["score_line"] = "Wynik z przebiegu rund: {0} {1} : {2} {3} (rund: {4}, zamian stron: {5}).",
        ["report_usage"] = "Użycie: css_zalsavik report <wynik1> <wynik2>.",
        ["bad_number"] = "Wynik musi być liczbą całkowitą od 0 do 999.",
        ["report_sent"] = "Wynik wysłany: {0} {1} : {2} {3}{4}",
        ["report_unchanged"] = " (ten sam wynik był już zapisany)",
        ["finished"] = " Turniej zakończony!",
        ["walkover_usage"] = "Użycie: css_zalsavik walkover <1|2> (numer uczestnika, który wygrywa).",
        ["walkover_sent"] = "Walkower zapisany: wygrywa {0}.",
        ["match_ended_auto"] = "Mecz zakończony: {0} {1} : {2} {3}. Wysyłam wynik do turnieju…",
        ["match_ended_confirm"] = "Mecz zakończony: {0} {1} : {2} {3}. Wyślij wynik: css_zalsavik report {1} {2}",
        ["match_ended_mismatch"] = "Mecz zakończony, ale wynik z rund ({0} : {1}) nie zgadza się z tablicą gry ({2} : {3}). Nie wysyłam automatycznie – sprawdź i użyj css_zalsavik report <wynik1> <wynik2>.",
        ["api_error"] = "Błąd API: {0}",
        ["roster_header"] = "Skład meczu (uczestnik 1: {0}, uczestnik 2: {1}):",
        ["roster_none"] = "Brak danych o graczach tego meczu.",
        ["roster_connected"] = " {0}: Discord {1}  na serwerze",
        ["roster_not_connected"] = " {0}: Discord {1}  poza serwerem",
        ["roster_not_linked"] = " {0}: Discord {1}  brak połączonego konta Steam",
        ["server_shared"] = "Adres serwera ({0}) zgłoszony do turnieju: gracze zobaczą przycisk „Połącz”.",
        ["server_not_configured"] = "Gracze nie zobaczą przycisku „Połącz”: ustaw PublicAddress w konfiguracji wtyczki.",
        ["server_share_failed"] = "Nie udało się zgłosić adresu serwera do turnieju: {0}",
        ["stats_sent"] = "Statystyki graczy wysłane do turnieju ({0}).",
        ["stats_none"] = "Brak statystyk do wysłania (są tylko dla graczy-ludzi z tablicy wyników).",
        ["stats_failed"] = "Nie udało się wysłać statystyk graczy: {0}. Ponów komendą css_zalsavik stats.",
        ["veto_waiting"] = "Drużyny wybierają mapy (veto na stronie). Serwer poczeka i sam zmieni mapę po zakończeniu veto.",
        ["veto_done"] = "Veto zakończone. Pierwsza mapa: {0}.",
        ["series_map_ended"] = "Mapa {0} ({1}) zakończona: {2}:{3}. Wysyłam wynik mapy…",
        ["series_status"] = "Stan serii: {0}:{1}. Następna mapa: {2}. Za chwilę zmieniam mapę.",
        ["series_retry"] = "Wynik mapy zapamiętany – popraw przyczynę i wpisz css_zalsavik retrymap.",
        ["series_nothing_pending"] = "Nie ma wyniku mapy do ponowienia.",
        ["series_over"] = "Seria zakończona wynikiem {0}:{1}. Wynik meczu zapisany w turnieju.",
        ["map_changing"] = "Zmieniam mapę na {0} (tryb: {1}). Gracze wrócą po chwili.",
        ["map_invalid"] = "Mapa {0} z turnieju nie istnieje na tym serwerze – zostaje {1}. Zmień mapę ręcznie.",
        ["map_current"] = "Mapa meczu: {0} (serwer już na niej gra).",
        ["map_hint"] = "Mapa meczu: {0}. Zmień ją komendą css_zalsavik map albo włącz ChangeMapOnBind.",
        ["live_started"] = "Ustawienia meczu ({0}) wczytane.",
        ["live_unknown_mode"] = "Turniej nie wybrał trybu – użyj exec zalsavik/zalsavik_live.",
        ["match_unlinked"] = "Uwaga: {0} z {1} graczy nie ma połączonego konta Steam (css_zalsavik roster).",
        ["unexpected_warn"] = "Gracz {0} nie jest w składzie tego meczu.",
        ["unexpected_kick"] = "Gracz {0} nie jest w składzie tego meczu – wyrzucony.",
    };

    /// <summary>
    /// The English table mirrors the Polish one key for key, with the same placeholder indices. A
    /// key added to only one table makes the other language show the bare key. A placeholder
    /// renumbered in only one table makes the same call print the wrong value, or throw, in that
    /// language. match_line takes five values: the short id, the tournament name, the two
    /// participant names and the round number. score_line takes six, ending with the round count
    /// and the number of side swaps.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>
    {
        ["usage"] = "Usage: css_zalsavik <status|matches|match <id>|roster|score|stats|map|live|retrymap|report <score1> <score2>|walkover <1|2>|unbind>",
        ["key_missing"] = "ApiKey is not set in the configuration. Paste the key from the server panel (API integrations tab).",
        ["status_ok"] = "Connected to Warp Drive Control Zone. Tournaments in progress: {0}.",
        ["matches_none"] = "No matches are ready to be played.",
        ["matches_header"] = "Matches ready to be played (use css_zalsavik match <id>):",
        ["match_line"] = " {0}  {1}: {2} (1) vs {3} (2)  [round {4}]",
        ["match_usage"] = "Usage: css_zalsavik match <start of match id> (list: css_zalsavik matches).",
        ["match_not_found"] = "No ready match with an id starting with \"{0}\".",
        ["match_ambiguous"] = "Several matches match \"{0}\" – type more characters of the id.",
        ["match_bound"] = "Server bound to the match: {0} (1) vs {1} (2). Participant 1 starts on the {2} side. The result is sent when the match ends.",
        ["no_bound"] = "The server is not bound to a match. Use css_zalsavik match <id>.",
        ["unbound"] = "Unbound from the match.",
        ["score_line"] = "Score from the rounds played: {0} {1} : {2} {3} (rounds: {4}, side swaps: {5}).",
        ["report_usage"] = "Usage: css_zalsavik report <score1> <score2>.",
        ["bad_number"] = "The score must be a whole number from 0 to 999.",
        ["report_sent"] = "Result sent: {0} {1} : {2} {3}{4}",
        ["report_unchanged"] = " (the same result was already recorded)",
        ["finished"] = " Tournament finished!",
        ["walkover_usage"] = "Usage: css_zalsavik walkover <1|2> (the number of the winning participant).",
        ["walkover_sent"] = "Walkover recorded: {0} wins.",
        ["match_ended_auto"] = "Match over: {0} {1} : {2} {3}. Sending the result to the tournament…",
        ["match_ended_confirm"] = "Match over: {0} {1} : {2} {3}. Send the result: css_zalsavik report {1} {2}",
        ["match_ended_mismatch"] = "Match over, but the score from the rounds ({0} : {1}) does not match the game scoreboard ({2} : {3}). Not sending automatically – check and use css_zalsavik report <score1> <score2>.",
        ["api_error"] = "API error: {0}",
        ["roster_header"] = "Match roster (participant 1: {0}, participant 2: {1}):",
        ["roster_none"] = "No player data for this match.",
        ["roster_connected"] = " {0}: Discord {1}  on the server",
        ["roster_not_connected"] = " {0}: Discord {1}  not on the server",
        ["roster_not_linked"] = " {0}: Discord {1}  no linked Steam account",
        ["server_shared"] = "Server address ({0}) sent to the tournament: players will see the “Connect” button.",
        ["server_not_configured"] = "Players will not see the “Connect” button: set PublicAddress in the plugin config.",
        ["server_share_failed"] = "Could not send the server address to the tournament: {0}",
        ["stats_sent"] = "Player statistics sent to the tournament ({0}).",
        ["stats_none"] = "No statistics to send (only human players from the scoreboard have them).",
        ["stats_failed"] = "Could not send player statistics: {0}. Retry with css_zalsavik stats.",
        ["veto_waiting"] = "The teams are picking maps (veto on the website). The server will wait and change the map when the veto ends.",
        ["veto_done"] = "Veto finished. First map: {0}.",
        ["series_map_ended"] = "Map {0} ({1}) finished: {2}:{3}. Sending the map result…",
        ["series_status"] = "Series score: {0}:{1}. Next map: {2}. Changing the map shortly.",
        ["series_retry"] = "The map result is saved – fix the cause and type css_zalsavik retrymap.",
        ["series_nothing_pending"] = "There is no map result to retry.",
        ["series_over"] = "Series finished {0}:{1}. The match result is saved in the tournament.",
        ["map_changing"] = "Changing the map to {0} (mode: {1}). Players will be back in a moment.",
        ["map_invalid"] = "The tournament map {0} does not exist on this server – staying on {1}. Change the map manually.",
        ["map_current"] = "Match map: {0} (the server is already on it).",
        ["map_hint"] = "Match map: {0}. Change it with css_zalsavik map or enable ChangeMapOnBind.",
        ["live_started"] = "Match settings ({0}) loaded.",
        ["live_unknown_mode"] = "The tournament has no mode – use exec zalsavik/zalsavik_live.",
        ["match_unlinked"] = "Note: {0} of {1} players have no linked Steam account (css_zalsavik roster).",
        ["unexpected_warn"] = "Player {0} is not in this match's roster.",
        ["unexpected_kick"] = "Player {0} is not in this match's roster – kicked.",
    };
}
