using System.Numerics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>The tuning of the player's flashlight.</summary>
[CVarContainer]
public static class FlashlightCVars
{
    private static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    /// <summary>
    /// Presets switch the flashlight off only on low; the other presets keep the default of on.
    /// </summary>
    public static readonly BoolCVar Flashlight = Presets.Define(
        CVar.Bool("r_flashlight", true, CVarOptions.Archive,
            "Let the Flashlight key (F) switch on the player's flashlight. Not in the original."),
        "0", "1", "1", "1");

    /// <summary>
    /// Ranged 0 to 1, so this works as an on/off switch with presets matching the bool above.
    /// </summary>
    public static readonly NumericCVar<int> FlashlightShadows = Presets.Define(
        CVar.Int("r_flashlight_shadows", 1, 0, 1, CVarOptions.Archive, "Let the flashlight cast shadows."),
        "0", "1", "1", "1");

    /// <summary>
    /// Low hides the beam in the air; the other presets keep the 0.35 default.
    /// </summary>
    public static readonly NumericCVar<float> FlashlightFog = Presets.Define(
        CVar.Float("r_flashlight_fog", 0.35f, 0f, 4f, CVarOptions.Archive,
            "How strongly the flashlight's beam shows in the air. 0 hides it."),
        "0", "0.35", "0.35", "0.35");

    // These shape the cone itself, not how it is drawn: the same beam in every preset.
    public static readonly NumericCVar<float> FlashlightIntensity = CVar.Float("r_flashlight_intensity", 18f, 0f, 1000f, CVarOptions.None,
        "Flashlight strength on its axis at one metre, in the lamps' units.");

    /// <summary>
    /// The minimum of 1 m keeps the range positive, which FlashlightLight.IsOn requires.
    /// </summary>
    public static readonly NumericCVar<float> FlashlightRange = CVar.Float("r_flashlight_range", 300f, 1f, 400f, CVarOptions.None,
        "How far the flashlight reaches, in metres.");

    /// <summary>
    /// Clamped to 0 to 2, the three named falloffs at its whole-number points.
    /// </summary>
    public static readonly NumericCVar<float> FlashlightThrow = CVar.Float("r_flashlight_throw", 2f, 0f, 2f, CVarOptions.None,
        "How well the flashlight carries to its range past 5 m: 0 the inverse square, 1 one over the distance, 2 level to the range.");

    // These shape the cone itself, not how it is drawn: the same beam in every preset.
    public static readonly NumericCVar<float> FlashlightInner = CVar.Float("r_flashlight_inner", 6f, 0.5f, 60f, CVarOptions.None,
        "Half-angle of the flashlight's hot core, in degrees.");

    public static readonly NumericCVar<float> FlashlightOuter = CVar.Float("r_flashlight_outer", 16f, 1f, 75f, CVarOptions.None,
        "Half-angle of the flashlight's main beam, in degrees.");

    public static readonly NumericCVar<float> FlashlightSpill = CVar.Float("r_flashlight_spill", 32f, 1f, 85f, CVarOptions.None,
        "Half-angle of the flashlight's dim spill, in degrees.");

    public static readonly NumericCVar<float> FlashlightSpillLevel = CVar.Float("r_flashlight_spill_level", 0.05f, 0f, 1f, CVarOptions.None,
        "Brightness of the flashlight's spill against its core.");

    public static readonly NumericCVar<float> FlashlightKelvin = CVar.Float("r_flashlight_kelvin", 5800f, 2000f, 10000f, CVarOptions.None,
        "Flashlight colour temperature in kelvin: 6000 a white LED, 3000 an old bulb.");

    public static readonly NumericCVar<float> FlashlightLens = CVar.Float("r_flashlight_lens", 0.018f, 0f, 0.2f, CVarOptions.None,
        "Radius of the flashlight's lens in metres; larger softens its shadows.");

    public static readonly NumericCVar<float> FlashlightLag = CVar.Float("r_flashlight_lag", 0.06f, 0f, 0.5f, CVarOptions.None,
        "How far the flashlight's aim trails the view, as a half-life in seconds. 0 locks it to the view.");

    public static readonly NumericCVar<float> FlashlightSway = CVar.Float("r_flashlight_sway", 1f, 0f, 4f, CVarOptions.None,
        "How much the flashlight sways as the player moves. 0 holds it still.");

    public static readonly NumericCVar<float> FlashlightDust = CVar.Float("r_flashlight_dust", 0.015f, 0f, 0.5f, CVarOptions.None,
        "Dust density only the flashlight's beam lights, per metre.");

    /// <summary>
    /// Unlike its neighbours this is Saved, so the player's choice persists.
    /// </summary>
    public static readonly NumericCVar<float> FlashlightWear = CVar.Float("r_flashlight_wear", 0.3f, 0f, 1f, CVarOptions.Archive,
        "How often the flashlight's worn switch chatters before it catches: 0 never, 1 every time.");

    public static readonly NumericCVar<float> FlashlightRig = CVar.Float("r_flashlight_rig", 1f, 0f, 4f, CVarOptions.None,
        "How much of the flashlight lights the player's hands and gun.");
}

/// <summary>
/// The flashlight as the lit passes meet it in their shading frame: camera relative, view aligned.
/// </summary>
public readonly record struct FlashlightLight(
    Vector3f ViewPosition,
    Vector3f ViewAxis,
    Vector3f ViewUp,
    Vector3f Colour,
    float Intensity,
    float Range,
    float InnerDegrees,
    float OuterDegrees,
    float SpillDegrees,
    float SpillLevel,
    float LensRadius,
    float NearCore,
    float Clearance,
    bool Shadows,
    float Volumetric,
    float Dust,
    Vector3f RigFill,
    float Throw = 0f)
{
    /// <summary>No flashlight to draw.</summary>
    public static FlashlightLight Off => default;

    /// <summary>True when the flashlight should draw.</summary>
    public bool IsOn => Range > 0f && Intensity > 0f;
}

/// <summary>
/// The flashlight's shadow passes: how a frame's parameter blocks are filled.
/// </summary>
/// <remarks>
/// Kept apart from OpenGL so the block layouts can be checked on their own.
///
/// Both blocks carry the same depth unprojection, so the filter can rebuild a pixel's view position from depth.
/// </remarks>
public static class FlashlightShadowParameters
{
    /// <summary>Floats in the trace block.</summary>
    public const int TraceFloats = 44;

    /// <summary>Floats in the filter block.</summary>
    public const int FilterFloats = 12;

    /// <summary>Ray steps the shader takes between two screen taps.</summary>
    public const int ScreenSteps = 24;

    /// <summary>
    /// Fills the trace block; every field it does not write is zero.
    /// </summary>
    public static void WriteTrace(
        Span<float> data,
        int width,
        int height,
        in Matrix3f viewToWorld,
        Vector3f camera,
        in DepthUnprojection unprojection,
        in FlashlightLight light,
        long frameIndex,
        ulong cutoutRecords = 0,
        bool rawNoise = false)
    {
        // Throws unless the span is exactly TraceFloats long, so a caller's buffer cannot drift
        // from the shader's block size.
        Require(data, TraceFloats);

        // Clearing first is what keeps every unwritten slot at zero, including 42 and 43 past the
        // cutout words.
        data.Clear();
        // Slots 0 to 15 take the view-to-world rotation; the depth unprojection starts at 16 right
        // after it.
        FentaTec.Rendering.Temporal.TemporalParameters.WriteRotation(data, 0, viewToWorld);

        data[16] = unprojection.XScale;
        data[17] = unprojection.YScale;
        data[18] = unprojection.Near;
        data[19] = unprojection.Far;

        // Size block at 20 to 23: width, height and their reciprocals, e.g. 1920 gives 1/1920.
        WriteSize(data, 20, width, height);

        data[24] = camera.X;
        data[25] = camera.Y;
        data[26] = camera.Z;
        // Both branches keep the counter small enough to stay exact as a float, whose 24-bit
        // mantissa ends at 16777216; the raw mask keeps the low 24 bits, otherwise it wraps every
        // 65536 frames.
        data[27] = (rawNoise ? frameIndex & 0xFFFFFFL : frameIndex % 65536L) / 1f;

        data[28] = light.ViewPosition.X;
        data[29] = light.ViewPosition.Y;
        data[30] = light.ViewPosition.Z;
        // A negative lens radius is sent as zero.
        data[31] = MathF.Max(light.LensRadius, 0f);

        // The axis is normalised here so a caller's unnormalised direction still gives a correct
        // cone test.
        var axis = light.ViewAxis;
        var length = MathF.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y) + (axis.Z * axis.Z));
        // A near-zero axis cannot be normalised and falls back to view forward, (0, 0, 1), instead
        // of dividing by zero.
        axis = length > 1e-6f
            ? new Vector3f(axis.X / length, axis.Y / length, axis.Z / length)
            : new Vector3f(0f, 0f, 1f);
        data[32] = axis.X;
        data[33] = axis.Y;
        data[34] = axis.Z;

        // The wider of the spill and the main beam bounds the cone.
        var spill = Math.Clamp(MathF.Max(light.SpillDegrees, light.OuterDegrees), 0.5f, 85f);
        // The shader gets the cosine of the bounding half-angle, e.g. the default spill of 32
        // degrees gives about 0.848.
        data[35] = MathF.Cos(spill * (MathF.PI / 180f));

        data[36] = light.Range;
        // Clearance is held to at least 0.02, so a zero or negative value is never sent.
        data[37] = MathF.Max(light.Clearance, 0.02f);
        data[38] = ScreenSteps;
        data[39] = rawNoise ? 1f : 0f;

        // The 64-bit word split into two 32-bit halves, carried as the floats' bit patterns.
        data[40] = BitConverter.UInt32BitsToSingle((uint)cutoutRecords);
        // Reinterpreting the bits, not converting the value, keeps all 64 bits exact; the shader
        // must read slots 40 and 41 as uint bits, low half first.
        data[41] = BitConverter.UInt32BitsToSingle((uint)(cutoutRecords >> 32));
    }

    /// <summary>
    /// Fills the filter block; every field it does not write is zero.
    /// </summary>
    public static void WriteFilter(
        Span<float> data,
        int width,
        int height,
        in DepthUnprojection unprojection,
        float lensRadius)
    {
        // Same exact-length rule as the trace block, here FilterFloats.
        Require(data, FilterFloats);

        data.Clear();
        // Unlike the trace block, the filter block puts its size first, at 0 to 3, with the
        // unprojection at 4 to 7.
        WriteSize(data, 0, width, height);

        data[4] = unprojection.XScale;
        data[5] = unprojection.YScale;
        data[6] = unprojection.Near;
        data[7] = unprojection.Far;
        // Slots 9 to 11 stay zero from the clear.
        data[8] = MathF.Max(lensRadius, 0f);
    }

    private static void WriteSize(Span<float> data, int at, int width, int height)
    {
        data[at] = width;
        data[at + 1] = height;
        // A zero or negative size gives a reciprocal of 0 rather than infinity.
        data[at + 2] = width > 0 ? 1f / width : 0f;
        data[at + 3] = height > 0 ? 1f / height : 0f;
    }

    private static void Require(Span<float> data, int floats)
    {
        if (data.Length != floats)
        {
            throw new ArgumentException($"The block is exactly {floats} floats.", nameof(data));
        }
    }
}
