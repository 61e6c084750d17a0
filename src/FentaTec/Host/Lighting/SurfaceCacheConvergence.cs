using System.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Presentation;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Drives the surface cache's convergence a batch of slices at a time, so no single submission
/// runs long enough for a display watchdog to reset the device.
/// </summary>
/// <remarks>
/// <see cref="StepsPerBatch"/> adapts to the last batch's timing and carries to the next one.
/// </remarks>
internal sealed class SurfaceCacheConvergence
{
    /// <summary>
    /// Each pass is cut into this many slices, and a step runs one slice.
    /// </summary>
    public const int Slices = 16;

    /// <summary>How long one batch should run.</summary>
    public const double BatchBudgetMilliseconds = 50.0;

    /// <summary>A ceiling on slices per batch, however light.</summary>
    public const int MaximumStepsPerBatch = 16;

    private readonly IGraphicsDevice _device;
    private readonly SurfaceCacheLighting _cards;
    private readonly GlobalDistanceField _field;
    private readonly Vector3f _sunDirection;
    private readonly Vector3f _sunColour;
    private readonly Vector3f _skyColour;
    private readonly float _boost;
    private readonly int _total;
    private int _step;
    private int _batchSteps;
    private long _batchRecordedAt;
    private IGpuWorkMarker? _batchMarker;

    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private int _stepsPerBatch = 1;

    public SurfaceCacheConvergence(IGraphicsDevice device, SurfaceCacheLighting cards,
        GlobalDistanceField field, Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour,
        float boost, int passes)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(field);

        _device = device;
        _cards = cards;
        _field = field;
        _sunDirection = sunDirection;
        _sunColour = sunColour;
        _skyColour = skyColour;
        _boost = boost;
        Passes = Math.Max(0, passes);
        // Two fixed passes, direct light then seed, come before the bounce passes, e.g. 3 bounces
        // give 16 × 5 = 80 steps.
        _total = Slices * (2 + Passes);
    }

    /// <summary>The bounce passes this convergence runs.</summary>
    public int Passes { get; }

    public bool IsComplete => _step >= _total;

    /// <summary>How far along the march is, 0 to 1.</summary>
    public float Progress => _total > 0 ? Math.Clamp(_step / (float)_total, 0f, 1f) : 1f;

    /// <summary>The time since this march began.</summary>
    public long ElapsedMilliseconds => _clock.ElapsedMilliseconds;

    public int StepsPerBatch => _stepsPerBatch;

    /// <summary>All the remaining slices at once.</summary>
    public void RunAll()
    {
        while (!IsComplete)
        {
            Advance();
        }
    }

    /// <summary>
    /// Once the previous batch's marker has passed, retires that batch and submits the next,
    /// so the calling thread never waits on the device.
    /// </summary>
    public void Step()
    {
        if (IsComplete)
        {
            return;
        }

        // A batch still running on the device means this call submits nothing, so the caller never
        // blocks.
        if (_batchSteps > 0 && !BatchFinished())
        {
            return;
        }

        int batched = 0;

        while (batched < _stepsPerBatch && !IsComplete)
        {
            Advance();
            batched++;
        }

        _batchSteps = batched;
        _batchRecordedAt = Stopwatch.GetTimestamp();
        // A null marker is taken as finished on the next call.
        _batchMarker = _device.MarkRecordedWork();
    }

    /// <summary>
    /// Whether the in-flight batch has finished on the device; once it has, sizes the next
    /// batch from the time since it was recorded. A device that cannot mark is always finished.
    /// </summary>
    private bool BatchFinished()
    {
        IGpuWorkMarker? marker = _batchMarker;

        if (marker is not null && !marker.IsComplete)
        {
            return false;
        }

        // Milliseconds since this batch was recorded.
        double recordMs = (Stopwatch.GetTimestamp() - _batchRecordedAt) * 1000.0 / Stopwatch.Frequency;
        // The time measured runs from recording to the first poll that sees completion, so it
        // includes any delay between polls.
        _stepsPerBatch = NextBatchSize(_batchSteps, recordMs);
        _batchSteps = 0;
        _batchMarker = null;
        return true;
    }


    /// <summary>
    /// The batch size that keeps each batch near the budget, from how many slices the last
    /// batch ran and how long it took. One step at a time is always the floor.
    /// </summary>
    public static int NextBatchSize(int lastSteps, double lastMilliseconds)
    {
        // For example 4 slices in 40 ms is 10 ms each, so 50 / 10 gives 5; growth is capped at
        // double the last size and at 16, and never drops below 1.
        int steps = Math.Max(1, lastSteps);
        // The 0.001 ms floor stops a zero or negative time from dividing into infinity.
        double perStep = Math.Max(lastMilliseconds, 0.001) / steps;
        return Math.Clamp((int)Math.Min(BatchBudgetMilliseconds / perStep, MaximumStepsPerBatch),
            1,
            Math.Min(MaximumStepsPerBatch, steps * 2));
    }

    private void Advance()
    {
        // Pass 0 lights, pass 1 seeds, and every later pass is a bounce whose index starts at 0.
        int pass = _step / Slices;
        int slice = _step % Slices;
        // Converging is set only around each slice call and cleared after it.
        _cards.Converging = true;

        if (pass == 0)
        {
            _cards.ConvergeLightSlice(_sunDirection, _sunColour, _skyColour, _field,
                slice, Slices);
        }
        else if (pass == 1)
        {
            _cards.ConvergeSeedSlice(_field, _boost, slice, Slices);
        }
        else
        {
            _cards.ConvergeBounceSlice(_field, _boost, pass - 2, slice, Slices);
        }

        _cards.Converging = false;
        _step++;
    }
}
