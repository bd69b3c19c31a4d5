// Runs ZalsavikPlugin as example/ joins it, against the tournament API replacement on a free port
// of 127.0.0.1 with a state file of its own, and reads what the server prints.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using TournamentApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeNex;

public sealed class Game : IDisposable
{
    public const string Single = "3f9c2a71-5b4e-4d1a-9c0e-2b7d8e6f1a01";
    public const string Series = "b52e0c94-7a13-4f6b-8d2e-51c3a9f0e702";
    public const string Veto = "c7a41d5e-2f88-4b90-a3c6-0e9d7b1f4c03";
    public const string Wingman = "a8e2f615-3d4c-4b7a-8e9f-0c1d2e3f4a07";

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _output = new();
    private readonly TextWriter _writer;
    private readonly TextWriter _console = Console.Out;
    private readonly WebApplication _api;
    private readonly ExampleServer _server;

    /// <param name="settings">Plugin settings that differ from this harness's config.</param>
    public Game(Dictionary<string, object>? settings = null)
    {
        _writer = TextWriter.Synchronized(_output);
        Console.SetOut(_writer);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "seed.json"), StatePath);
        _api = TournamentApiServer.Build(["--urls", "http://127.0.0.1:0", "--key", "test-key", "--state", StatePath,
            "--Logging:LogLevel:Default=Warning"]);
        _api.StartAsync().GetAwaiter().GetResult();

        var config = new Dictionary<string, object>
        {
            ["ApiUrl"] = _api.Urls.First(), ["ApiKey"] = "test-key", ["Language"] = "en",
            ["PublicAddress"] = "127.0.0.1:27015", ["MaxAttempts"] = 1, ["SeriesWarmupSeconds"] = 1,
        };
        foreach (var (key, value) in settings ?? []) config[key] = value;
        var configPath = Path.Combine(_dir, "GaltaLor.json");
        File.WriteAllText(configPath, JsonSerializer.Serialize(config));
        _server = new ExampleServer(configPath);
    }

    public string StatePath => Path.Combine(_dir, "state.json");

    public string Output
    {
        get { lock (_writer) return _output.ToString(); }
    }

    public static string Text(string key, params object[] args) => new Messages("en").Get(key, args);

    /// <summary>A text the plugin broadcast, as the chat shows it.</summary>
    public static string Chat(string key, params object[] args) => "chat: [ZALSAVIK] " + Text(key, args);

    public void Send(string line) => _server.Handle(line);

    /// <summary>
    /// Runs the game thread until the output shows the text. Lines the game thread printed together
    /// are also found with log lines between them, since the logger writes from a thread of its own.
    /// </summary>
    public void WaitFor(string text, int seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text) && !string.Join('\n', Output.Split('\n').Where(line => !line.StartsWith("info: "))).Contains(text))
        {
            Assert.True(DateTime.UtcNow < end, $"not shown within {seconds} s: {text}\n--- output ---\n{Output}");
            ExampleServer.RunFor(TimeSpan.FromMilliseconds(50));
        }
    }

    /// <summary>Forgets the output so far, so that later waits see only what comes next.</summary>
    public void Clear()
    {
        lock (_writer) _output.GetStringBuilder().Clear();
    }

    public void Bind(string prefix, string name1, string name2, string side = "CT")
    {
        Send("css_zalsavik match " + prefix);
        WaitFor(Text("match_bound", name1, name2, side));
    }

    public JsonObject Match(string id) =>
        Matches(JsonNode.Parse(File.ReadAllText(StatePath))!).First(m => (string?)m["id"] == id);

    /// <summary>Changes a match in the state file, as a person playing the platform's website does.</summary>
    public void EditMatch(string id, Action<JsonObject> edit)
    {
        var state = JsonNode.Parse(File.ReadAllText(StatePath))!;
        edit(Matches(state).First(m => (string?)m["id"] == id));
        File.WriteAllText(StatePath, state.ToJsonString());
    }

    private static IEnumerable<JsonObject> Matches(JsonNode state) => state["matches"]!.AsArray().OfType<JsonObject>();

    public void Dispose()
    {
        _server.Dispose();
        _api.StopAsync().GetAwaiter().GetResult();
        Console.SetOut(_console);
        Directory.Delete(_dir, true);
    }
}
