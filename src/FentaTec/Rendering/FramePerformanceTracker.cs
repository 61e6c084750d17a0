using System.Diagnostics;

namespace FentaTec.Rendering;

/// <summary>Rolling frame time tracker. <see cref="Reset" /> at measurement start.</summary>
public sealed class FramePerformanceTracker
{
    /// <summary>
    /// Holds the latest 600 frame times; once full, each new frame overwrites the oldest, so
    /// statistics describe a rolling window.
    /// </summary>
    private const int Capacity = 600;

    private readonly double[] _milliseconds = new double[Capacity];
    private int _next;
    private int _count;
    private long _lastTimestamp;

    /// <summary>Clears all samples and the timing anchor.</summary>
    public void Reset()
    {
        _next = 0;
        _count = 0;
        _lastTimestamp = 0;
    }

    /// <summary>Add one rendered frame by wall clock, measured from the previous frame.</summary>
    public void NoteFrame() =>
        NoteTimestamp(Stopwatch.GetTimestamp());

    /// <summary>
    /// Add one rendered frame against an external clock, so an offline render
    /// performs exactly the same bookkeeping.
    /// </summary>
    public void NoteTimestamp(long timestamp)
    {
        // A zero anchor means no previous frame, so the first call after Reset only sets the
        // anchor. A timestamp that does not advance records nothing but still becomes the new
        // anchor.
        if (_lastTimestamp != 0 && timestamp > _lastTimestamp)
        {
            // Ticks to milliseconds: a 16,667-tick gap at a 1,000,000-tick frequency gives about
            // 16.7 ms.
            Add((timestamp - _lastTimestamp) * 1000.0 / Stopwatch.Frequency);
        }

        _lastTimestamp = timestamp;
    }

    /// <summary>Add one externally timed frame, in milliseconds.</summary>
    public void Add(double milliseconds)
    {
        // Rejects NaN, infinities, zero and negatives, so the average and the 1000/ms rates never
        // divide by zero or turn non-finite.
        if (!double.IsFinite(milliseconds) || milliseconds <= 0)
        {
            return;
        }

        _milliseconds[_next] = milliseconds;
        // Ring index wraps to 0 after slot 599; the count saturates at Capacity, so the first
        // _count slots are always filled.
        _next = (_next + 1) % Capacity;
        _count = Math.Min(_count + 1, Capacity);
    }

    /// <summary>Current frame-time statistics; the empty value when no frame has been timed.</summary>
    public FramePerformanceStatistics Statistics()
    {
        if (_count == 0)
        {
            // The default struct has every field zero, including a frame rate of 0.
            return default;
        }

        // A copy is taken so the percentile and the sort never reorder the ring itself. The copy
        // is at most 600 doubles, 4.8 KB of stack.
        Span<double> milliseconds = stackalloc double[_count];
        double total = 0;
        double peak = 0;
        for (int index = 0; index < _count; index++)
        {
            double value = _milliseconds[index];
            milliseconds[index] = value;
            total += value;
            peak = Math.Max(peak, value);
        }

        double averageMilliseconds = total / _count;
        double p95 = PerformanceStatistics.Percentile(milliseconds, 0.95);

        // 1% low is the frame rate of the slowest 1% of frames, averaged.
        double[] sorted = milliseconds.ToArray();
        Array.Sort(sorted);
        // The count is rounded up and at least one frame, so a short window still has a slowest
        // frame. For example, 600 samples give 6 frames and 50 samples give 1.
        int worst = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
        double worstTotal = 0;
        for (int index = sorted.Length - worst; index < sorted.Length; index++)
        {
            worstTotal += sorted[index];
        }

        // The mean of the slowest frames is converted to a rate. Six frames averaging 40 ms give
        // 25 fps.
        double worstMilliseconds = worstTotal / worst;
        return new FramePerformanceStatistics(
            FramesPerSecond: 1000.0 / averageMilliseconds,
            AverageMilliseconds: averageMilliseconds,
            OnePercentLowFramesPerSecond: worstMilliseconds > 0 ? 1000.0 / worstMilliseconds : 0,
            P95Milliseconds: p95,
            PeakMilliseconds: peak,
            SampleCount: _count);
    }
}

/// <summary>Rolling frame-time statistics over the recent frames.</summary>
/// <param name="FramesPerSecond">Frame rate over the whole window.</param>
/// <param name="AverageMilliseconds">Mean frame time over the window.</param>
/// <param name="OnePercentLowFramesPerSecond">Frame rate of the slowest 1% of frames.</param>
/// <param name="P95Milliseconds">95th percentile frame time.</param>
/// <param name="PeakMilliseconds">Slowest single frame in the window.</param>
/// <param name="SampleCount">Frames the statistics are computed over.</param>
public readonly record struct FramePerformanceStatistics(
    double FramesPerSecond,
    double AverageMilliseconds,
    double OnePercentLowFramesPerSecond,
    double P95Milliseconds,
    double PeakMilliseconds,
    int SampleCount);
