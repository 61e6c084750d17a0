using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;
using FentaTec.Presentation;

namespace FentaTec.Host.Menu;

/// <summary>
/// Makes a mission's backdrop resident one placement at a time. Each call is given a slice of
/// the frame's time, so the backdrop is never loaded all at once.
/// </summary>
/// <remarks>
/// Each <see cref="Step"/> stops between placements, never inside one, once its budget runs out.
/// </remarks>
public sealed class MissionArming
{
    /// <summary>The log category of this class's events.</summary>
    private const string LogCategory = "Preview";

    /// <summary>
    /// The scene, the presenter and the logger are fixed for one arming; a new scene needs a new
    /// instance.
    /// </summary>
    private readonly WorldScene _scene;
    private readonly IWorldPresenter _world;
    private readonly IFentaTecLogger _logger;

    /// <summary>
    /// Index of the next placement to make resident. It only grows, and IsArmed compares it to the
    /// placement count.
    /// </summary>
    private int _placement;
    /// <summary>
    /// Sums the measured time of every Step call, including calls that stopped early.
    /// </summary>
    private double _totalMilliseconds;
    /// <summary>
    /// Set once Report has logged, so the summary appears a single time.
    /// </summary>
    private bool _reported;

    /// <summary>Begins arming <paramref name="scene"/> for <paramref name="missionId"/>.</summary>
    public MissionArming(
        int missionId,
        WorldScene scene,
        IWorldPresenter world,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(logger);

        MissionId = missionId;
        _scene = scene;
        _world = world;
        _logger = logger;
    }

    /// <summary>The id of the mission being made ready.</summary>
    public int MissionId { get; }

    /// <summary>Whether every placement is already resident, so <see cref="Step"/> has nothing to do.</summary>
    public bool IsArmed => _placement >= _scene.Placements.Count;

    /// <summary>How far through making the backdrop resident this is, in <c>[0, 1]</c>.</summary>
    public float Progress => _scene.Placements.Count == 0 ? 1f : Math.Clamp((float)_placement / _scene.Placements.Count, 0f, 1f);

    /// <summary>How many placements are still to be made resident.</summary>
    public int Remaining => Math.Max(0, _scene.Placements.Count - _placement);

    /// <summary>
    /// Makes placements resident until the backdrop is armed or <paramref name="budgetMilliseconds"/>
    /// has been spent. While placements remain, each call tries at least one, whatever the budget.
    /// </summary>
    public void Step(double budgetMilliseconds)
    {
        // An empty scene is armed from the start. The first Step then logs a summary with 0
        // placements.
        if (IsArmed)
        {
            Report();
            return;
        }

        long began = Stopwatch.GetTimestamp();
        double elapsed;

        // The loop tests at the end, so one placement is tried even with a zero or negative
        // budget. A tiny budget still makes progress.
        do
        {
            // A false result leaves the index where it is, so the same placement is tried again on
            // the next Step.
            if (!_world.MakeResident(_scene, _placement))
            {
                break;
            }

            _placement++;
            // Stopwatch ticks are converted to milliseconds. For example, 20,000 ticks at a
            // 10,000,000 Hz frequency is 2 ms.
            elapsed = (Stopwatch.GetTimestamp() - began) * 1000d / Stopwatch.Frequency;
        }
        while (!IsArmed && elapsed < budgetMilliseconds);

        // Measured again after the loop, so a failed MakeResident attempt is also counted.
        _totalMilliseconds += (Stopwatch.GetTimestamp() - began) * 1000d / Stopwatch.Frequency;

        if (IsArmed)
        {
            Report();
        }
    }

    /// <summary>Records once how long arming took.</summary>
    private void Report()
    {
        if (_reported)
        {
            return;
        }

        // Set before logging, so later Step calls on an armed scene return without logging again.
        _reported = true;
        _logger.Information(
            LogCategory,
            $"Mission {MissionId}'s backdrop is armed: {_scene.Placements.Count} placement(s) made "
                + $"resident over {_totalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)} ms of idle menu frames.");
    }
}
