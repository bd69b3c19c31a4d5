// Replacement for the tournament platform's HTTP API, which is not reachable from here: the paths,
// bodies and answers that ApiClient (src/ApiClient.cs) uses, served on 127.0.0.1 only. Its state lives in
// a JSON file that a person may edit to play what the platform's website does (finish a veto, put
// a match back to ready).
//   dotnet run --project stubs/TournamentApi -- --urls http://127.0.0.1:PORT --key KEY --state PATH
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TournamentApi;

public static class TournamentApiServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var key = builder.Configuration["key"] ?? "";
        var state = new StateFile(builder.Configuration["state"] ?? "state.json");
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + key)
            {
                await Error(401, "UNAUTHORIZED", "Invalid API key").ExecuteAsync(context);
                return;
            }
            await next();
        });

        app.MapGet("/tournaments", () => state.Use(s => Results.Json(new
        {
            tournaments = s["tournaments"]!.AsArray().Where(t => (string?)t!["status"] == "in_progress"),
        })));

        app.MapGet("/matches", (string? tournamentId, string? status) => state.Use(s => Results.Json(new
        {
            matches = Matches(s).Where(m => (string?)m["tournamentId"] == tournamentId && (status == null || (string?)m["status"] == status)),
        })));

        app.MapPost("/matches/{id}/result", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            return state.Use(s =>
            {
                if (FindMatch(s, id) is not { } match) return NotFound(id);
                var (score1, score2, walkover) = (Int(body, "score1"), Int(body, "score2"), Int(body, "walkoverWinnerSlot"));
                if (!(walkover is 1 or 2 || walkover == null && score1 >= 0 && score2 >= 0))
                    return Error(400, "BAD_RESULT", "Send score1 and score2, or walkoverWinnerSlot 1 or 2");
                var unchanged = (string?)match["status"] == "done" && Int(match, "score1") == score1
                    && Int(match, "score2") == score2 && Int(match, "walkoverWinnerSlot") == walkover;
                match["score1"] = score1;
                match["score2"] = score2;
                match["walkoverWinnerSlot"] = walkover;
                match["status"] = "done";
                return Results.Json(new { status = "recorded", unchanged, tournamentFinished = !unchanged && CloseTournament(s, match) });
            });
        });

        app.MapPost("/matches/{id}/maps/{index:int}/result", async (string id, int index, HttpRequest request) =>
        {
            var body = await Body(request);
            return state.Use(s =>
            {
                if (FindMatch(s, id) is not { } match) return NotFound(id);
                var maps = (match["maps"] as JsonArray ?? []).OfType<JsonObject>().OrderBy(m => Int(m, "index")).ToList();
                if (maps.FirstOrDefault(m => Int(m, "index") == index) is not { } map)
                    return Error(404, "MAP_NOT_FOUND", $"Match {id} has no map {index}");
                var (score1, score2) = (Int(body, "score1"), Int(body, "score2"));
                if (!(score1 >= 0 && score2 >= 0)) return Error(400, "BAD_RESULT", "Send score1 and score2");

                var unchanged = (string?)map["status"] == "done" && Int(map, "score1") == score1 && Int(map, "score2") == score2;
                map["status"] = "done";
                map["score1"] = score1;
                map["score2"] = score2;
                var done = maps.Where(m => (string?)m["status"] == "done").ToList();
                var wins1 = done.Count(m => Int(m, "score1") > Int(m, "score2"));
                var wins2 = done.Count(m => Int(m, "score2") > Int(m, "score1"));
                var seriesOver = Math.Max(wins1, wins2) > (Int(match, "bestOf") ?? maps.Count) / 2;
                // The next map to play becomes the match's current one; once the series is decided,
                // the maps left are not played.
                var open = maps.Where(m => (string?)m["status"] is "pending" or "live").ToList();
                var next = seriesOver ? null : open.FirstOrDefault();
                foreach (var m in open) m["status"] = seriesOver ? "skipped" : m == next ? "live" : "pending";
                if (seriesOver)
                {
                    match["status"] = "done";
                    match["score1"] = wins1;
                    match["score2"] = wins2;
                }
                return Results.Json(new
                {
                    status = "recorded",
                    unchanged,
                    seriesOver,
                    wins1,
                    wins2,
                    next = next == null ? null : new { index = Int(next, "index"), map = (string?)next["map"] },
                    tournamentFinished = seriesOver && !unchanged && CloseTournament(s, match),
                });
            });
        });

        app.MapPut("/matches/{id}/server", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            return state.Use(s => Store(s, id, "server", body?["address"] is JsonValue ? body : null, "Send the server address"));
        });

        app.MapPut("/matches/{id}/stats", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            return state.Use(s => Store(s, id, "stats", body?["players"] as JsonArray, "Send the players' statistics"));
        });

        app.MapFallback(() => Error(404, "NOT_FOUND", "Unknown path"));
        return app;
    }

    private static IEnumerable<JsonObject> Matches(JsonObject state) => state["matches"]!.AsArray().OfType<JsonObject>();

    private static JsonObject? FindMatch(JsonObject state, string id) => Matches(state).FirstOrDefault(m => (string?)m["id"] == id);

    private static int? Int(JsonObject? node, string name) =>
        node?[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = message, code }, statusCode: status);

    private static IResult NotFound(string id) => Error(404, "MATCH_NOT_FOUND", $"Unknown match {id}");

    /// <summary>The request's JSON object, or null when the body is not one.</summary>
    private static async Task<JsonObject?> Body(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Store(JsonObject state, string id, string field, JsonNode? value, string missing)
    {
        if (FindMatch(state, id) is not { } match) return NotFound(id);
        if (value == null) return Error(400, "BAD_BODY", missing);
        match[field] = value.DeepClone();
        return Results.Json(new { status = "stored" });
    }

    /// <summary>Finishes the match's tournament once none of its matches is left open; true when this did it.</summary>
    private static bool CloseTournament(JsonObject state, JsonObject match)
    {
        var tournament = state["tournaments"]!.AsArray().OfType<JsonObject>()
            .First(t => (string?)t["id"] == (string?)match["tournamentId"]);
        if ((string?)tournament["status"] != "in_progress"
            || Matches(state).Any(m => (string?)m["tournamentId"] == (string?)tournament["id"] && (string?)m["status"] != "done"))
        {
            return false;
        }
        tournament["status"] = "finished";
        return true;
    }
}

/// <summary>
/// The state file: read at each request and written when a request changed it. Made from seed.json,
/// which is never written, when it does not exist.
/// </summary>
internal sealed class StateFile(string path)
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object _gate = new();

    public IResult Use(Func<JsonObject, IResult> work)
    {
        lock (_gate)
        {
            if (!File.Exists(path)) File.Copy(Path.Combine(AppContext.BaseDirectory, "seed.json"), path);
            var text = File.ReadAllText(path);
            var state = JsonNode.Parse(text)!.AsObject();
            var result = work(state);
            if (!JsonNode.DeepEquals(JsonNode.Parse(text), state)) File.WriteAllText(path, state.ToJsonString(Indented));
            return result;
        }
    }
}
