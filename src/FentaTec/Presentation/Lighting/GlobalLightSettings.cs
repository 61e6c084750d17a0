using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// The level's global light settings: the fog and ambient its keyframes define.
/// </summary>
/// <remarks>
/// <para>
/// The lowest-<c>Time</c> keyframe anywhere in the task tree supplies the values,
/// rather than one found among a root's direct children.
/// </para>
/// <para>
/// Two fog bands (terrain and object) and the object ambient are decoded, along
/// with the terrain ambient. Every triple here is sRGB authored.
/// </para>
/// </remarks>
public readonly record struct GlobalLightSettings(
    SceneFog TerrainFog,
    SceneFog ObjectFog,
    Vector3f ObjectAmbient,
    float Time)
{
    /// <summary>
    /// The keyframe type the planet's global light animates along.
    /// </summary>
    public const string KeyframeType = "GlobalLightKeyframe";

    /// <summary>The object ambient colour when the keyframe defines none.</summary>
    public static Vector3f DefaultAmbient => Vector3f.One;

    /// <summary>Nothing about the planet's lighting: no fog, and an unlit ambient.</summary>
    /// <remarks>
    /// What <see cref="Read"/> returns when no keyframe with a time is found in
    /// the tree.
    /// </remarks>
    public static GlobalLightSettings None => new(
        SceneFog.None,
        SceneFog.None,
        DefaultAmbient,
        0.0f);

    /// <summary>
    /// The terrain patch's own ambient. Zero where the keyframe
    /// defines none.
    /// </summary>
    public Vector3f TerrainAmbient { get; init; }

    /// <summary>
    /// Reads the planet's global light from the level's tasks: the fog and its
    /// colour multipliers, and the object ambient, from whichever
    /// <see cref="KeyframeType"/> keyframe comes first by time, walked through
    /// the whole task tree rather than a root's direct children.
    /// </summary>
    public static GlobalLightSettings Read(GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        // A null result after the walk means no keyframe had a numeric Time, and in that case Read
        // returns None.
        var lowest = default(GameTask);
        var lowestTime = float.MaxValue;

        void Walk(GameTask task)
        {
            // The comparison is strict, so when two keyframes share the lowest time, the first one
            // met in depth-first order wins.
            if (task is not null
                && string.Equals(task.Type.Name, KeyframeType, StringComparison.Ordinal)
                && Number(task, "Time") is { } time
                && time < lowestTime)
            {
                lowest = task;
                lowestTime = time;
            }

            // The walk recurses, so its depth follows the depth of the task tree.
            foreach (var child in task.Children)
            {
                Walk(child);
            }
        }

        Walk(levelRoot);

        return lowest is null ? None : From(lowest, lowestTime);
    }

    /// <summary>Decodes one keyframe, at the time the read found it.</summary>
    public static GlobalLightSettings From(GameTask keyframe, float time)
    {
        ArgumentNullException.ThrowIfNull(keyframe);

        var settings = new GlobalLightSettings(
            TerrainFog: Fog(keyframe, "terrain"),
            ObjectFog: Fog(keyframe, "object category 1"),
            ObjectAmbient: Triple(keyframe, "Ambient color object category 1") ?? DefaultAmbient,
            Time: time)
        {
            TerrainAmbient = Triple(keyframe, "Ambient color terrain") ?? default,
        };

        return settings;
    }

    private static float? Number(GameTask task, string name) =>
        task.TryGetScriptValue(name, out var value) && value is float number ? number : null;

    /// <summary>
    /// One band's fog: the named colour multiplier and its density, over a
    /// 4096 m depth range (see <see cref="SceneFog.FromGlobalLight"/>).
    /// </summary>
    internal static SceneFog Fog(GameTask keyframe, string band) =>
        SceneFog.FromGlobalLight(
            Triple(keyframe, "Fog color " + band) ?? default,
            Number(keyframe, "Fog density " + band) ?? 0.0f,
            4096f);

    /// <summary>
    /// A keyframe's named Vector3f: only a genuine <see cref="Vector3f"/> counts.
    /// </summary>
    internal static Vector3f? Triple(GameTask keyframe, string name) =>
        keyframe.TryGetScriptValue(name, out var value) && value is Vector3f triple ? triple : null;
}
