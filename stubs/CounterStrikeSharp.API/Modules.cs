// Stand-in for the CS2 server's plugin host API (attributes, commands, cvars, chat colours), which
// is not on these machines. The host side of each attribute is in example/.
namespace CounterStrikeSharp.API.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MinimumApiVersionAttribute(int version) : Attribute
    {
        public int Version { get; } = version;
    }
}

namespace CounterStrikeSharp.API.Core.Attributes.Registration
{
    public enum HookMode { Pre, Post }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GameEventHandlerAttribute(HookMode mode = HookMode.Post) : Attribute
    {
        public HookMode Mode { get; } = mode;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute(string command, string description) : Attribute
    {
        public string Command { get; } = command;
        public string Description { get; } = description;
    }
}

namespace CounterStrikeSharp.API.Modules.Admin
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RequiresPermissionsAttribute(params string[] permissions) : Attribute
    {
        public string[] Permissions { get; } = permissions;
    }
}

namespace CounterStrikeSharp.API.Modules.Commands
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandHelperAttribute(int minArgs, string usage) : Attribute
    {
        /// <summary>Arguments needed after the command name.</summary>
        public int MinArgs { get; } = minArgs;
        public string Usage { get; } = usage;
    }

    /// <summary>A command typed at the server console: its words, the command name first.</summary>
    public sealed class CommandInfo(IReadOnlyList<string> args)
    {
        public int ArgCount => args.Count;

        /// <summary>A missing argument is "".</summary>
        public string GetArg(int index) => index < args.Count ? args[index] : "";

        public void ReplyToCommand(string message) => Console.WriteLine(message);
    }
}

namespace CounterStrikeSharp.API.Modules.Cvars
{
    public sealed class ConVar(string value)
    {
        /// <summary>Null for a cvar the server has no value for.</summary>
        public static ConVar? Find(string name) => Server.Cvars.TryGetValue(name, out var value) ? new ConVar(value) : null;

        public T GetPrimitiveValue<T>() => (T)Convert.ChangeType(value, typeof(T));
    }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    /// <summary>The server console shows no colours, so these are empty.</summary>
    public static class ChatColors
    {
        public const string Green = "";
        public const string Default = "";
    }
}
