/*
 * Internal wrappers for JSON bodies that hold a list under a "tournaments" or "matches" key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelbeNex;

internal sealed record TournamentsPayload([property: JsonPropertyName("tournaments")] List<Tournament> Tournaments);
internal sealed record MatchesPayload([property: JsonPropertyName("matches")] List<Match> Matches);
