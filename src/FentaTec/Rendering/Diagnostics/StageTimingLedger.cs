/*
 * Collects GPU milliseconds for the current frame per stage (Observe) and per labelled pass
 * (ObservePass), then CompleteFrame folds them into statistics and clears the accumulators. Frames
 * up to the warm-up count are discarded. Stage, summed-stage and externally measured totals are
 * kept in rolling windows with running sums. Pass figures accumulate over every measured frame,
 * plus a bounded per-frame history for worst-frame queries. The expected order is any number of
 * Observe calls, then one CompleteFrame per frame; Reset returns everything, pass registrations
 * included, to the freshly constructed state.
 */
using FentaTec.Core.Graphics;

namespace FentaTec.Rendering.Diagnostics;

/// <summary>
/// Rolling per-stage and per-pass GPU timings. The first frames are a warm-up and are not
/// measured; after that each stage keeps a window of samples for its mean and 95th percentile.
/// </summary>
public sealed class StageTimingLedger
{
    /// <summary>
    /// Caps the per-frame pass history independently of the stage window; the oldest frame is
    /// dropped first.
    /// </summary>
    private const int FrameHistoryLimit = 4096;
    /// <summary>
    /// Per-stage arrays are indexed by (int)RenderStage, so this count only works while the enum
    /// values run contiguously from zero.
    /// </summary>
    private static readonly int StageCount = Enum.GetValues<RenderStage>().Length;

    private readonly int _window;
    private readonly int _warmUpFrames;
    /// <summary>
    /// One rolling queue per stage; Push keeps the matching _sampleTotals entry equal to the
    /// queue's sum so the mean needs no rescan.
    /// </summary>
    private readonly Queue<double>[] _samples;
    private readonly double[] _sampleTotals;
    /// <summary>
    /// All-time maximum since Reset, not limited to the window.
    /// </summary>
    private readonly double[] _peak;
    /// <summary>
    /// Set only for stages that had time in the latest measured frame; cleared on every
    /// CompleteFrame, so it stays false throughout warm-up.
    /// </summary>
    private readonly bool[] _active;
    private readonly double[] _frame;
    private readonly Queue<double> _totalSamples = new();
    private readonly Queue<double> _measuredSamples = new();
    private readonly List<RenderStageTiming> _report = new();
    /// <summary>
    /// A pass's Index is its position in _passOrder and also its slot in every history array.
    /// </summary>
    private readonly Dictionary<string, PassRecord> _passes = new(StringComparer.Ordinal);
    private readonly List<RenderPassTiming> _passReport = new();
    private readonly List<PassRecord> _passOrder = new();
    /// <summary>
    /// Each entry's array is sized to the pass count when that frame completed, so passes
    /// registered later are absent from older entries.
    /// </summary>
    private readonly Queue<(double Total, float[] Passes)> _frameHistory = new();
    /// <summary>
    /// Denominator for PassTimings averages: every measured frame, including frames in which a pass
    /// did not run.
    /// </summary>
    private int _measuredFrames;
    private double _totalSampleSum;
    private double _totalPeak;
    private double _measuredSampleSum;
    private double _measuredPeak;
    private int _completedFrames;
    private bool _reportStale = true;

    /// <summary>
    /// window must be at least 1 and warmUpFrames non-negative; each stage queue is pre-sized to
    /// the window.
    /// </summary>
    public StageTimingLedger(int window = 600, int warmUpFrames = 120)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(window, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(warmUpFrames);
        _window = window;
        _warmUpFrames = warmUpFrames;
        _samples = new Queue<double>[StageCount];
        _sampleTotals = new double[StageCount];
        _peak = new double[StageCount];
        _active = new bool[StageCount];
        _frame = new double[StageCount];
        for (int stage = 0; stage < StageCount; stage++)
            _samples[stage] = new Queue<double>(window);
    }

    public int CompletedFrames => _completedFrames;

    /// <summary>
    /// Non-positive times are ignored; repeated calls within one frame add up.
    /// </summary>
    public void Observe(RenderStage stage, double milliseconds)
    {
        if (milliseconds > 0)
            _frame[(int)stage] += milliseconds;
    }

    /// <summary>
    /// A label is registered on first sight even with zero time, and its stage is fixed then; later
    /// calls under another stage still count toward the first one.
    /// </summary>
    public void ObservePass(string label, RenderStage stage, double milliseconds)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (!_passes.TryGetValue(label, out PassRecord? pass))
        {
            pass = new PassRecord(stage, label, _passOrder.Count);
            _passes.Add(label, pass);
            _passOrder.Add(pass);
        }

        if (milliseconds > 0)
            pass.Frame += milliseconds;
    }

    /// <summary>
    /// Mean over all measured frames: a pass taking 2 ms in 50 of 100 measured frames reports 1 ms.
    /// Sorted slowest first; the returned list is reused and overwritten by the next call.
    /// </summary>
    public IReadOnlyList<RenderPassTiming> PassTimings()
    {
        _passReport.Clear();
        if (_measuredFrames == 0)
            return _passReport;

        foreach ((string label, PassRecord pass) in _passes)
        {
            if (pass.FramesRun > 0)
                _passReport.Add(new RenderPassTiming(label, pass.Stage, pass.Total / _measuredFrames, pass.Peak, pass.FramesRun));
        }

        _passReport.Sort((a, b) => b.Milliseconds.CompareTo(a.Milliseconds));
        return _passReport;
    }

    /// <summary>Pass timings averaged over the slowest <paramref name="fraction"/> of the recorded frames.</summary>
    public IReadOnlyList<RenderPassTiming> WorstFramePassTimings(double fraction, out int frames, out double averageMilliseconds)
    {
        // Frames are ranked by their summed pass time, not by stage totals. With 1000 recorded
        // frames and fraction 0.01, the slowest 10 are used; fraction 0 still takes one. Per-pass
        // means divide by that frame count, so frames where a pass is absent count as zero.
        var result = new List<RenderPassTiming>();
        frames = 0;
        averageMilliseconds = 0;
        if (_frameHistory.Count == 0)
            return result;

        (double Total, float[] Passes)[] worst = _frameHistory.ToArray();
        Array.Sort(worst, (a, b) => b.Total.CompareTo(a.Total));
        frames = Math.Clamp((int)Math.Ceiling(worst.Length * fraction), 1, worst.Length);

        var totals = new double[_passOrder.Count];
        var peaks = new double[_passOrder.Count];
        var runs = new int[_passOrder.Count];
        for (int frame = 0; frame < frames; frame++)
        {
            averageMilliseconds += worst[frame].Total;
            float[] passes = worst[frame].Passes;
            // Older entries may be shorter than _passOrder, so the loop is bounded by the entry's
            // own length.
            for (int pass = 0; pass < passes.Length; pass++)
            {
                if (passes[pass] > 0)
                {
                    totals[pass] += passes[pass];
                    peaks[pass] = Math.Max(peaks[pass], passes[pass]);
                    runs[pass]++;
                }
            }
        }

        averageMilliseconds /= frames;
        for (int pass = 0; pass < _passOrder.Count; pass++)
        {
            if (runs[pass] > 0)
            {
                PassRecord record = _passOrder[pass];
                result.Add(new RenderPassTiming(record.Label, record.Stage, totals[pass] / frames, peaks[pass], runs[pass]));
            }
        }

        result.Sort((a, b) => b.Milliseconds.CompareTo(a.Milliseconds));
        return result;
    }

    /// <summary>
    /// The counter is advanced before the warm-up check, so with 120 warm-up frames the 121st call
    /// is the first one measured.
    /// </summary>
    public void CompleteFrame(double measuredMilliseconds = 0)
    {
        _completedFrames++;
        bool measured = _completedFrames > _warmUpFrames;
        if (measured)
            _measuredFrames++;

        // Allocated only for measured frames, sized to the passes known now.
        float[]? passFrame = measured ? new float[_passOrder.Count] : null;
        double passTotal = 0;
        foreach (PassRecord pass in _passOrder)
        {
            if (measured && pass.Frame > 0)
            {
                pass.Total += pass.Frame;
                pass.Peak = Math.Max(pass.Peak, pass.Frame);
                pass.FramesRun++;
                passFrame![pass.Index] = (float)pass.Frame;
                passTotal += pass.Frame;
            }

            // Cleared on every frame, warm-up included, so time never carries into the next frame.
            pass.Frame = 0;
        }

        // A history entry is added only when some pass recorded time.
        if (passFrame is not null && passTotal > 0)
        {
            if (_frameHistory.Count == FrameHistoryLimit)
                _frameHistory.Dequeue();
            _frameHistory.Enqueue((passTotal, passFrame));
        }

        double total = 0;
        bool anyStage = false;
        Array.Clear(_active);
        for (int stage = 0; stage < _frame.Length; stage++)
        {
            double milliseconds = _frame[stage];
            if (milliseconds <= 0)
                continue;

            total += milliseconds;
            anyStage = true;
            if (measured)
            {
                Push(_samples[stage], ref _sampleTotals[stage], milliseconds);
                _peak[stage] = Math.Max(_peak[stage], milliseconds);
                _active[stage] = true;
                // Any new stage sample invalidates the cached Timings report.
                _reportStale = true;
            }
        }

        // The summed-stage and external samples are pushed only when at least one stage had time;
        // the external figure additionally needs to be positive.
        if (measured && anyStage)
        {
            Push(_totalSamples, ref _totalSampleSum, total);
            _totalPeak = Math.Max(_totalPeak, total);
            if (measuredMilliseconds > 0)
            {
                Push(_measuredSamples, ref _measuredSampleSum, measuredMilliseconds);
                _measuredPeak = Math.Max(_measuredPeak, measuredMilliseconds);
            }
        }

        // Observe calls made after this point belong to the next frame.
        Array.Clear(_frame);
    }

    /// <summary>
    /// Rebuilt only when stale, otherwise the same list instance is returned. Every stage appears,
    /// with zeros when it has no samples; the mean and p95 cover the window while the peak is
    /// all-time.
    /// </summary>
    public IReadOnlyList<RenderStageTiming> Timings()
    {
        if (!_reportStale)
            return _report;

        _report.Clear();
        for (int stage = 0; stage < StageCount; stage++)
        {
            Queue<double> samples = _samples[stage];
            double mean = samples.Count > 0 ? _sampleTotals[stage] / samples.Count : 0;
            double p95 = samples.Count > 0
                ? PerformanceStatistics.Percentile(samples.ToArray(), 0.95)
                : 0;
            _report.Add(new RenderStageTiming((RenderStage)stage, mean, p95, _peak[stage], _active[stage], samples.Count));
        }

        _reportStale = false;
        return _report;
    }

    /// <summary>
    /// Built from the measuredMilliseconds passed to CompleteFrame, whereas TotalTiming uses the
    /// sum of stage times.
    /// </summary>
    public GpuFrameTiming MeasuredTiming() => Distribution(_measuredSamples, _measuredSampleSum, _measuredPeak);

    public GpuFrameTiming TotalTiming() => Distribution(_totalSamples, _totalSampleSum, _totalPeak);

    /// <summary>
    /// Because the frame counter restarts at zero, warm-up is repeated; pass indices also restart
    /// because the registrations are dropped.
    /// </summary>
    public void Reset()
    {
        foreach (Queue<double> samples in _samples)
            samples.Clear();
        Array.Clear(_sampleTotals);
        Array.Clear(_peak);
        Array.Clear(_active);
        Array.Clear(_frame);
        _totalSamples.Clear();
        _totalSampleSum = 0;
        _totalPeak = 0;
        _measuredSamples.Clear();
        _measuredSampleSum = 0;
        _measuredPeak = 0;
        _completedFrames = 0;
        _measuredFrames = 0;
        _passes.Clear();
        _passOrder.Clear();
        _passReport.Clear();
        _frameHistory.Clear();
        _report.Clear();
        _reportStale = true;
    }

    /// <summary>
    /// Returns default when the queue is empty.
    /// </summary>
    private static GpuFrameTiming Distribution(Queue<double> samples, double sum, double peak)
    {
        if (samples.Count == 0)
            return default;

        double mean = sum / samples.Count;
        return new GpuFrameTiming(mean, PerformanceStatistics.Percentile(samples.ToArray(), 0.95), peak, samples.Count);
    }

    /// <summary>
    /// When full, the oldest sample is evicted and subtracted first: with window 3 holding 1, 2, 3
    /// (sum 6), pushing 4 gives 2, 3, 4 and sum 9.
    /// </summary>
    private void Push(Queue<double> samples, ref double sum, double value)
    {
        if (samples.Count == _window)
            sum -= samples.Dequeue();
        samples.Enqueue(value);
        sum += value;
    }

    /// <summary>
    /// Frame accumulates the current frame; Total, Peak and FramesRun cover measured frames since
    /// Reset.
    /// </summary>
    private sealed class PassRecord
    {
        public PassRecord(RenderStage stage, string label, int index)
        {
            Stage = stage;
            Label = label;
            Index = index;
        }

        public RenderStage Stage { get; }

        public string Label { get; }

        public int Index { get; }

        public double Frame { get; set; }

        public double Total { get; set; }

        public double Peak { get; set; }

        public int FramesRun { get; set; }
    }
}
