/*
 * Record types that map tournament, player, participant and bracket-match JSON by camelCase
 * property names, with a few derived read-only properties. A Match holds two optional
 * participants, each of which may carry players, and works out its current map from its Maps list.
 * Several derived Match properties are marked JsonIgnore so they stay out of serialized output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelbeNex;

public sealed record Tournament(
    [property: JsonPropertyName("id")]     string Id,
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("game")]   string Game,
    [property: JsonPropertyName("status")] string Status);

public sealed record Player(
    [property: JsonPropertyName("discordUserId")] string DiscordUserId,
    [property: JsonPropertyName("steamId")]       string SteamId,
    [property: JsonPropertyName("minecraftUuid")] string MinecraftUuid,
    [property: JsonPropertyName("minecraftName")] string MinecraftName);

/// <summary>
/// Either a single user or a team of users.
/// </summary>
public sealed record Participant(
    [property: JsonPropertyName("id")]             string Id,
    [property: JsonPropertyName("name")]           string Name,
    [property: JsonPropertyName("discordUserIds")] List<string> DiscordUserIds,
    [property: JsonPropertyName("players")]        List<Player>? Players = null)
{
    /// <summary>
    /// Yields a new empty list when Players is null, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<Player> PlayersOrEmpty => Players ?? new List<Player>();
}

/// <summary>
/// One bracket match.
/// </summary>
public sealed record Match(
    [property: JsonPropertyName("id")]          string Id,
    [property: JsonPropertyName("bracket")]     string Bracket,
    [property: JsonPropertyName("round")]       int Round,
    [property: JsonPropertyName("position")]    int Position,
    [property: JsonPropertyName("bestOf")]      int BestOf,
    [property: JsonPropertyName("status")]      string Status,
    [property: JsonPropertyName("participant1")] Participant? Participant1,
    [property: JsonPropertyName("participant2")] Participant? Participant2,
    [property: JsonPropertyName("score1")]      int? Score1,
    [property: JsonPropertyName("score2")]      int? Score2,
    [property: JsonPropertyName("gameMode")]    string? GameMode = null,
    [property: JsonPropertyName("map")]         string? Map = null,
    [property: JsonPropertyName("maps")]        List<SeriesMap>? Maps = null,
    [property: JsonPropertyName("vetoStatus")]  string? VetoStatus = null)
{
    /// <summary>
    /// Only two or more maps make a series; a null list or a single entry counts as a plain match.
    /// </summary>
    [JsonIgnore] public bool IsSeries => (Maps?.Count ?? 0) > 1;

    /// <summary>
    /// A live map wins over a pending one; with statuses [finished, live, pending] the second entry
    /// is picked, and with all finished the result is null.
    /// </summary>
    [JsonIgnore] public SeriesMap? Current
        => Maps?.FirstOrDefault(m => m.Status == "live")
        ?? Maps?.FirstOrDefault(m => m.Status == "pending");

    /// <summary>
    /// A one-entry Maps list is ignored here in favour of the top-level Map.
    /// </summary>
    [JsonIgnore] public string? CurrentMap => IsSeries ? Current?.Map : Map;
    /// <summary>
    /// Falls back to 1 when no map is live or pending.
    /// </summary>
    [JsonIgnore] public int CurrentIndex => Current?.Index ?? 1;

    [JsonIgnore] public bool WaitingForVeto => VetoStatus == "in_progress";

    /// <summary>
    /// Shows "?" while a participant slot is still empty.
    /// </summary>
    public string Name1 => Participant1?.Name ?? "?";
    public string Name2 => Participant2?.Name ?? "?";
}
