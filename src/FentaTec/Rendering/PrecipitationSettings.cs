using System;

namespace FentaTec.Rendering;

/// <summary>
/// The look of the <see cref="PrecipitationSystem"/> rain.
/// </summary>
/// <remarks>
/// <para>
/// One dial, <see cref="Intensity"/>, runs the sky from light rain to a proper downpour.
/// </para>
/// <para>
/// The wind blows from <see cref="WindDirectionDegrees"/> with a ±<see cref="WindSwingDegrees"/> sway,
/// a cross <see cref="WindGustMetresPerSecond"/> and a vertical <see cref="WindUpdraftMetresPerSecond"/>,
/// with local gusts of <see cref="GustMetresPerSecond"/> on top.
/// </para>
/// </remarks>
public sealed record PrecipitationSettings
{
    /// <summary>How much it rains, from 0 to 1.</summary>
    public float Intensity { get; init; } = 1f;

    /// <summary>The deposit rate in drops per second, reached at full <see cref="Intensity"/>.</summary>
    public float DropsPerSecond { get; init; } = 3200f;

    /// <summary>Seconds a drop lives before respawning overhead.</summary>
    public float LifetimeSeconds { get; init; } = 10f;

    /// <summary>The furthest a drop spawns from the camera.</summary>
    public float SpawnRadiusMetres { get; init; } = 30f;

    /// <summary>How far below the spawn height drops start at most.</summary>
    public float SpawnHeightMetres { get; init; } = 10f;

    /// <summary>How far above the camera drops spawn.</summary>
    public float SpawnAboveCameraMetres { get; init; } = 10f;

    /// <summary>Random sideways speed added at spawn, metres per second².</summary>
    public float SpreadMetresPerSecondSquared { get; init; } = 0.90f;

    /// <summary>Downward fall speed, metres per second.</summary>
    public float FallSpeedMetresPerSecond { get; init; } = 11.5f;

    /// <summary>Gravity added to the fall speed each second, metres per second².</summary>
    public float GravityMetresPerSecondSquared { get; init; } = 12.0f;

    /// <summary>A 0–1 multiplier on the fall speed; 1 leaves it as it is.</summary>
    public float FallSpeedScale { get; init; } = 1f;

    /// <summary>Which way the steady wind blows, in degrees (0 = +X, 90 = +Y).</summary>
    public float WindDirectionDegrees { get; init; }

    /// <summary>How far from its direction the wind sways each way, in degrees, at full
    /// <see cref="Intensity"/>.</summary>
    public float WindSwingDegrees { get; init; } = 12f;

    /// <summary>How long one full sway takes.</summary>
    public float WindVariationSeconds { get; init; } = 7f;

    /// <summary>The steady wind's horizontal strength in metres per second at full
    /// <see cref="Intensity"/>.</summary>
    public float WindMetresPerSecond { get; init; } = 3.5f;

    /// <summary>The steady wind's perpendicular gust strength in metres per second at full
    /// <see cref="Intensity"/>.</summary>
    public float WindGustMetresPerSecond { get; init; } = 2.5f;

    /// <summary>A vertical updraft in metres per second, straight up: the vertical part of
    /// <see cref="WindVelocity()"/>.</summary>
    public float WindUpdraftMetresPerSecond { get; init; }

    /// <summary>How strongly a gust tilts drops beyond the steady wind, 0–1.</summary>
    public float GustAmount { get; init; }

    /// <summary>On top of the steady wind, a gust this many metres per second, within
    /// <see cref="GustSizeMetres"/> metres of the camera.</summary>
    public float GustMetresPerSecond { get; init; } = 5f;

    /// <summary>The gust's radius around the camera, in metres.</summary>
    public float GustSizeMetres { get; init; } = 10f;

    /// <summary>The drop's width in metres.</summary>
    public float DropWidthMetres { get; init; } = 0.012f;

    /// <summary>The drop's length in metres, along its motion — how far one stretches.</summary>
    public float DropLengthMetres { get; init; } = 0.22f;

    /// <summary>How much the motion blur widens a drop across its length, 0–1.</summary>
    public float MotionStretch { get; init; } = 0.5f;

    /// <summary>Extra width per metre of a drop's distance from the camera.</summary>
    public float WidthBoostPerMetre { get; init; } = 0.0015f;

    /// <summary>How far the camera's lens focuses, in metres.</summary>
    public float FocusDistanceMetres { get; init; }

    /// <summary>The drops' colour, 0–1.</summary>
    public (float R, float G, float B) Colour { get; init; } = (0.385f, 0.39f, 0.4f);

    /// <summary>How visible the drops are, 0–1.</summary>
    public float Alpha { get; init; } = 0.6f;

    /// <summary>How much of the sky's glow the drops take on top of
    /// <see cref="Colour"/>, 0–1.</summary>
    public float EmissiveIntensity { get; init; }

    /// <summary>How much the drops glow from behind wherever a light shines
    /// towards the camera, 0–1.</summary>
    public float Backlighting { get; init; }

    /// <summary>Multiplies the day's true backlight colour.</summary>
    public (float R, float G, float B) BacklightTint { get; init; } = (1f, 1f, 1f);

    /// <summary>Multiplies the day's true atmospheric-ambient colour.</summary>
    public float AmbientIntensity { get; init; } = 1f;

    /// <summary>How much the ambient hue returns, 0–1.</summary>
    public float AmbientSaturation { get; init; } = 0.7f;

    /// <summary>A drop this close to the camera is left out, so it's never drawn on top of you.</summary>
    public float NearFadeMetres { get; init; } = 2.0f;

    /// <summary>A drop this close to opaque geometry is left out, so none is drawn on
    /// a surface.</summary>
    public float GeometryFadeMetres { get; init; } = 1f;

    /// <summary>How high above the camera the shelter ray starts looking down from.</summary>
    public float ShelterHeightMetres { get; init; } = 12f;

    /// <summary>Whether the drops splash when they reach the ground.</summary>
    public bool Splashes { get; init; } = true;

    /// <summary>How many splashes to spawn a second, at full <see cref="Intensity"/>.</summary>
    public float SplashesPerSecond { get; init; } = 1200f;

    /// <summary>The reach, in metres, within which splashes spawn.</summary>
    public float SplashReachMetres { get; init; } = 13f;

    /// <summary>The fraction of splashes not the big kind.</summary>
    public float SplashSmallFraction { get; init; } = 0.55f;

    /// <summary>A big splash's radius in metres at spawn; a small one is a fraction of it.</summary>
    public float SplashRadiusMetres { get; init; } = 0.019f;

    /// <summary>Seconds a splash lives for.</summary>
    public float SplashLifetimeSeconds { get; init; } = 0.48f;

    /// <summary>How visible a splash is, 0–1, at its start.</summary>
    public float SplashAlpha { get; init; } = 0.4f;

    /// <summary>The splashes' colour.</summary>
    public (float R, float G, float B) SplashColour { get; init; } = (0.5f, 0.5f, 0.5f);

    /// <summary>How far above the ground a splash appears.</summary>
    public float SplashLiftMetres { get; init; } = 0.03f;

    /// <summary>Whether the curtains are drawn at all.</summary>
    public bool Curtains { get; init; }

    /// <summary>How many curtains to keep alive at once.</summary>
    public int CurtainCount { get; init; } = 24;

    /// <summary>A curtain's footprint in metres, on a side, at full <see cref="Intensity"/>.</summary>
    public float CurtainSizeMetres { get; init; } = 55f;

    /// <summary>How visible a curtain is, 0–1.</summary>
    public float CurtainAlpha { get; init; } = 0.09f;

    /// <summary>How fast a curtain slides along the wind, in metres per second.</summary>
    public float CurtainMetresPerSecond { get; init; } = 6f;

    /// <summary>The curtain footprint's scale at full reach.</summary>
    public float CurtainReachScale { get; init; } = 2.5f;

    /// <summary>The wind as a velocity in metres per second — its bearing at its full strength, or
    /// the strength and bearing given instead.</summary>
    public (float X, float Y, float Z) WindVelocity() => WindVelocity(WindMetresPerSecond, WindDirectionDegrees);

    /// <inheritdoc cref="WindVelocity()"/>
    public (float X, float Y, float Z) WindVelocity(float speed, float degrees)
    {
        // Degrees become radians here because MathF.Cos and MathF.Sin take radians. Any bearing is
        // accepted with no range check, since the trigonometry wraps: 450 degrees points the same
        // way as 90, and -90 the same way as 270.
        float radians = degrees * (MathF.PI / 180f);
        // X and Y come from cos and sin of the bearing, so 0 degrees gives (speed, 0) along +X and
        // 90 degrees gives about (0, speed) along +Y. For example, a speed of 3.5 at 90 degrees
        // gives roughly (0, 3.5, updraft); the tiny X left over comes from float rounding of cos
        // near a right angle. The speed is applied as given, so a negative speed points the wind
        // the opposite way, and a speed of zero leaves only the updraft. The vertical part is
        // always WindUpdraftMetresPerSecond, whatever speed or bearing is passed, so the updraft
        // is never scaled by the horizontal strength and stays the same when a caller asks for a
        // gust or sway bearing through this overload.
        return (MathF.Cos(radians) * speed, MathF.Sin(radians) * speed, WindUpdraftMetresPerSecond);
    }

    /// <summary>How many drops are normally falling at once at this <see cref="Intensity"/>.</summary>
    public int SteadyStateDrops() => (int)MathF.Ceiling(
        MathF.Max(0f, DropsPerSecond * Intensity) * MathF.Max(0f, LifetimeSeconds));

    /// <summary>The defaults.</summary>
    public static PrecipitationSettings Default { get; } = new();
}
