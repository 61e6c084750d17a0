/*
 * Resolves a level's fog, ambient and sky values from the first `GlobalLight` task found by a
 * depth-first search of the task tree. A typed light task is prepared, set to the level's starting
 * camera time and read from its first two categories. Any other task of that type falls back to
 * raw script values on its earliest in-range keyframe child. Both paths clamp fog density to zero
 * or more before scaling it, and both return false when no keyframe is usable.
 */
using System.Linq;
using System.Text;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2.World;

/// <summary>Atmosphere resolved from I.G.I. 2 `GlobalLight`; `Igi2Generic/task.mtk:3585,44168,167066`.</summary>
public readonly record struct Igi2SceneAtmosphere(
    Vector3f FogColour,
    float FogDensity,
    Vector3f Ambient,
    Vector3f SkyColour,
    float TimeOfDay,
    Vector3f ObjectAmbient)
{
    public const string TaskTypeName = "GlobalLight";
    public const string KeyframeTypeName = "GlobalLightKeyframe";

    // Fog density is quantized in MTK (`real$.*0.0020480002`).
    public const float AuthoredDensityScale = 0.0020480002f;
    /// <summary>
    /// Keyframe hours outside 0 to this value are ignored when picking a keyframe.
    /// </summary>
    public const float LatestHour = 24f;

    public static bool TryRead(GameTask levelRoot, out Igi2SceneAtmosphere atmosphere)
    {
        // On every false return, `atmosphere` is left at its default value.
        ArgumentNullException.ThrowIfNull(levelRoot);
        atmosphere = default;
        if (Find(levelRoot) is Igi2GlobalLightTask scripted)
        {
            scripted.Prepare();
            scripted.SetTime(Igi2LevelFlowTask.StartingCameraTime(levelRoot));
            // A typed light with no keyframe children yields false, even after its time has been
            // set.
            if (!scripted.Children.OfType<Igi2GlobalLightKeyframeTask>().Any())
                return false;
            var primary = scripted.Category[0];
            atmosphere = new(
                primary.FogColour,
                MathF.Max(0f, primary.FogDensity) * AuthoredDensityScale,
                primary.Ambient,
                scripted.SkyColour,
                scripted.Time,
                scripted.Category[1].Ambient);
            return true;
        }
        // Find is run again here, so this path is reached when the light is missing (false) or is
        // an untyped `GlobalLight` task.
        if (Find(levelRoot) is not { } light || SelectKeyframe(light) is not { } selected)
            return false;

        atmosphere = new(
            Colour(selected, "Fog color terrain", Vector3f.Zero),
            MathF.Max(0, Float(selected, "Fog density terrain", 0)) * AuthoredDensityScale,
            Colour(selected, "Ambient color terrain", Vector3f.Zero),
            Colour(selected, "Sky color", new Vector3f(.5f, .55f, .6f)),
            Float(selected, "Time", 12),
            Colour(selected, "Ambient color object category 1", Vector3f.Zero));
        return true;
    }

    private static GameTask? SelectKeyframe(GameTask light)
    {
        GameTask? selected = null;
        float best = float.MaxValue;
        foreach (var child in light.Children)
            if (child is { } keyframe &&
                string.Equals(keyframe.Type.Name, KeyframeTypeName, StringComparison.Ordinal))
            {
                // A keyframe with no float "Time" gets float.MaxValue, which fails the range test
                // and is skipped.
                float hour = Float(keyframe, "Time", float.MaxValue);
                // The earliest hour wins and ties keep the first child; hours 18, 6 and 30 select
                // the 6 keyframe.
                if (hour >= 0 && hour <= LatestHour && hour < best)
                {
                    selected = keyframe;
                    best = hour;
                }
            }
        return selected;
    }

    private static GameTask? Find(GameTask task)
    {
        // Pre-order search, so the task itself is checked before its children and the first match
        // in child order is returned.
        if (task is { } typed &&
            string.Equals(typed.Type.Name, TaskTypeName, StringComparison.Ordinal))
            return typed;
        foreach (var child in task.Children)
            if (Find(child) is { } found)
                return found;
        return null;
    }
    /// <summary>
    /// Only a stored value that is exactly a float counts; any other type or a missing name returns
    /// the fallback.
    /// </summary>
    private static float Float(GameTask task, string name, float fallback) =>
        task.TryGetScriptValue(name, out var value) && value is float result ? result : fallback;
    private static Vector3f Colour(GameTask task, string name, Vector3f fallback) =>
        task.TryGetScriptValue(name, out var value) && value is Vector3f result ? result : fallback;

    /// <summary>
    /// Produces text like "Igi2SceneAtmosphere { FogColour = …, ObjectAmbient = … }", with floats
    /// formatted in the current culture.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Igi2SceneAtmosphere");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("FogColour = ");
        builder.Append(FogColour.ToString());
        builder.Append(", FogDensity = ");
        builder.Append(FogDensity.ToString());
        builder.Append(", Ambient = ");
        builder.Append(Ambient.ToString());
        builder.Append(", SkyColour = ");
        builder.Append(SkyColour.ToString());
        builder.Append(", TimeOfDay = ");
        builder.Append(TimeOfDay.ToString());
        builder.Append(", ObjectAmbient = ");
        builder.Append(ObjectAmbient.ToString());
        // Always true, so ToString always adds a space before the closing brace.
        return true;
    }
}
