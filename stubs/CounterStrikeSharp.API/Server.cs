// Stand-in for the CS2 dedicated server and its plugin host, which are not on these machines. It
// keeps the game thread's state (map, cvars, players, teams, queued frames and timers) and runs the
// console commands a plain server would; example/ drives it. Only the members the plugin and the
// example server call.
using System.Text.RegularExpressions;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;

namespace CounterStrikeSharp.API;

public static class Server
{
    /// <summary>The stock maps this server has installed.</summary>
    public static readonly string[] InstalledMaps =
        ["de_dust2", "de_mirage", "de_inferno", "de_nuke", "de_ancient", "de_anubis", "de_vertigo", "de_overpass", "de_train"];

    /// <summary>Where exec looks for NAME.cfg.</summary>
    public static string CfgDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "cfg");

    public static string MapName { get; private set; } = "";

    /// <summary>Console commands the host registered for its plugins, by name.</summary>
    public static readonly Dictionary<string, Action<CommandInfo>> Commands = new();
    public static readonly List<(Type Event, HookMode Mode, Func<GameEvent, HookResult> Handler)> EventHandlers = [];
    public static readonly List<CCSPlayerController> Players = [];
    /// <summary>Team 2 is T and 3 is CT.</summary>
    public static readonly CCSTeam[] Teams = [new() { TeamNum = 2 }, new() { TeamNum = 3 }];

    internal static readonly List<Listeners.OnMapStart> MapStartListeners = [];
    internal static readonly List<(DateTime Due, Action Callback)> Timers = [];
    internal static readonly Dictionary<string, string> Cvars = new();
    private static readonly Queue<Action> Frames = new();

    /// <summary>A fresh server: no players, registrations, cvars, queued frames or timers.</summary>
    public static void Start()
    {
        Commands.Clear();
        EventHandlers.Clear();
        Players.Clear();
        MapStartListeners.Clear();
        Timers.Clear();
        Cvars.Clear();
        lock (Frames) Frames.Clear();
        foreach (var team in Teams) { team.Score = 0; team.ClanTeamname = ""; }
        MapName = "";
    }

    public static bool IsMapValid(string map) => InstalledMaps.Contains(map);

    /// <summary>Safe from any thread: the action runs on the game thread's next frame.</summary>
    public static void NextFrame(Action action)
    {
        lock (Frames) Frames.Enqueue(action);
    }

    /// <summary>One frame of the game thread: the queued actions, then the timers that are due.</summary>
    public static void RunFrame()
    {
        Action[] actions;
        lock (Frames) { actions = Frames.ToArray(); Frames.Clear(); }
        foreach (var action in actions) action();
        foreach (var timer in Timers.Where(t => t.Due <= DateTime.UtcNow).ToList())
        {
            Timers.Remove(timer);
            timer.Callback();
        }
    }

    public static void PrintToChatAll(string message) => Console.WriteLine("chat:" + message);

    public static void PrintToConsole(string message) => Console.WriteLine(message);

    /// <summary>Runs each command of a console line, split on ';', and prints it first.</summary>
    public static void ExecuteCommand(string line)
    {
        foreach (var command in line.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            Console.WriteLine("> " + command);
            // Words, or "quoted text" as one word without its quotes.
            var args = Regex.Matches(command, "\"([^\"]*)\"|\\S+")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
            var arg = args.Count > 1 ? args[1] : "";
            if (Commands.TryGetValue(args[0], out var run)) { run(new CommandInfo(args)); continue; }
            switch (args[0])
            {
                case "changelevel": ChangeLevel(arg); break;
                case "game_type" or "game_mode": Cvars[args[0]] = arg; break;
                case "mp_teamname_1": Teams[1].ClanTeamname = arg; break;
                case "mp_teamname_2": Teams[0].ClanTeamname = arg; break;
                case "exec": Exec(arg); break;
                case "kickid":
                    if (Players.FirstOrDefault(p => p.UserId.ToString() == arg) is { } player) Disconnect(player);
                    break;
            }
        }
    }

    /// <summary>The player leaves: player_disconnect fires while they are still on the server.</summary>
    public static void Disconnect(CCSPlayerController player)
    {
        FireEvent(new EventPlayerDisconnect { Userid = player });
        Players.Remove(player);
    }

    /// <summary>Runs the plugins' handlers of this event, the Pre hooks before the Post ones.</summary>
    public static void FireEvent(GameEvent @event)
    {
        foreach (var mode in new[] { HookMode.Pre, HookMode.Post })
        {
            foreach (var handler in EventHandlers.Where(h => h.Event == @event.GetType() && h.Mode == mode).ToList())
            {
                handler.Handler(@event);
            }
        }
    }

    private static void ChangeLevel(string map)
    {
        if (!IsMapValid(map))
        {
            Console.WriteLine($"changelevel failed: map '{map}' is not installed");
            return;
        }
        // A new map starts from zero: team scores and the players' match stats are cleared.
        MapName = map;
        foreach (var team in Teams) team.Score = 0;
        foreach (var player in Players) player.ActionTrackingServices = new();
        foreach (var listener in MapStartListeners.ToList()) listener(map);
    }

    private static void Exec(string name)
    {
        var path = Path.Combine(CfgDirectory, name + ".cfg");
        if (!File.Exists(path))
        {
            Console.WriteLine($"exec: couldn't exec {name}.cfg");
            return;
        }
        foreach (var line in File.ReadLines(path))
        {
            var command = line.Split("//")[0].Trim();
            if (command.Length > 0) ExecuteCommand(command);
        }
    }
}

public static class Utilities
{
    public static List<CCSPlayerController> GetPlayers() => [.. Server.Players];

    /// <summary>Only the team entities ("cs_team_manager") exist on this server.</summary>
    public static IEnumerable<T> FindAllEntitiesByDesignerName<T>(string designerName) =>
        designerName == "cs_team_manager" ? Server.Teams.OfType<T>() : [];
}
