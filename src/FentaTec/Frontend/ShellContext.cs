/*
 * Gathers the shell's shared services and data into one object: theme, host, screen stack, game
 * profiles, active title, missions, cvars, graphics presets, config and save slots. The
 * constructor rejects null for each of these, and after that only the mission list, the conditions
 * and the in-game flag can be changed.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Titles;
using FentaTec.Rendering;
using FentaTec.Game.Config;
using FentaTec.UI.Screens;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend;

public sealed class ShellContext
{
    /// <summary>
    /// Every argument is null-checked before any property is assigned, so a null throws
    /// ArgumentNullException before the object is built. An empty activeTitleId still passes,
    /// because only null is rejected.
    /// </summary>
    public ShellContext(
        UiTheme theme,
        IShellHost host,
        ScreenStack stack,
        IReadOnlyList<GameProfile> games,
        string activeTitleId,
        IReadOnlyList<MissionInfo> missions,
        CVarRegistry cvars,
        GraphicsPresetRegistry presets,
        GameConfig config,
        FentaTec.Frontend.Saves.SaveSlotStore saves)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(games);
        ArgumentNullException.ThrowIfNull(activeTitleId);
        ArgumentNullException.ThrowIfNull(missions);
        ArgumentNullException.ThrowIfNull(cvars);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(saves);
        Theme = theme;
        Host = host;
        Stack = stack;
        Games = games;
        ActiveTitleId = activeTitleId;
        Missions = missions;
        Cvars = cvars;
        Presets = presets;
        Config = config;
        Saves = saves;
    }

    /// <summary>
    /// Starts as MissionConditions.Default and can be replaced at any time, unlike the services
    /// given to the constructor.
    /// </summary>
    public MissionConditions Conditions { get; set; } = MissionConditions.Default;

    /// <summary>Whether the user has dropped into a mission.</summary>
    public bool InGame { get; set; }

    public UiTheme Theme { get; }
    public IShellHost Host { get; }
    public ScreenStack Stack { get; }
    public IReadOnlyList<GameProfile> Games { get; }
    public string ActiveTitleId { get; }
    /// <summary>
    /// Unlike the other constructor values, this list has a setter and can be swapped later. The
    /// constructor's null check covers only the first value.
    /// </summary>
    public IReadOnlyList<MissionInfo> Missions { get; set; }
    public CVarRegistry Cvars { get; }
    public GraphicsPresetRegistry Presets { get; }
    public GameConfig Config { get; }

    public FentaTec.Frontend.Saves.SaveSlotStore Saves { get; }

    /// <summary>
    /// Shared underline widget for the shell's selectable rows.
    /// </summary>
    public FentaTec.Frontend.Screens.SectionUnderline SectionUnderline { get; } = new();
}
