using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// The host service that owns the level's directional light: the day/night cycle, the rule for when
/// the world has one, and the two lighting vectors every pass reads.
/// </summary>
internal sealed class TimeOfDayLighting : IHostService, IDisposable
{
    private IGraphicsDevice _device;
    private HostOptions _options;
    private ITimeOfDayHost _host;

    /// <summary>The radiance of the star field at full visibility.</summary>
    private const float StarRadiance = 0.12f;

    /// <summary>The radiance of the moon's disc before its brightness setting.</summary>
    private const float MoonDiscRadiance = 1f;

    /// <summary>The directional light a level without a catalogued sun falls back to.</summary>
    public static readonly DirectionalLightSettings FallbackSun = new(
        DirectionalLightSettings.DirectionFrom(0.5236f, -4.92183f),
        new(1.0f, 0.96f, 0.88f),
        new(0.27f, 0.29f, 0.33f),
        0.5236f,
        -4.92183f,
        12f,
        18f,
        true,
        true);

    public TimeOfDayLighting(IGraphicsDevice device, HostOptions options, ITimeOfDayHost host)
    {
        _device = device;
        _options = options;
        _host = host;
        // The cycle is created once and kept for the lifetime of the service, so the time of day
        // carries across levels.
        DayNight = new Presentation.Rendering.DayNightCycle();
    }

    public string Name => "Time of day";

    public Presentation.Rendering.DayNightCycle DayNight { get; }

    /// <summary>The level's own sun, as read from its missions, or <c>null</c> when it declares none.</summary>
    public DirectionalLightSettings? Sun { get; set; }

    /// <summary>The sun the level's lighting was baked against: the one in use when its lighting was last baked. Sampled by lights so a relight arrives the same way the baked volume did.</summary>
    public DirectionalLightSettings? BoundSun { get; set; }

    /// <summary>True while a level with no directional light is loaded, so the clock is frozen.</summary>
    public bool Sunless { get; set; }

    /// <summary>The light the frame was drawn with.</summary>
    public DirectionalLightSettings? EffectiveSun { get; set; }

    /// <summary>
    /// The sun the frame is lit by: the level's own, or the fallback, carried round by the
    /// day/night cycle. A sun direction given at launch pins it instead, in the level's colours.
    /// </summary>
    public DirectionalLightSettings CycleSun()
    {
        DirectionalLightSettings authored = Sun ?? FallbackSun;
        return _options.SunDirection is { } pinned
            ? authored with { Direction = new Vector3f(pinned.X, pinned.Y, pinned.Z).NormalizedOr(authored.Direction) }
            : DayNight.Apply(authored);
    }

    /// <summary>
    /// The horizon floor seeded into the 3D surface cache's boot-convergence
    /// bounce iterations. This is the world's readable starting point, never
    /// a night-black surface at day zero.
    /// </summary>
    public Vector3f SkyFillColour() =>
        ((EffectiveSun ?? Sun)?.Ambient ?? new Vector3f(0.27f, 0.29f, 0.33f)) * SkyCVars.SkyLight.Value;

    /// <summary>
    /// The open-sky light the sky pass has settled on, or the sky fill colour while the device holds
    /// no sky irradiance.
    /// </summary>
    public Vector3f AmbientSkyLight()
    {
        // Reads 28 floats, using indices 3 to 22 as red, green and blue at strides of 4 and 11.
        Span<float> irradiance = stackalloc float[28];
        return !_device.TryGetSkyIrradiance(irradiance)
            ? SkyFillColour()
            : new Vector3f(
                MathF.Max(0f, irradiance[3] + irradiance[14] / 3f),
                MathF.Max(0f, irradiance[7] + irradiance[18] / 3f),
                MathF.Max(0f, irradiance[11] + irradiance[22] / 3f));
    }

    /// <summary>The sky fill a given sun leaves on the level.</summary>
    public static Vector3f SkyFillColour(DirectionalLightSettings sun)
        => SkyLight.Fill(sun);

    /// <summary>Scales a tint so its luma matches that of the given colour.</summary>
    private static Vector3f DaylightColour(Vector3f colour, Vector3f chroma)
    {
        float colourLuma = colour.X * 0.2126f + colour.Y * 0.7152f + colour.Z * 0.0722f;
        float chromaLuma = chroma.X * 0.2126f + chroma.Y * 0.7152f + chroma.Z * 0.0722f;
        // The divisor is floored at 1e-4 so a black tint cannot divide by zero; the result is then
        // just the zero tint scaled.
        return chroma * (colourLuma / MathF.Max(chromaLuma, 1e-4f));
    }

    /// <summary>What a sun's own colour counts for in the light it leaves in the sky.</summary>
    public static Vector3f SkyWarmthTint(float sinElevation)
        => Vector3f.One;

    /// <summary>
    /// How much of the moon's direct light reaches the ground: dimmed by the night's cloud cover and
    /// scaled by the configured moonlight.
    /// </summary>
    public float MoonVeil()
    {
        float cloud = WeatherCloudCover() * DayNight.Nightfall;
        // Full cloud at full night leaves a quarter of the moonlight: 1 - 0.75 × 1 = 0.25.
        return (1f - 0.75f * cloud) * SkyCVars.EffectiveMoonlight;
    }

    /// <summary>The current moment's clouds, in the original's 0..1, by day and night.</summary>
    public float WeatherCloudCover()
    {
        if (!_host.WeatherFalls)
        {
            return 0f;
        }

        // With weather falling, a storm intensity of 0 gives 0.8 cover and 1 gives 1.0; larger
        // values are clamped to 1.
        return Math.Clamp(
            0.8f + 0.2f * WeatherCVars.StormIntensity.Value, 0f, 1f);
    }

    /// <summary>
    /// The night sky's frame-scoped value, with moon direction anchored after the day/night sun
    /// so writable sun policy cannot drift the rendered moon.
    /// </summary>
    public NightSky FrameNightSky()
    {
        float nightfall = DayNight.Nightfall;
        // A fixed sun direction from the options disables the night sky altogether, as does zero
        // nightfall.
        if (nightfall <= 0f || _options.SunDirection.HasValue)
        {
            return NightSky.None;
        }

        float cloud = WeatherCloudCover() * nightfall;
        bool stars = SkyCVars.Stars.Value;
        Vector3f moonDirection = DayNight.MoonDirection;
        // Smoothstep across moon elevations from -0.02 to 0.04, so the disc fades in as the moon
        // rises; it is half bright at an elevation of 0.01.
        float moonRise = Math.Clamp((moonDirection.Z + 0.02f) / 0.06f, 0f, 1f);
        moonRise = moonRise * moonRise * (3f - 2f * moonRise);
        return new NightSky(
            SkyCVars.EffectiveAirglow(DayNight.Nightfall),
            cloud,
            stars ? StarRadiance * DayNight.StarVisibility : 0f,
            moonDirection,
            stars ? MoonDiscRadiance * SkyCVars.MoonBrightness.Value * moonRise * nightfall : 0f,
            _host.Milliseconds / 1000f);
    }

    /// <summary>
    /// How much night vision the eyes have, given the night amount of the blend: a smooth rise from
    /// nothing below 0.45 to full at complete night.
    /// </summary>
    public static float NightVisionWeight(float nightfall)
    {
        // Maps nightfall from 0.45 to 1 onto 0 to 1, then smoothsteps it; for example, nightfall
        // 0.725 gives t = 0.5 and a weight of 0.5.
        float t = Math.Clamp((nightfall - 0.45f) / 0.55f, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    public void RegisterCommands(ConsoleSystem console)
    {
        console.Commands.Add(
            "settime",
            "Moves the time of day to an hour, 0 to 24, as the [ and ] scrub does; a second number sweeps there over that many seconds. "
                + "Not in the original.",
            context =>
            {
                // A missing or unparsable hour prints the current time instead of changing it;
                // parsing uses the invariant culture, so "13.5" means the same everywhere.
                if (context.Count < 1 || !float.TryParse(
                    context[0],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out float hour))
                {
                    context.Print($"The time is {DayNight.TimeHours:0.00}.");
                    return;
                }

                // A bad or missing second number falls back to 0, which the print below treats as
                // an instant set.
                float duration = context.Count > 1
                    && float.TryParse(context[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float sweep)
                    ? sweep
                    : 0f;

                DayNight.SweepToHour(hour, duration);
                context.Print(duration > 0f
                    ? $"Sweeping to {hour:0.00} over {duration:0.#} s."
                    : $"Time set to {DayNight.TimeHours:0.00}.");
            });
    }

    /// <summary>
    /// Nothing to dispose: this service holds no GPU resources. The scene shaders are the
    /// presentation renderer's.
    /// </summary>
    public void Dispose()
    {
    }
}
