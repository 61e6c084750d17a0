using System.Globalization;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Host.Diagnostics;

/// <summary>
/// Measures how evenly Host presents the simulation tick, over a window.
/// <br/>
/// Three quantities describe each interpolated frame:
/// <list type="bullet">
/// <item><description><c>frame ms</c> -- the spacing of Host's presents.</description></item>
/// <item><description><c>sim-ms / wall-ms</c> -- how fast the simulation clock moved against the wall over that frame. 1.000 is honest.</description></item>
/// <item><description><c>blend</c> -- the tick blend Host applied on that frame.</description></item>
/// </list>
/// It also records how long presents block and the wall time between tick publishes.
/// Samples are taken only while the <c>Pacing</c> log category is enabled at debug level.
/// </summary>
public sealed class PresentationPacingProbe
{
	public PresentationPacingProbe(IFentaTecLogger logger)
	{
		Logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	public IFentaTecLogger Logger { get; }

	public bool IsEnabled => Enabled;

	private bool Enabled => Logger.IsEnabled(LogLevel.Debug, LogCategory);

	private const string LogCategory = "Pacing";
	private const int Capacity = 20000;

	private readonly double[] _ratios = new double[Capacity];
	private readonly double[] _frameMilliseconds = new double[Capacity];
	private readonly double[] _blends = new double[Capacity];
	private readonly double[] _presentBlocks = new double[Capacity];
	private readonly double[] _tickIntervals = new double[Capacity];
	private int _count;
	private int _blockCount;
	private int _tickIntervalCount;
	private double _lastWallMilliseconds;
	private double _lastSimMilliseconds;
	private bool _hasPrevious;
	private double _lastTickWall;
	private int _lastTickCount = -1;

	/// <summary>One sample per rendered frame. Cheap when disabled.</summary>
	public void Sample(double wallMilliseconds, int tickCount, float tickBlend, int tickRate, bool smoothing)
	{
		if (!Enabled || tickRate <= 0)
			return;

		// The frame and smoothing totals count every enabled frame, including those that never
		// make it into a percentile. They are the denominators for the withheld and active
		// percentages.
		_totalFrames++;
		if (smoothing)
			_smoothFrames++;
		// Sim time in milliseconds, blend included. At 30 ticks a second, tick 90 with blend 0.5
		// gives 90.5 × 33.33 = 3016.7 ms.
		double simMilliseconds = (tickCount + tickBlend) * (1000.0 / tickRate);
		if (_hasPrevious)
		{
			double dWall = wallMilliseconds - _lastWallMilliseconds;
			double dSim = simMilliseconds - _lastSimMilliseconds;
			// Frames with no wall time, a sim clock that went backwards, or smoothing off
			// belong to no percentile.
			if (dWall > 0.01 && dSim >= 0d && smoothing && _count < Capacity)
			{
				// A ratio of 1.0 means the sim clock advanced exactly as much as the wall clock
				// did. 16.7 sim ms over 16.7 wall ms is honest, while 0 sim ms over 16.7 wall ms
				// is a stalled frame.
				_ratios[_count] = dSim / dWall;
				_frameMilliseconds[_count] = dWall;
				_blends[_count] = tickBlend;
				// A blend at or above 0.999 counts as pinned at the end of its tick.
				if (tickBlend >= 0.999f)
					_saturated++;
				_count++;
			}
		}

		// Tick cadence: wall time between successive tick publishes, per tick.
		if (tickCount != _lastTickCount)
		{
			// No interval is taken until one tick has been seen. The wall time of a skipped run of
			// ticks is divided by how many were skipped, so 100 ms over 3 ticks records 33.3 ms
			// per tick.
			if (_lastTickWall > 0 && _tickIntervalCount < Capacity)
				_tickIntervals[_tickIntervalCount++] = (wallMilliseconds - _lastTickWall)
					/ Math.Max(1, tickCount - _lastTickCount);
			_lastTickWall = wallMilliseconds;
			_lastTickCount = tickCount;
		}

		_lastWallMilliseconds = wallMilliseconds;
		_lastSimMilliseconds = simMilliseconds;
		_hasPrevious = true;
	}

	/// <summary>
	/// The frame and smoothing counters, along with the gate and block counters, are not cleared
	/// by Reset, so they keep accumulating across windows. The saturated count is cleared with the window.
	/// </summary>
	private int _totalFrames, _saturated, _smoothFrames;

	/// <summary>Frame-by-frame gate sample: why r_smooth was withheld.</summary>
	public void SampleGate(bool pauseMenu, bool cutscene, bool lockstep, bool cvar)
	{
		if (!Enabled) return;
		if (pauseMenu) _gatePause++;
		if (cutscene) _gateCutscene++;
		if (lockstep) _gateLockstep++;
		if (!cvar) _gateCVarOff++;
	}

	public void Report(string label)
	{
		if (!Enabled)
			return;
		// Fewer than two samples cannot make a spread. In that case the report shows only why
		// smoothing was withheld.
		if (_count < 2)
		{
			Log(string.Format(CultureInfo.InvariantCulture,
				"{0}  no interpolated frames to measure -- withheld by: pauseMenu {1:F1}%  cutscene {2:F1}%  lockstep {3:F1}%  r_smooth=0 {4:F1}%  of {5} frames",
				label,
				100.0 * _gatePause / Math.Max(1, _totalFrames), 100.0 * _gateCutscene / Math.Max(1, _totalFrames),
				100.0 * _gateLockstep / Math.Max(1, _totalFrames), 100.0 * _gateCVarOff / Math.Max(1, _totalFrames), _totalFrames));
			return;
		}
		// Each array is sorted on its own copy, so the percentiles of one column do not line up
		// row by row with the others. The raw buffers keep their frame order.
		double[] ratios = new double[_count];
		double[] frames = new double[_count];
		double[] blends = new double[_count];
		Array.Copy(_ratios, ratios, _count);
		Array.Copy(_frameMilliseconds, frames, _count);
		Array.Copy(_blends, blends, _count);
		Array.Sort(ratios);
		Array.Sort(frames);
		Array.Sort(blends);
		double[] errors = new double[_count];
		int offspec = 0;
		for (int i = 0; i < _count; i++)
		{
			// Error is the distance from an honest 1.0 in either direction. 0.25 marks a frame as
			// more than a quarter fast or slow.
			errors[i] = Math.Abs(ratios[i] - 1d);
			if (errors[i] > 0.25)
				offspec++;
		}
		Array.Sort(errors);

		Log(string.Format(CultureInfo.InvariantCulture,
			"{0}  frames {1}  fps~{2:F0}  frame ms p50 {3:F2} p99 {4:F2}",
			label, _count, 1000d / Percentile(frames, 0.5),
			Percentile(frames, 0.5), Percentile(frames, 0.99)));
		Log(string.Format(CultureInfo.InvariantCulture,
			"{0}  sim/wall p01 {1:F3} p50 {2:F3} p99 {3:F3}  |err| p50 {4:F3} p95 {5:F3}  >25% off {6:F2}%",
			label,
			Percentile(ratios, 0.01), Percentile(ratios, 0.5), Percentile(ratios, 0.99),
			Percentile(errors, 0.5), Percentile(errors, 0.95), 100.0 * offspec / _count));
		Log(string.Format(CultureInfo.InvariantCulture,
			"{0}  r_smooth active on {1:F1}% of frames  blend p25 {2:F3} p50 {3:F3} p75 {4:F3}  saturated(=1) {5:F1}%",
			label, 100.0 * _smoothFrames / Math.Max(1, _totalFrames),
			Percentile(blends, 0.25), Percentile(blends, 0.5), Percentile(blends, 0.75),
			100.0 * _saturated / _count));
		Log(string.Format(CultureInfo.InvariantCulture,
			"{0}  withheld by: pauseMenu {1:F1}%  cutscene {2:F1}%  lockstep {3:F1}%  r_smooth=0 {4:F1}%",
			label, 100.0 * _gatePause / Math.Max(1, _totalFrames), 100.0 * _gateCutscene / Math.Max(1, _totalFrames),
			100.0 * _gateLockstep / Math.Max(1, _totalFrames), 100.0 * _gateCVarOff / Math.Max(1, _totalFrames)));
		if (_blockCount > 1)
		{
			double[] blocks = new double[_blockCount];
			Array.Copy(_presentBlocks, blocks, _blockCount);
			Array.Sort(blocks);
			Log(string.Format(CultureInfo.InvariantCulture,
				"{0}  present block ms p50 {1:F2} p95 {2:F2}  = {3:F0}% of a {4:F1}ms frame, {5:F0}% of a 33.3ms tick",
				label, Percentile(blocks, 0.5), Percentile(blocks, 0.95),
				100.0 * Percentile(blocks, 0.5) / Math.Max(0.01, Percentile(frames, 0.5)), Percentile(frames, 0.5),
				100.0 * Percentile(blocks, 0.5) / 33.3));
		}
		if (_tickIntervalCount > 1)
		{
			double[] intervals = new double[_tickIntervalCount];
			Array.Copy(_tickIntervals, intervals, _tickIntervalCount);
			Array.Sort(intervals);
			Log(string.Format(CultureInfo.InvariantCulture,
				"{0}  tick interval ms p01 {1:F2} p50 {2:F2} p99 {3:F2}  (ideal 33.33)  ticks {4}  renders/tick {5:F2}",
				label, Percentile(intervals, 0.01), Percentile(intervals, 0.5), Percentile(intervals, 0.99),
				_tickIntervalCount, _count / (double)Math.Max(1, _tickIntervalCount)));
		}
	}

	private void Log(string line) => Logger.Debug(LogCategory, line);

	private static double Percentile(double[] sorted, double fraction)
	{
		// This is a nearest-rank percentile on the sorted array. With 101 samples, p99 is index
		// round(0.99 × 100) = 99. The caller must pass a non-empty array that is already sorted.
		int index = (int)Math.Round(fraction * (sorted.Length - 1));
		return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
	}

	private int _gatePause, _gateCutscene, _gateLockstep, _gateCVarOff;

	/// <summary>
	/// Block samples stop at Capacity. They are also not cleared by Reset.
	/// </summary>
	public void RecordPresentBlock(double milliseconds)
	{
		if (Enabled && _blockCount < Capacity)
			_presentBlocks[_blockCount++] = milliseconds;
	}

	public void Reset()
	{
		// This clears only the ratio, frame and blend window (saturated count included) and the previous-frame anchor.
		// Without clearing the anchor, the first frame of the new window would be measured against
		// the old one.
		_count = 0;
		_saturated = 0;
		_hasPrevious = false;
	}
}
