using System;

namespace FentaTec.Rendering;

/// <summary>
/// The summary the benchmark reports and gates on, kept out of the console driver so a test can
/// pin the arithmetic without a measured frame in hand.
/// </summary>
public static class PerformanceStatistics
{
    /// <summary>
    /// The value at or below which the given fraction of the samples fall, nearest rank, rounding
    /// up—so the 95th percentile of twenty samples is the 19th, which is what "one frame in twenty
    /// is at least this slow" means. An empty sample has no percentile; zero is the honest answer
    /// and keeps a report printable before a lap has finished.
    /// </summary>
    public static double Percentile(ReadOnlySpan<double> samples, double percentile)
    {
        if (samples.IsEmpty) return 0;

        // Sorts a copy, so the caller's span is never reordered.
        var sorted = samples.ToArray();
        Array.Sort(sorted);

        // Nearest rank, rounded up. Twenty samples at 0.95 give ceil(19) - 1 = 18, the 19th value.
        // The percentile is clamped to [0, 1], so out-of-range requests return the minimum or the
        // maximum.
        var rank = (int)Math.Ceiling(Math.Clamp(percentile, 0, 1) * sorted.Length) - 1;
        // A percentile of 0 gives rank -1, so the clamp turns that into the smallest sample.
        return sorted[Math.Clamp(rank, 0, sorted.Length - 1)];
    }
}
