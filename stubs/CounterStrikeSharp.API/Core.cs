// Stand-in for the CS2 server's plugin host API (plugin base, config, entities and game events),
// which is not on these machines: plain objects that the example server in example/ fills and fires.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CounterStrikeSharp.API.Core;

public abstract class BasePlugin
{
    public abstract string ModuleName { get; }
    public abstract string ModuleVersion { get; }
    public virtual string ModuleAuthor => "";
    public virtual string ModuleDescription => "";

    /// <summary>Set by the host before it loads the plugin.</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public virtual void Load(bool hotReload) { }

    /// <summary>Only the map-start listener exists on this server.</summary>
    public void RegisterListener<T>(T handler) where T : Delegate
    {
        if (handler is Listeners.OnMapStart onMapStart) Server.MapStartListeners.Add(onMapStart);
    }

    /// <summary>The callback runs once on the game thread, <paramref name="interval"/> seconds from now.</summary>
    public void AddTimer(float interval, Action callback) =>
        Server.Timers.Add((DateTime.UtcNow.AddSeconds(interval), callback));
}

public interface IPluginConfig<T> where T : BasePluginConfig, new()
{
    T Config { get; set; }
    void OnConfigParsed(T config);
}

public class BasePluginConfig { }

public enum HookResult { Continue }

public sealed class GameEventInfo { }

public static class Listeners
{
    public delegate void OnMapStart(string mapName);
}

public sealed class MatchStats
{
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Assists { get; set; }
    public int HeadShotKills { get; set; }
    public int Damage { get; set; }
}

public sealed class ActionTracking
{
    public MatchStats MatchStats { get; set; } = new();
}

public sealed class CCSPlayerController
{
    /// <summary>Valid while the player is on the server.</summary>
    public bool IsValid => Server.Players.Contains(this);
    public bool IsBot { get; set; }
    public bool IsHLTV { get; set; }
    public ulong SteamID { get; set; }
    public string PlayerName { get; set; } = "";
    public int TeamNum { get; set; }
    public int? UserId { get; set; }
    public ActionTracking? ActionTrackingServices { get; set; } = new();
}

public sealed class CCSTeam
{
    public int TeamNum { get; init; }
    public int Score { get; set; }
    public string ClanTeamname { get; set; } = "";
}

public abstract class GameEvent { }

public sealed class EventBeginNewMatch : GameEvent { }

public sealed class EventPlayerDisconnect : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public sealed class EventRoundEnd : GameEvent
{
    public int Winner { get; set; }
    public int Reason { get; set; }
}

public sealed class EventPlayerConnectFull : GameEvent
{
    public CCSPlayerController? Userid { get; set; }
}

public sealed class EventAnnouncePhaseEnd : GameEvent { }

public sealed class EventCsWinPanelMatch : GameEvent { }
