using System.Text.Json;

namespace FentaTec.Rendering;

/// <summary>
/// The per-mission colour story <c>igi.json</c> carries in its optional mode block: what one
/// mission looks like, beyond the mission conditions themselves.
/// </summary>
/// <remarks>
/// <c>null</c> marks a measure that keeps the level file's look, so a mod writes only the
/// measures it recolours.
/// </remarks>
/// <param name="PaintedSky"><c>paintedSky</c>.</param>
/// <param name="ExposureStops"><c>exposureStops</c>: the scene measure's own.</param>
/// <param name="NightBake"><c>nightBake</c>: the night bake a night trip works towards.</param>
/// <param name="Moonlight"><c>moonlight</c>.</param>
/// <param name="NightSky"><c>nightSky</c>.</param>
/// <param name="NightAdaptation"><c>nightAdaptation</c>.</param>
/// <param name="NightExposureStops"><c>nightExposureStops</c>.</param>
/// <param name="NightFog"><c>nightFog</c>.</param>
/// <param name="NightHalo"><c>nightHalo</c>.</param>
/// <param name="NightGlow"><c>nightGlow</c>.</param>
public readonly record struct MissionLook(
    float? PaintedSky = null,
    float? ExposureStops = null,
    float? NightBake = null,
    float? Moonlight = null,
    float? NightSky = null,
    float? NightAdaptation = null,
    float? NightExposureStops = null,
    float? NightFog = null,
    float? NightHalo = null,
    float? NightGlow = null)
{
    /// <summary>No story: every measure keeps the file's look.</summary>
    public static MissionLook Empty { get; }

    /// <summary>
    /// This look over another: each measure this look sets stands, each it leaves unset is
    /// taken from <paramref name="fallback"/>.
    /// </summary>
    /// <param name="fallback">The row's look, taken where the mission leaves a measure unset.</param>
    public MissionLook Over(in MissionLook fallback) => new(
        PaintedSky ?? fallback.PaintedSky,
        ExposureStops ?? fallback.ExposureStops,
        NightBake ?? fallback.NightBake,
        Moonlight ?? fallback.Moonlight,
        NightSky ?? fallback.NightSky,
        NightAdaptation ?? fallback.NightAdaptation,
        NightExposureStops ?? fallback.NightExposureStops,
        NightFog ?? fallback.NightFog,
        NightHalo ?? fallback.NightHalo,
        NightGlow ?? fallback.NightGlow);

    /// <summary>
    /// The JSON block's reader: each measure is a number under its own name, and a name that
    /// is missing or not a number leaves the measure unset.
    /// </summary>
    public static MissionLook Read(JsonElement element)
    {
        // Anything but a JSON object, including null or an array, gives Empty. Every measure then
        // keeps the level file's look.
        if (element.ValueKind != JsonValueKind.Object) return Empty;
        // Arguments are positional and must follow the parameter order. Swapping two names here
        // would silently cross-wire measures, since every measure is a float.
        return new MissionLook(Number(element, "paintedSky"), Number(element, "exposureStops"),
            Number(element, "nightBake"), Number(element, "moonlight"), Number(element, "nightSky"),
            Number(element, "nightAdaptation"), Number(element, "nightExposureStops"),
            Number(element, "nightFog"), Number(element, "nightHalo"), Number(element, "nightGlow"));
    }

    /// <summary>
    /// This matches MaterialLibrary.Number. A value that is not a number, such as "1.5" written as
    /// a string, leaves the measure null instead of failing. Large doubles narrow to float
    /// infinity.
    /// </summary>
    private static float? Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? (float)value.GetDouble() : null;
}

/// <summary>
/// One palette row's point parameters: the colour and brightness, the letter shown for that
/// mode, a delay in seconds, and an alarm threshold.
/// </summary>
/// <param name="Letter">The letter shown for the mode.</param>
/// <param name="Seconds">The delay, in seconds.</param>
/// <param name="Alarm">The alarm threshold.</param>
public readonly record struct ModePointLook(
    float Red, float Green, float Blue, float Brightness,
    int Letter, float Seconds, float Alarm);
