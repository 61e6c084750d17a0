/*
 * Two host-side pieces that sit between the engine and the menu screen. HostFlowHost answers the
 * engine's flow requests: a main-menu request is logged and then handed to whatever LoadMainMenu
 * the host assigned, while every other request only logs its own name. MissionArming warms a
 * mission's composed scene across idle menu frames. Each Step call asks the world presenter to
 * make placements resident, one index at a time, within a time budget. Once the index passes the
 * last placement, a single summary line is logged.
 */
using System.Diagnostics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Scripting;
using GarnoVik.Game.World;
using GarnoVik.Input;
using GarnoVik.Presentation;

namespace GarnoVik.Host.Menu;

/// <summary>
/// The menu's answer to the engine's flow requests.
///
/// The engine decides the flow - that the game opens on the main menu, that a mission starts - but carrying a
/// request out is the host's business. Only the main menu is carried out here; every other request is logged.
/// </summary>
internal sealed class HostFlowHost(IGarnoVikLogger logger) : IFlowHost
{
    /// <summary>
    /// Every line this class logs shares this category, so all flow messages group together under
    /// the menu.
    /// </summary>
    private const string LogCategory = "Menu";

    /// <summary>What the host does when the flow asks for the main menu.</summary>
    public Action? LoadMainMenu { get; set; }

    /// <inheritdoc />
    public void ShowMainMenu()
    {
        logger.Information(LogCategory, "Flow entered the main menu.");
        // With no handler assigned, the request is logged and nothing else happens.
        LoadMainMenu?.Invoke();
    }

    /// <inheritdoc />
    public void ShowIntroScreens() => NotYet(nameof(ShowIntroScreens));

    /// <inheritdoc />
    public void ShowOutroScreens() => NotYet(nameof(ShowOutroScreens));

    /// <inheritdoc />
    public void ShowAttractScreens() => NotYet(nameof(ShowAttractScreens));

    /// <inheritdoc />
    public void BeginGame(FlowTask flow) => NotYet(nameof(BeginGame));

    /// <inheritdoc />
    public void LoadLevel() => NotYet(nameof(LoadLevel));

    /// <inheritdoc />
    public void EndGame() => NotYet(nameof(EndGame));

    /// <summary>
    /// Every unhandled request funnels here, so each engine call is a no-op that still leaves a
    /// trace in the log.
    /// </summary>
    private void NotYet(string what)
    {
        logger.Information(LogCategory, $"Flow asked for {what}, which is not implemented yet.");
    }
}

/// <summary>
/// Makes a mission's backdrop scene resident a few placements at a time, while the menu is otherwise idle.
/// </summary>
public sealed class MissionArming
{
    private readonly WorldScene _scene;
    private readonly IWorldPresenter _world;
    private readonly IGarnoVikLogger _logger;
    /// <summary>The next placement to make resident.</summary>
    private int _placement;
    /// <summary>Summed over the ticks it was spent across, which is what the report measures.</summary>
    private double _totalMilliseconds;
    /// <summary>
    /// Guards Report so the armed summary is written once, even though Step keeps calling Report on
    /// every tick after the scene is armed.
    /// </summary>
    private bool _reported;
    private readonly Stopwatch _spent = new();

    /// <param name="missionId">The mission whose scene this warms.</param>
    /// <param name="scene">The composed scene.</param>
    /// <param name="world">The host's world presenter.</param>
    /// <param name="logger">Where the finished report is written.</param>
    public MissionArming(int missionId, WorldScene scene, IWorldPresenter world, IGarnoVikLogger logger)
    {
        // Only the reference arguments are checked; missionId is stored exactly as given.
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(logger);
        MissionId = missionId;
        _scene = scene;
        _world = world;
        _logger = logger;
    }

    /// <summary>The mission this warms; the screen checks it before trusting a result.</summary>
    public int MissionId { get; }

    /// <summary>True once every placement of the scene is resident.</summary>
    public bool IsArmed => _placement >= _scene.Placements.Count;

    /// <summary>How much of the scene is made resident, for the progress bar.</summary>
    public float Progress => _scene.Placements.Count == 0
        ? 1f
        : Math.Clamp((float)_placement / _scene.Placements.Count, 0f, 1f);

    /// <summary>The placements still to be made resident, for the report.</summary>
    public int Remaining => Math.Max(0, _scene.Placements.Count - _placement);

    /// <summary>Advances by at most <paramref name="budgetMilliseconds"/>'s worth of placements.</summary>
    public void Step(double budgetMilliseconds)
    {
        // Once armed, further calls do no work, and Report's own guard keeps the log to one line.
        // An empty scene is armed from the start, so its first Step reports 0 placements over 0
        // ms.
        if (IsArmed)
        {
            Report();
            return;
        }

        long started = Stopwatch.GetTimestamp();
        double spent;
        // The loop always attempts at least one placement, even with a zero budget. A false from
        // MakeResident stops this tick without advancing _placement, so the same index is retried
        // on the next Step.
        do
        {
            if (!_world.MakeResident(_scene, _placement))
                break;
            _placement++;
            // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 Hz, 25,000
            // ticks is 2.5 ms, and the loop ends once that reaches the budget.
            spent = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        } while (!IsArmed && spent < budgetMilliseconds);
        // Measured again after the loop so the total also covers a final failed MakeResident call,
        // which the in-loop reading skips when the loop breaks.
        _totalMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

        // Reports on the same tick the last placement lands, so the summary appears without
        // waiting for another Step call.
        if (IsArmed)
            Report();
    }

    private void Report()
    {
        if (_reported)
            return;
        _reported = true;
        _logger.Information("Preview",
            FormattableString.Invariant(
                $"Mission {MissionId}'s backdrop is armed: {_scene.Placements.Count} placement(s) made resident over {_totalMilliseconds:F0} ms of idle menu frames."));
    }
}
