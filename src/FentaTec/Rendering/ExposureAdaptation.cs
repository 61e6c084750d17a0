using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Rendering;

/// <summary>How much lighting the picture is judged and shown at, cut once from one number.</summary>
/// <remarks>
/// Everything reads <see cref="EffectiveExposure"/> and nothing else applies a brightness of its own.
/// </remarks>
[CVarContainer]
public static class ExposureCVars
{
    /// <summary>No phase of the game goes darker than this scale.</summary>
    public const float MinimumExposure = 0.05f;

    /// <summary>Exposure taken off at full night.</summary>
    public const float NightBrightnessDrop = 0.3f;

    /// <summary>The default exposure the level's own night takes off at full night.</summary>
    public const float AuthoredNightDrop = 0.632f;

    /// <summary>The exposure actually applied: <c>r_exposure</c> less the night the level is at.</summary>
    public static float EffectiveExposure =>
        MathF.Max(
            (Exposure.Value - NightBrightnessDrop * Nightfall.Value - AuthoredNightDropFor.Value * AuthoredNightfall.Value)
                * MathF.Pow(2f, MissionExposureStops.Value + MissionNightExposureStops.Value * Nightfall.Value),
            MinimumExposure);

    /// <summary>
    /// How many stops further auto-exposure may open at night: <c>r_night_adaptation</c> times the mission's own multiple.
    /// </summary>
    public static float EffectiveNightAdaptation =>
        NightAdaptation.Value * MissionNightAdaptation.Value;

    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>The tone map operator.</summary>
    public static readonly EnumCVar<ToneMapOperator> ToneMap =
        Presets.Define<EnumCVar<ToneMapOperator>>(
            CVar.Choice<ToneMapOperator>("r_tonemap", ToneMapOperator.Neutral, CVarOptions.Archive, "Tone map: none reproduces the original exactly, neutral stays out of the way, aces and agx are filmic."),
            "none", "aces", "aces", "aces");

    /// <summary>Linear value that maps to display white.</summary>
    public static readonly NumericCVar<float> WhitePoint =
        Presets.Define<NumericCVar<float>>(
            CVar.Float("r_white_point", 1.1f, 1f, 8f, CVarOptions.Archive, "Linear value that maps to display white. Lower is more contrast; 1 disables the roll-off."),
            "1.1", "3", "3", "3");

    /// <summary>Scene brightness before tone mapping.</summary>
    public static readonly NumericCVar<float> Exposure =
        Presets.Define<NumericCVar<float>>(
            CVar.Float("r_exposure", 1.414f, 0.05f, 16f, CVarOptions.Archive, "Scene brightness before tone mapping. Half a stop over the level's own lighting."),
            "1", "1.414", "1.414", "1.414");

    /// <summary>How many stops further auto-exposure may open at night than by day.</summary>
    public static readonly NumericCVar<float> NightAdaptation =
        Presets.Define<NumericCVar<float>>(
            CVar.Float("r_night_adaptation", 0.4f, 0f, 8f, CVarOptions.Archive, "How many stops further auto-exposure may open at night than by day. Higher reads a night more easily."),
            "0.4", "1", "1", "1");

    /// <summary>
    /// How far into night the scene is, 0 at noon and 1 at midnight - a value, not a setting.
    /// </summary>
    public static readonly NumericCVar<float> Nightfall =
        CVar.Float("r_nightfall", 0f, 0f, 1f, CVarOptions.ReadOnly | CVarOptions.None, "How far into night the sun has gone, 0 to 1. Dims the picture; not a setting.");

    /// <summary>Lets the time of day run while a mission is played.</summary>
    public static readonly BoolCVar DayNightCycle =
        CVar.Bool("r_day_night_cycle", false, CVarOptions.Archive, "Let the time of day run while a mission is played; r_day_length says how long a day takes.");

    /// <summary>Real minutes the whole day takes while the cycle runs.</summary>
    public static readonly NumericCVar<float> DayLength =
        CVar.Float("r_day_length", 40f, 0.5f, 720f, CVarOptions.Archive, "How long a whole day takes when the day/night cycle is on, in real minutes.");

    /// <summary>Which lamps go off by day and come on at dusk - off, outdoors only, or everywhere.</summary>
    public static readonly EnumCVar<LampDaylight> LampDaylight =
        CVar.Choice<LampDaylight>("r_lamp_daylight", FentaTec.Rendering.LampDaylight.Outdoors, CVarOptions.Archive, "Which lamps go off by day and come on at dusk: off, outdoors or everywhere. Not in the original.");

    /// <summary>How many stops the running mission's own look moves the exposure at full night.</summary>
    public static readonly NumericCVar<float> MissionNightExposureStops =
        CVar.Float("r_mission_night_exposure", 0f, -4f, 4f, CVarOptions.ReadOnly | CVarOptions.None, "How many stops the running mission's own look moves the exposure at full night; not a setting.");

    /// <summary>The running mission's own multiple of <c>r_night_adaptation</c>.</summary>
    public static readonly NumericCVar<float> MissionNightAdaptation =
        CVar.Float("r_mission_night_adaptation", 1f, 0f, 8f, CVarOptions.ReadOnly | CVarOptions.None, "The running mission's own multiple of r_night_adaptation; not a setting.");

    /// <summary>How many stops the running mission's own look moves the exposure.</summary>
    public static readonly NumericCVar<float> MissionExposureStops =
        CVar.Float("r_mission_exposure", 0f, -4f, 4f, CVarOptions.ReadOnly | CVarOptions.None, "How many stops the running mission's own look moves the exposure; not a setting.");

    /// <summary>
    /// The world's own night cut, ~0.632 unless a file overrides it.
    /// </summary>
    public static readonly NumericCVar<float> AuthoredNightDropFor =
        CVar.Float("r_authored_night_drop", 0.632f, 0f, 2f, CVarOptions.ReadOnly | CVarOptions.None, "How much exposure the level's own night takes off at full night; not a setting.");

    /// <summary>How dark the level itself says it is, 0 at noon and 1 at midnight - a value, not a setting.</summary>
    public static readonly NumericCVar<float> AuthoredNightfall =
        CVar.Float("r_authored_nightfall", 0f, 0f, 1f, CVarOptions.ReadOnly | CVarOptions.None, "How dark the level itself says it is, 0 to 1. Dims the picture; not a setting.");

    /// <summary>Hour of day the sun starts a level at, 0-24; -1 follows the level's own authored time.</summary>
    public static readonly NumericCVar<float> TimeOfDay =
        CVar.Float("r_time_of_day", -1f, -1f, 24f, CVarOptions.None, "Hour of day the sun starts a level at, 0-24; -1 (the default) is the level's own authored hour.");

    /// <summary>Adapt exposure to the scene's average brightness.</summary>
    public static readonly BoolCVar AutoExposure =
        Presets.Define<BoolCVar>(
            CVar.Bool("r_autoexposure", false, CVarOptions.Archive, "Adapt exposure to the scene's average brightness over time. Only where a tone map is on."),
            "0", "1", "1", "1");
}

/// <summary>
/// Auto-exposure: the histogram pass's parameters, and the exposure scale metered from its result.
/// </summary>
/// <remarks>
/// A stateful object: the temporal smoothing carries a smoothed exposure across frames.
/// </remarks>
public sealed class ExposureAdaptation
{
    private const string LogCategory = "Exposure";
    private const string HistogramLogCategory = "Exposure.Histogram";
    private readonly IFentaTecLogger _logger;

    /// <summary>Bins in the luminance histogram.</summary>
    public const int Bins = 64;

    /// <summary>floats of compute parameters per histogram pass.</summary>
    public const int ParameterFloats = 8;

    // Metering floor and ceiling, in log2 of linear luminance.
    private const float HistogramLog2Low = -8f;
    private const float HistogramLog2High = 4f;

    // Only the central 80% of the histogram defines the exposure, so a few stray pixels
    // cannot dominate the result.
    private const double TrimLow = 0.1;
    private const double TrimHigh = 0.9;

    private const float MiddleGrey = 0.18f;
    private const float MinAverageLuminance = 0.018000001f;
    private const float MaxAverageLuminance = 0.54f;

    /// <summary>Default stops the metering floor drops at full dark adaptation.</summary>
    public const float NightFloorStops = 0.4f;
    private const float DimCompensationPerStop = 0.3f;
    private const float DimCompensationMaxStops = 1f;

    // Adaptation rates, in stops per second.
    private const float BrightenStopsPerSecond = 3f;
    private const float DarkenStopsPerSecond = 3f;

    /// <summary>
    /// Beyond this many stops off target the exposure moves at a constant rate; within it, in proportion.
    /// </summary>
    private const float ConstantRateStops = 1.5f;
    private const float DeadbandStops = 0.05f;
    private const float CountScale = 256f;

    private float _smoothedExposure;
    private bool _adapted;
    private int _debugCounter;

    public ExposureAdaptation(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Writes the histogram pass's parameters: size, log2 range mapping, floor and count scale.</summary>
    public static void WriteHistogramParameters(Span<float> data, int width, int height)
    {
        if (data.Length != ParameterFloats)
        {
            throw new ArgumentException(
                $"The histogram block is {ParameterFloats} floats, not {data.Length}.", nameof(data));
        }

        // Slots 2 and 3 are never written, so clearing the block leaves them zero.
        data.Clear();
        data[0] = width;
        data[1] = height;
        // Maps log2 luminance onto 0..1 across the metering range: scale 1/12 and offset 8/12, so
        // log2 = -8 lands on 0 and log2 = 4 on 1.
        data[4] = 1f / (HistogramLog2High - HistogramLog2Low);
        data[5] = -HistogramLog2Low / (HistogramLog2High - HistogramLog2Low);
        // The linear floor, 2^-8 = 1/256 luminance; the shader can treat darker pixels by this
        // value.
        data[6] = MathF.Pow(2f, HistogramLog2Low);
        data[7] = CountScale;
    }

    /// <summary>Meters a luminance histogram and returns the exposure scale, smoothed over frames.</summary>
    public float Adapt(ReadOnlySpan<uint> histogram, float deltaSeconds, float darkAdaptation = 0f, float nightStops = NightFloorStops)
    {
        float dark = Math.Clamp(darkAdaptation, 0f, 1f);
        // With dark adaptation the metering floor drops: at full dark and 0.4 stops, 0.018 becomes
        // about 0.0136. A negative stop count is treated as zero, so the floor never rises.
        float minLuminance = MinAverageLuminance * MathF.Pow(2f, -MathF.Max(nightStops, 0f) * dark);
        // Too few bins or an empty histogram gives a neutral scale of 1 and leaves the smoothing
        // state untouched.
        if (histogram.Length < Bins)
        {
            return 1f;
        }

        double total = 0d;
        for (int i = 0; i < Bins; i++)
        {
            total += histogram[i];
        }

        if (total <= 0d)
        {
            return 1f;
        }

        double low = TrimLow * total;
        double high = TrimHigh * total;
        double cumulative = 0d;
        double weight = 0d;
        double weightedLog = 0d;
        for (int bin = 0; bin < Bins; bin++)
        {
            double start = cumulative;
            cumulative += histogram[bin];
            // This is the part of the bin's count that falls between the 10% and 90% cumulative
            // marks. A bin wholly outside them adds nothing.
            double inside = Math.Min(cumulative, high) - Math.Max(start, low);
            if (inside > 0d)
            {
                // Bin centres run evenly from -8 for bin 0 to 4 for bin 63, about 0.19 stops
                // apart.
                double binLog2 = HistogramLog2Low + bin / (double)(Bins - 1) * (HistogramLog2High - HistogramLog2Low);
                weight += inside;
                weightedLog += inside * binLog2;
            }
        }

        // If nothing lands inside the trim, the average becomes floor/0.18. It is then clamped
        // back up to the floor anyway.
        float averageLuminance = weight > 0d ? (float)Math.Pow(2d, weightedLog / weight) : minLuminance / MiddleGrey;
        float metered = Math.Clamp(averageLuminance, minLuminance, MaxAverageLuminance);
        // Dim scenes are left up to one stop darker than middle grey, 0.3 stops per stop below it.
        // At 0.045 (two stops under) this gives -0.6 stops. Dark adaptation fades the effect out,
        // so at full dark the scene is pushed fully to grey.
        float dimStops = Math.Clamp(MathF.Min(MathF.Log2(metered / MiddleGrey), 0f) * DimCompensationPerStop, -DimCompensationMaxStops, 0f)
            * (1f - dark);
        // Target is the metered luminance relative to middle grey. A negative dimStops raises the
        // target, and the scale returned later is its inverse.
        float target = metered / (MiddleGrey * MathF.Pow(2f, dimStops));

        if (_logger.IsEnabled(LogLevel.Debug, HistogramLogCategory))
        {
            // Reads only the first eight bins, which the length check above guarantees exist.
            double firstBin = histogram[0];
            double firstEight = 0d;
            for (int i = 0; i < 8; i++)
            {
                firstEight += histogram[i];
            }

            _logger.Debug(HistogramLogCategory,
                $"counted={total:F0} bucket0={firstBin:F0} ({firstBin / total * 100d:F1}%) bins0-7={firstEight / total * 100d:F1}% avgLum={averageLuminance:F4}");
        }

        // The first metered frame jumps straight to the target so the picture does not fade in
        // from an arbitrary start.
        if (!_adapted)
        {
            _smoothedExposure = target;
            _adapted = true;
        }
        else
        {
            float current = MathF.Log2(_smoothedExposure);
            float error = MathF.Log2(target) - current;
            // Errors under 0.05 stops are ignored, which keeps the exposure from hunting. A zero
            // or negative delta freezes the exposure.
            if (MathF.Abs(error) >= DeadbandStops && deltaSeconds > 0f)
            {
                float rate = error > 0f ? BrightenStopsPerSecond : DarkenStopsPerSecond;
                // Beyond 1.5 stops the step is 3 stops/s. Inside that range it scales down
                // linearly, so 0.75 stops off moves at 1.5 stops/s. Both branches meet at the
                // boundary.
                float step = MathF.Abs(error) > ConstantRateStops
                    ? MathF.Sign(error) * deltaSeconds * rate
                    : error * deltaSeconds * rate / ConstantRateStops;
                _smoothedExposure = MathF.Pow(2f, current + step);
            }
        }

        // Clamps to the same floor and ceiling as the metering, so the stored smoothed value can
        // sit outside the range while the result stays inside it.
        float exposure = Math.Clamp(_smoothedExposure, minLuminance / MiddleGrey, MaxAverageLuminance / MiddleGrey);
        // Logs on the first call and then every 60th call, not on a fixed time interval.
        if (_debugCounter++ % 60 == 0)
        {
            _logger.Debug(LogCategory,
                $"avgLum={averageLuminance:F4} target={target:F3} smoothed={_smoothedExposure:F3} scale={1f / exposure:F3}");
        }

        // The guard keeps the division finite even with a zero or tiny exposure.
        return 1f / MathF.Max(0.0001f, exposure);
    }
}
