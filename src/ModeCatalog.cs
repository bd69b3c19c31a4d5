namespace PelbeNex;

/// <summary>
/// Game mode presets: type/mode plus the matching server config.
/// </summary>
public sealed record ModeSettings(string Id, int GameType, int GameMode, string LiveCfg);

/// <summary>What response.map + response.mode mean together.</summary>
public abstract record MapAction
{
    public sealed record Keep(string Reason) : MapAction;

    public sealed record Change(string Map, ModeSettings? Mode) : MapAction;

    public sealed record Invalid(string Map) : MapAction;
}

public static class ModeCatalog
{
    /// <summary>
    /// Wingman and duel share game type 0 and mode 2 and differ only in the live config they load.
    /// </summary>
    public static readonly IReadOnlyList<ModeSettings> All =
    [
        new("competitive", 0, 1, "zalsavik/zalsavik_live"),
        new("wingman", 0, 2, "zalsavik/zalsavik_live_wingman"),
        new("duel", 0, 2, "zalsavik/zalsavik_live_duel"),
    ];

    /// <summary>Case-insensitive lookup by id; null for an unknown id.</summary>
    public static ModeSettings? Find(string? id) =>
        id == null ? null : All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
}
