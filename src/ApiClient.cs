/*
 * Wraps the tournament API's HTTP endpoints for listing tournaments and matches and for reporting
 * scores, map results, walkovers, server details and player stats. Each public method builds a
 * path and an optional JSON body, then calls SendAsync, which repeats OnceAsync with exponential
 * backoff. OnceAsync turns network failures and non-2xx responses into ApiException, and its
 * Retryable flag decides whether another attempt follows. Response bodies are deserialized with
 * web defaults and fall back to an "unknown" result or an empty list when deserialization yields
 * null.
 */
using System;
using System.Net;
using System.Text.Json;

namespace PelbeNex;

/// <summary>Error of the API (HTTP non-2xx or network failure).</summary>
public sealed class ApiException(int status, string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public int Status { get; } = status;
    public string Code { get; } = code;

    /// <summary>
    /// Status 0 is what OnceAsync uses for network failures and timeouts, so those retry along with
    /// 429 and every 5xx, while any other 4xx fails at once.
    /// </summary>
    public bool Retryable => Status == 0 || Status == 429 || Status >= 500;
}

/// <summary>
/// Thin HTTP client facing the tournament API's /tournaments and /matches. The injectable
/// <see cref="HttpMessageHandler"/> lets tests swap in a fake server instead of the real network.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading the
    /// response records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _language;
    private readonly int _maxAttempts;
    private readonly Func<TimeSpan, Task> _delay;

    public ApiClient(
        string baseUrl,
        string apiKey,
        string language,
        int timeoutSeconds,
        int maxAttempts,
        HttpMessageHandler? handler = null,
        Func<TimeSpan, Task>? delay = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _language = language;
        // The clamp guarantees one attempt even when 0 or a negative count is configured.
        _maxAttempts = Math.Max(1, maxAttempts);
        // The delay is injectable so tests can run the retry loop without real waits.
        _delay = delay ?? (span => Task.Delay(span));

        // The timeout is clamped to at least one second; when it expires HttpClient throws
        // TaskCanceledException, which OnceAsync reports as a network error.
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)),
        };
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", language);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GaltaLor-CS2/1.0");
    }

    public async Task<List<Tournament>> ListTournamentsAsync()
    {
        var body = await SendAsync(HttpMethod.Get, "/tournaments", null);
        return JsonSerializer.Deserialize<TournamentsPayload>(body, Json)?.Tournaments ?? [];
    }

    public async Task<List<Match>> ListMatchesAsync(string tournamentId, string? status)
    {
        // Both values are escaped, and a null status leaves the query with only the tournament id.
        var path = "/matches?tournamentId=" + Uri.EscapeDataString(tournamentId)
            + (status == null ? "" : "&status=" + Uri.EscapeDataString(status));
        var body = await SendAsync(HttpMethod.Get, path, null);
        return JsonSerializer.Deserialize<MatchesPayload>(body, Json)?.Matches ?? [];
    }

    public async Task<ResultResponse> PostScoreAsync(string matchId, int score1, int score2)
    {
        var payload = new Dictionary<string, object> { ["score1"] = score1, ["score2"] = score2 };
        var body = await SendAsync(HttpMethod.Post, $"/matches/{Uri.EscapeDataString(matchId)}/result",
            JsonSerializer.Serialize(payload, Json));
        return Parse(body);
    }

    public async Task PutServerAsync(string matchId, string address, string? password)
    {
        var payload = new Dictionary<string, object> { ["address"] = address };
        // A null, empty or whitespace-only password leaves the key out of the JSON instead of
        // sending it empty.
        if (!string.IsNullOrWhiteSpace(password)) payload["password"] = password;
        await SendAsync(HttpMethod.Put, $"/matches/{Uri.EscapeDataString(matchId)}/server",
            JsonSerializer.Serialize(payload, Json));
    }

    public async Task PutStatsAsync(string matchId, IEnumerable<StatLine> lines)
    {
        var players = lines.Select(l =>
        {
            var p = new Dictionary<string, object>
            {
                ["steamId"] = l.SteamId,
                ["name"] = l.Name,
                ["slot"] = l.Slot,
                ["kills"] = l.Kills,
                ["deaths"] = l.Deaths,
                ["assists"] = l.Assists,
            };
            // Headshots and damage are added only when present, so missing values are absent from
            // the JSON rather than null.
            if (l.HeadShots is { } hs) p["headshots"] = hs;
            if (l.Damage is { } dmg) p["damage"] = dmg;
            return p;
        }).ToList();
        var payload = new Dictionary<string, object> { ["players"] = players };
        await SendAsync(HttpMethod.Put, $"/matches/{Uri.EscapeDataString(matchId)}/stats",
            JsonSerializer.Serialize(payload, Json));
    }

    public async Task<MapResultResponse> PostMapResultAsync(string matchId, int index, int score1, int score2)
    {
        var payload = new Dictionary<string, object> { ["score1"] = score1, ["score2"] = score2 };
        var body = await SendAsync(HttpMethod.Post, $"/matches/{Uri.EscapeDataString(matchId)}/maps/{index}/result",
            JsonSerializer.Serialize(payload, Json));
        // A JSON null body yields a placeholder with status "unknown", false flags and zero
        // counts.
        return JsonSerializer.Deserialize<MapResultResponse>(body, Json)
            ?? new MapResultResponse("unknown", false, false, 0, 0, null, false);
    }

    public async Task<ResultResponse> PostWalkoverAsync(string matchId, int winnerSlot)
    {
        var payload = new Dictionary<string, object> { ["walkoverWinnerSlot"] = winnerSlot };
        var body = await SendAsync(HttpMethod.Post, $"/matches/{Uri.EscapeDataString(matchId)}/result",
            JsonSerializer.Serialize(payload, Json));
        return Parse(body);
    }

    private static ResultResponse Parse(string body) =>
        JsonSerializer.Deserialize<ResultResponse>(body, Json) ?? new ResultResponse("unknown", false, false);

    private async Task<string> SendAsync(HttpMethod method, string path, string? jsonBody)
    {
        // The loop has no condition. It ends either by returning a body or by letting the
        // exception escape once it is not retryable or attempt has reached _maxAttempts.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await OnceAsync(method, path, jsonBody);
            }
            catch (ApiException ex) when (ex.Retryable && attempt < _maxAttempts)
            {
                // The wait doubles each time: attempt 1 waits 1 s and attempt 2 waits 2 s. With
                // _maxAttempts 3 that is 3 s of waiting before the third failure propagates.
                await _delay(TimeSpan.FromSeconds(1 << (attempt - 1)));
            }
        }
    }

    private async Task<string> OnceAsync(HttpMethod method, string path, string? jsonBody)
    {
        // A new request is built per attempt because an HttpRequestMessage cannot be sent twice,
        // and it is disposed afterwards.
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (jsonBody != null)
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiException(0, "NETWORK", "Brak połączenia z API: " + ex.Message, ex);
        }

        using (response)
        {
            // The body is read before the status check so a failing response's text can feed
            // ToError.
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return text;
            throw ToError(response.StatusCode, text);
        }
    }

    private static ApiException ToError(HttpStatusCode status, string body)
    {
        // These are the defaults, so a 404 gives message "HTTP 404" and code "HTTP_404".
        // String-valued "error" and "code" properties in the body replace them.
        string message = $"HTTP {(int)status}", code = $"HTTP_{(int)status}";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                message = e.GetString() ?? message;
            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                code = c.GetString() ?? code;
        }
        catch (JsonException)
        {
            // Non-JSON error body (e.g. a 502 page) - keep defaults.
        }

        return new ApiException((int)status, code, message);
    }
}
