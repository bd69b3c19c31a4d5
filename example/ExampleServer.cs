// The example server: plays the part of the CS2 server's plugin host (not on these machines) on top
// of the stand-in in stubs/CounterStrikeSharp.API. It loads ZalsavikPlugin with its config, hands it
// console commands and game events, and reads the lines that play what players and the engine do.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace PelbeNex;

public sealed class ExampleServer : IDisposable
{
    private readonly ILoggerFactory _logging = LoggerFactory.Create(b => b.AddSimpleConsole(o =>
    {
        o.SingleLine = true;
        o.ColorBehavior = LoggerColorBehavior.Disabled;
    }));
    private int _nextUserId = 1;

    public ZalsavikPlugin Plugin { get; } = new();

    /// <param name="configPath">The plugin's config; the host names it after ModuleName.</param>
    public ExampleServer(string configPath)
    {
        // A dedicated server started with its game mode and first map, before any plugin loads.
        Server.Start();
        Server.ExecuteCommand("game_type 0; game_mode 1; changelevel de_dust2");

        Plugin.Logger = _logging.CreateLogger(Plugin.ModuleName);
        Plugin.OnConfigParsed(JsonSerializer.Deserialize<ZalsavikConfig>(File.ReadAllText(configPath))!);
        Plugin.Load(false);
        Register();
    }

    /// <summary>Registers the plugin's console commands and game event handlers from their attributes.</summary>
    private void Register()
    {
        foreach (var method in Plugin.GetType().GetMethods())
        {
            if (method.GetCustomAttribute<ConsoleCommandAttribute>() is { } command)
            {
                var helper = method.GetCustomAttribute<CommandHelperAttribute>();
                // Only the server console types commands here, and it has every permission.
                Server.Commands[command.Command] = info =>
                {
                    if (info.ArgCount - 1 < (helper?.MinArgs ?? 0)) info.ReplyToCommand($"Usage: {command.Command} {helper!.Usage}");
                    else method.Invoke(Plugin, [null, info]);
                };
            }
            if (method.GetCustomAttribute<GameEventHandlerAttribute>() is { } handler)
            {
                Server.EventHandlers.Add((method.GetParameters()[0].ParameterType, handler.Mode,
                    e => (HookResult)method.Invoke(Plugin, [e, new GameEventInfo()])!));
            }
        }
    }

    /// <summary>Runs the game thread: each input line, then frames and timers, until "quit" or the input ends.</summary>
    public void Run(TextReader input)
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (input.ReadLine() is { } line) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line, 20))
            {
                if (line.Trim() == "quit") return;
                try
                {
                    Handle(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"error: {ex.GetBaseException().Message}");
                }
            }
            Server.RunFrame();
        }
    }

    /// <summary>One input line: a player or engine line, else a console line.</summary>
    public void Handle(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "connect":
                var joined = new CCSPlayerController
                {
                    SteamID = ulong.Parse(words[1]),
                    TeamNum = TeamNumber(words[2]),
                    PlayerName = string.Join(' ', words[3..]),
                    UserId = _nextUserId++,
                };
                Server.Players.Add(joined);
                Server.FireEvent(new EventPlayerConnectFull { Userid = joined });
                break;
            case "disconnect":
                Server.Disconnect(Player(words[1]));
                break;
            case "stats":
                var figures = words[2..7].Select(int.Parse).ToArray();
                Player(words[1]).ActionTrackingServices = new ActionTracking
                {
                    MatchStats = new MatchStats
                    {
                        Kills = figures[0], Deaths = figures[1], Assists = figures[2], HeadShotKills = figures[3], Damage = figures[4],
                    },
                };
                break;
            case "round":
                var winner = TeamNumber(words[1]);
                Team(winner).Score++;
                Server.FireEvent(new EventRoundEnd { Winner = winner });
                break;
            case "halftime":
                var (ct, t) = (Team(3), Team(2));
                (ct.Score, t.Score) = (t.Score, ct.Score);
                (ct.ClanTeamname, t.ClanTeamname) = (t.ClanTeamname, ct.ClanTeamname);
                foreach (var player in Server.Players.Where(p => p.TeamNum is 2 or 3)) player.TeamNum = 5 - player.TeamNum;
                Server.FireEvent(new EventAnnouncePhaseEnd());
                break;
            case "matchend":
                Server.FireEvent(new EventCsWinPanelMatch());
                break;
            case "newmatch":
                foreach (var team in Server.Teams) team.Score = 0;
                Server.FireEvent(new EventBeginNewMatch());
                break;
            case "wait":
                RunFor(TimeSpan.FromSeconds(double.Parse(words[1])));
                break;
            case null:
                break;
            default:
                Server.ExecuteCommand(line);
                break;
        }
    }

    /// <summary>Keeps running frames and timers for that long.</summary>
    public static void RunFor(TimeSpan span)
    {
        var end = DateTime.UtcNow + span;
        while (DateTime.UtcNow < end)
        {
            Server.RunFrame();
            Thread.Sleep(20);
        }
    }

    private static int TeamNumber(string side) => side switch
    {
        "ct" => 3,
        "t" => 2,
        _ => throw new ArgumentException($"side must be ct or t, not '{side}'"),
    };

    private static CCSTeam Team(int number) => Server.Teams.First(t => t.TeamNum == number);

    private static CCSPlayerController Player(string steamId) =>
        Server.Players.FirstOrDefault(p => p.SteamID.ToString() == steamId)
        ?? throw new ArgumentException($"no player {steamId} on the server");

    public void Dispose() => _logging.Dispose();
}
