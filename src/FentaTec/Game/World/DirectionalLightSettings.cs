using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// The directional light the running mission's <c>Dirlight</c> task describes: the
/// keyframe with the earliest <c>Time</c> between 0 and 24:00, and the intensity
/// and flags from the <c>Dirlight</c> itself.
/// </summary>
/// <param name="Direction">The vector pointing at the light, with beta measured from the
/// horizontal.</param>
/// <param name="Colour">The <c>Front Color</c> channels.</param>
/// <param name="Ambient">The <c>Back Color</c> channels.</param>
/// <param name="Intensity"><c>Dirlight.Radiosity intensity</c>.</param>
/// <param name="AffectsTerrain"><c>Dirlight.Affects terrain</c>.</param>
/// <param name="AffectsObjects"><c>Dirlight.Affects objects</c>.</param>
public readonly record struct DirectionalLightSettings(
    Vector3f Direction,
    Vector3f Colour,
    Vector3f Ambient,
    float Beta,
    float Gamma,
    float TimeOfDay,
    float Intensity,
    bool AffectsTerrain,
    bool AffectsObjects)
{
    public const string TaskTypeName = "Dirlight";
    public const string KeyframeTypeName = "DirlightKeyframe";

    // Keyframes with a Time past 24 hours are ignored.
    public const float LatestHour = 24f;

    /// <summary>The sun vector points below the horizon.</summary>
    public bool IsBelowHorizon => Direction.Z < 0f;

    /// <summary>
    /// Returns false with default settings when the tree has no Dirlight task or no keyframe with a
    /// Time from 0 to 24 inclusive.
    /// </summary>
    public static bool TryRead(GameTask levelRoot, out DirectionalLightSettings settings)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        settings = default;

        GameTask? light = Find(levelRoot, TaskTypeName);
        if (light is null)
            return false;

        GameTask? keyframe = SelectKeyframe(light);
        if (keyframe is null)
            return false;

        // Missing angles fall back to 0, which points the light along +X at the horizon.
        float beta = GetFloat(keyframe, "Beta", 0f);
        float gamma = GetFloat(keyframe, "Gamma", 0f);
        // Absent values fall back: white front colour, a dim bluish back colour, a Time of 12 and
        // an intensity of 18.
        settings = new DirectionalLightSettings(
            DirectionFrom(beta, gamma),
            GetColour(keyframe, "Front Color", new Vector3f(1f, 1f, 1f)),
            GetColour(keyframe, "Back Color", new Vector3f(0.25f, 0.27f, 0.31f)),
            beta,
            gamma,
            GetFloat(keyframe, "Time", 12f),
            GetFloat(light, "Radiosity intensity", 18f),
            GetBool(light, "Affects terrain"),
            GetBool(light, "Affects objects"));
        return true;
    }

    /// <summary>The direction vector for the given beta and gamma angles, in radians.</summary>
    public static Vector3f DirectionFrom(float beta, float gamma)
    {
        // The result is always unit length, since cos²β(cos²γ + sin²γ) + sin²β = 1. Examples: β =
        // 0, γ = 0 gives (1, 0, 0); β = π/2 gives (0, 0, 1); a negative β gives Z < 0, which is
        // below the horizon.
        float cos = MathF.Cos(beta);
        return new Vector3f(
            cos * MathF.Cos(gamma),
            -cos * MathF.Sin(gamma),
            MathF.Sin(beta));
    }

    /// <summary>
    /// The child keyframe with the earliest Time between 0 and 24:00; on equal times
    /// the first such child is kept.
    /// </summary>
    private static GameTask? SelectKeyframe(GameTask light)
    {
        GameTask? selected = null;
        float selectedTime = float.MaxValue;
        foreach (GameTask child in light.Children)
        {
            if (child is null || !string.Equals(child.Type.Name, KeyframeTypeName, StringComparison.Ordinal))
                continue;
            // A keyframe with no Time gets float.MaxValue, which fails the 24-hour check, so it is
            // never selected.
            float time = GetFloat(child, "Time", float.MaxValue);
            // Both bounds are inclusive, so Time 0 and Time 24 are both accepted.
            if (time < 0f || time > LatestHour)
                continue;
            // A strict comparison keeps the earlier child on ties. For example, times 6, 3, 3
            // select the second child.
            if (time < selectedTime)
            {
                selected = child;
                selectedTime = time;
            }
        }
        return selected;
    }

    /// <summary>
    /// Depth-first, checking the task itself before its children in order, so the first match in
    /// that walk wins.
    /// </summary>
    private static GameTask? Find(GameTask task, string typeName)
    {
        if (task is not null && string.Equals(task.Type.Name, typeName, StringComparison.Ordinal))
            return task;
        foreach (GameTask child in task.Children)
        {
            GameTask? found = Find(child, typeName);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Only a boxed float counts. A value stored as any other numeric type yields the fallback.
    /// </summary>
    private static float GetFloat(GameTask task, string name, float fallback)
        => task.TryGetScriptValue(name, out object? value) && value is float f ? f : fallback;

    /// <summary>
    /// A missing or non-bool value reads as false.
    /// </summary>
    private static bool GetBool(GameTask task, string name)
        => task.TryGetScriptValue(name, out object? value) && value is bool b && b;

    private static Vector3f GetColour(GameTask task, string name, Vector3f fallback)
        => task.TryGetScriptValue(name, out object? value) && value is Vector3f colour ? colour : fallback;
}
