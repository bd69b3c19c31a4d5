/*
 * Binds one series map's index, name, status and scores to JSON keys.
 */
using System.Text.Json.Serialization;

namespace PelbeNex;

public sealed record SeriesMap(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("map")] string Map,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("score1")] int? Score1 = null,
    [property: JsonPropertyName("score2")] int? Score2 = null
);
