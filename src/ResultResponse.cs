/*
 * Immutable shapes for JSON replies, each bound to fixed camelCase keys. Both carry a status, an
 * unchanged flag and a tournament-finished flag. The map variant also carries a series-over flag,
 * both sides' win counts and an optional next map.
 */
using System.Text.Json.Serialization;

namespace PelbeNex;

public sealed record ResultResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("unchanged")] bool Unchanged,
    [property: JsonPropertyName("tournamentFinished")] bool TournamentFinished
);

public sealed record NextMap(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("map")] string Map
);

public sealed record MapResultResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("unchanged")] bool Unchanged,
    [property: JsonPropertyName("seriesOver")] bool SeriesOver,
    [property: JsonPropertyName("wins1")] int Wins1,
    [property: JsonPropertyName("wins2")] int Wins2,
    [property: JsonPropertyName("next")] NextMap? Next,
    [property: JsonPropertyName("tournamentFinished")] bool TournamentFinished
);
