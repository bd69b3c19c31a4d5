/*
 * Holds the plugin's settings, read as JSON through CounterStrikeSharp's BasePluginConfig, with
 * each property stored under its JsonPropertyName key. Derived values, namely whether a real API
 * key is set and which side participant 1 starts on, are computed from the stored strings and not
 * serialized. BuildClient passes the connection settings to ApiClient.
 */
using System.Text.Json.Serialization;
using CounterStrikeSharp.API.Core;

namespace PelbeNex;

public sealed class ZalsavikConfig : BasePluginConfig
{
    /// <summary>
    /// Default ApiKey value, which KeyConfigured treats as not configured.
    /// </summary>
    public const string KeyPlaceholder = "wklej-tutaj-klucz-api";

    [JsonPropertyName("ApiUrl")]
    public string ApiUrl { get; set; } = "https://matchhub.example/api/v1";

    [JsonPropertyName("ApiKey")]
    public string ApiKey { get; set; } = KeyPlaceholder;

    [JsonPropertyName("Language")]
    public string Language { get; set; } = "pl";

    [JsonPropertyName("KickUnexpectedPlayers")]
    public bool KickUnexpectedPlayers { get; set; } = false;

    [JsonPropertyName("TimeoutSeconds")]
    public int TimeoutSeconds { get; set; } = 10;

    [JsonPropertyName("MaxAttempts")]
    public int MaxAttempts { get; set; } = 4;

    [JsonPropertyName("AutoReport")]
    public bool AutoReport { get; set; } = true;

    /// <summary>
    /// Publiczny adres tego serwera (np. "203.0.113.10:27015").
    /// </summary>
    [JsonPropertyName("PublicAddress")]
    public string PublicAddress { get; set; } = "";

    [JsonPropertyName("ServerPassword")]
    public string ServerPassword { get; set; } = "";

    [JsonPropertyName("ChangeMapOnBind")]
    public bool ChangeMapOnBind { get; set; } = true;

    [JsonPropertyName("SeriesWarmupSeconds")]
    public int SeriesWarmupSeconds { get; set; } = 45;

    [JsonPropertyName("AutoWarmup")]
    public bool AutoWarmup { get; set; } = true;

    [JsonPropertyName("Participant1StartsAs")]
    public string Participant1StartsAs { get; set; } = "ct";

    [JsonPropertyName("SetTeamNames")]
    public bool SetTeamNames { get; set; } = true;

    /// <summary>
    /// JsonIgnore overrides the property name, so this key is neither read from nor written to
    /// JSON.
    /// </summary>
    [JsonIgnore]
    [JsonPropertyName("WarnUnexpectedPlayers")]
    public bool WarnUnexpectedPlayers { get; set; } = true;

    /// <summary>
    /// Surrounding whitespace is ignored, so the placeholder padded with spaces still counts as
    /// unconfigured.
    /// </summary>
    [JsonIgnore]
    public bool KeyConfigured => !string.IsNullOrWhiteSpace(ApiKey) && ApiKey.Trim() != KeyPlaceholder;

    /// <summary>
    /// Only "t", in any letter case, gives T; any other value, including empty or misspelled text,
    /// gives CT.
    /// </summary>
    [JsonIgnore]
    public Side StartSide => string.Equals(Participant1StartsAs, "t", StringComparison.OrdinalIgnoreCase)
        ? Side.T
        : Side.CT;

    /// <summary>
    /// The key is trimmed the same way KeyConfigured checks it, and the last two arguments are
    /// null.
    /// </summary>
    public ApiClient BuildClient() => new ApiClient(ApiUrl, ApiKey.Trim(), Language, TimeoutSeconds, MaxAttempts, null, null);
}
