using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;
using FentaTec.Game.Igi2.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Computer;

/// <summary>
/// The level's command computer: the objective lists, hilights and plans the level's tasks
/// declare, and the open/menu state of the in-game computer.
/// </summary>
public sealed class Igi2Computer
{
    public const int HilightBlock = 32;

    private readonly List<Igi2ComputerHilightTask> _hilights = new();
    private readonly List<Igi2ComputerPlanTask> _plans = new();

    public Igi2DefineComputerObjectiveTask? Objectives { get; internal set; }

    /// <summary>
    /// The task that declares the inactive mission objectives.
    /// </summary>
    public Igi2DefineComputerObjectiveTask? InactiveObjectives { get; internal set; }

    public Igi2DefineComputerLimitTask? Limit { get; internal set; }
    public IReadOnlyList<Igi2ComputerHilightTask> Hilights => _hilights;
    public IReadOnlyList<Igi2ComputerPlanTask> Plans => _plans;

    /// <summary>The objective with this index, if objectives are declared.</summary>
    public ComputerObjective? GetObjective(int index) => Objectives?.Objectives[index];

    /// <summary>The inactive objective with this index, if inactive objectives are declared.</summary>
    public ComputerObjective? GetInactiveObjective(int index) => InactiveObjectives?.Objectives[index];

    /// <summary>
    /// The positions of the tasks whose hilights sit on this objective; positions the caller
    /// cannot resolve are skipped.
    /// </summary>
    public IReadOnlyList<Vector3d> ObjectivePositions(int objective, Func<int, Vector3d?> positionOf)
    {
        ArgumentNullException.ThrowIfNull(positionOf);
        var result = new List<Vector3d>();
        foreach (Igi2ComputerHilightTask hilight in _hilights)
        {
            // Hilights are scanned in registration order, so the positions come back in that
            // order. Two hilights on the same task give the same position twice.
            if (hilight.Objective != objective) continue;
            // When positionOf returns null, that task is left out rather than failing. An
            // objective with no resolvable tasks gives an empty list.
            if (positionOf(hilight.ObjectiveTaskId) is { } position) result.Add(position);
        }
        return result;
    }

    /// <summary>Whether the computer is open.</summary>
    public bool IsOpen { get; private set; }
    public Igi2ComputerMenu ActiveMenu { get; private set; } = Igi2ComputerMenu.None;
    public Igi2ComputerMenu RequestedMenu { get; private set; } = Igi2ComputerMenu.None;

    /// <summary>Whether the computer is available; each level starts with it available.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>The menu shown when the computer opens.</summary>
    public Igi2ComputerMenu StartupMode { get; set; } = Igi2ComputerMenu.Map;

    public void Open()
    {
        IsOpen = true;
        RequestedMenu = Igi2ComputerMenu.None;
        // Only a disabled computer whose startup mode is None or Map is redirected to Objectives.
        // For example, disabled with StartupMode Map opens on Objectives, while disabled with
        // StartupMode Objectives, or enabled with Map, opens on StartupMode unchanged.
        ActiveMenu = StartupMode is not (Igi2ComputerMenu.None or Igi2ComputerMenu.Map) || IsEnabled ? StartupMode : Igi2ComputerMenu.Objectives;
    }

    public void RequestMenu(Igi2ComputerMenu menu)
     => RequestedMenu = menu;

    /// <summary>
    /// Returns true when the menu is already showing. A disabled computer refuses the map and
    /// reports whether the objectives menu is showing. Otherwise the menu is requested and false
    /// is returned.
    /// </summary>
    public bool GotoMenu(Igi2ComputerMenu menu)
    {
        if (ActiveMenu == menu) return true;
        // A disabled computer never records a request for the map. It answers true only when the
        // objectives menu is already showing, which is the menu Open falls back to in that state.
        if (menu == Igi2ComputerMenu.Map && !IsEnabled) return ActiveMenu == Igi2ComputerMenu.Objectives;
        RequestedMenu = menu;
        return false;
    }

    public void Run()
    {
        // A request takes effect only on a Run while the computer is open. Open and Close both
        // clear any pending request, so a request made while closed is dropped.
        if (!IsOpen || RequestedMenu == Igi2ComputerMenu.None) return;
        ActiveMenu = RequestedMenu;
        RequestedMenu = Igi2ComputerMenu.None;
    }

    public void Close()
    {
        IsOpen = false;
        RequestedMenu = Igi2ComputerMenu.None;
    }

    public void BeginLevel()
    {
        // ActiveMenu and StartupMode survive a level change. ActiveMenu is harmless because Open
        // always sets it again. Re-enabling here matches the rule that each level starts with the
        // computer available.
        IsOpen = false;
        RequestedMenu = Igi2ComputerMenu.None;
        Objectives = null;
        InactiveObjectives = null;
        Limit = null;
        _hilights.Clear();
        _plans.Clear();
        IsEnabled = true;
    }

    internal void Register(Igi2ComputerHilightTask hilight) => _hilights.Add(hilight);

    internal void RegisterPlan(Igi2ComputerPlanTask plan) => _plans.Add(plan);

    /// <summary>
    /// The computer marker constants: marker shapes and marker colours.
    /// </summary>
    public static void RegisterConstants(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // -1 is the "none" value for both shape and colour, so 0 already means a real marker (a
        // box, or red).
        natives.RegisterConstant("MARKER_NONE", -1);
        natives.RegisterConstant("MARKER_BOX", 0);
        natives.RegisterConstant("MARKER_COLOR_NONE", -1);
        natives.RegisterConstant("MARKER_COLOR_RED", 0);
        natives.RegisterConstant("MARKER_COLOR_YELLOW", 1);
        natives.RegisterConstant("MARKER_COLOR_GREEN", 2);
        natives.RegisterConstant("MARKER_COLOR_BLUE", 4);
    }
}

/// <summary>
/// One frame of player input for the computer: look movement, mouse buttons, wheel and keys.
/// </summary>
public readonly record struct Igi2ComputerInput(
    float LookX,
    float LookY,
    bool InvertMouse = false,
    bool MouseLeft = false,
    bool MouseRight = false,
    bool WheelUp = false,
    bool WheelDown = false,
    bool Up = false,
    bool Down = false,
    bool Left = false,
    bool Right = false,
    bool Enter = false,
    bool Home = false,
    bool Control = false);
