using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Which detail level a placed model is drawn at, and the placement that draws it. A model's
/// levels are the models of its name with the last number counting up from its own: "435_01_1"
/// is level 0, "435_01_2" level 1, and so on while the pack holds them. The level is chosen by
/// <see cref="ModelLodSelector"/> under the game's <see cref="ModelLodRules"/>, from the distances
/// the level declared for the model where it declared any.
/// </summary>
public sealed class ModelLodPolicy
{
    /// <summary>World units in a metre; the selection measures in units.</summary>
    private const double UnitsPerMetre = 4096d;

    /// <summary>The most levels a model is looked for at.</summary>
    private const int MostLevels = 5;

    private readonly ModelLodSettings _settings;
    private readonly IReadOnlyDictionary<string, float[]> _distances;
    private readonly float _screenResolution;
    private readonly ModelLodRules _rules;
    private readonly Dictionary<(LoadedPack Pack, string Model), DetailLevel[]> _levels = [];
    private readonly Dictionary<WorldPlacement, WorldPlacement?[]> _placements = new(ReferenceEqualityComparer.Instance);

    /// <param name="settings">The detail settings the triangle-count selection measures against.</param>
    /// <param name="distances">Each model's declared switch distances, by model name.</param>
    /// <param name="screenResolution">How much finer than the authored screen this one is; finer screens keep detail further out.</param>
    /// <param name="fogLod">The detail settings for a view under fog.</param>
    /// <param name="rules">How the game measures and biases a model.</param>
    public ModelLodPolicy(ModelLodSettings settings, IReadOnlyDictionary<string, float[]> distances,
        float screenResolution, ModelLodSettings fogLod, ModelLodRules rules)
    {
        ArgumentNullException.ThrowIfNull(distances);
        _settings = settings;
        _distances = distances;
        _screenResolution = screenResolution;
        FogLod = fogLod;
        _rules = rules;
    }

    /// <summary>The detail settings for a view under fog.</summary>
    public ModelLodSettings FogLod { get; }

    /// <summary>How far the levels reach, as a multiple of their own distances; 1 keeps them as declared.</summary>
    public float Reach { get; set; } = 1f;

    /// <summary>The detail settings for skinned (bone) models, or null where the level declares none.</summary>
    public ModelLodSettings? Skinned { get; init; }

    /// <summary>Whether skinned models have detail settings of their own, so their level can be chosen.</summary>
    public bool HasBoneSettings => Skinned is not null;

    /// <summary>
    /// The level a skinned model named <paramref name="name"/>, standing at <paramref name="position"/>
    /// (metres), is drawn at from <paramref name="camera"/>: 0 for full detail, a higher level from
    /// its <paramref name="triangles"/> (one count a level, level 0 first), or -1 where it is too far
    /// to draw. Without <see cref="Skinned"/> settings it is always 0.
    /// </summary>
    public int SelectBone(string name, MefModel model, int[]? triangles, Vector3d position, in Camera3D camera, float fieldOfView)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(model);
        if (Skinned is not { } skinned)
        {
            return 0;
        }

        // A skinned body turns about the vertical, so its bounding sphere's centre is taken
        // unturned: the offset that matters is its height above the feet.
        Vector3f centre = model.BoundingSphereCentre;
        var middle = new Vector3d(
            position.X + (centre.X / UnitsPerMetre),
            position.Y + (centre.Y / UnitsPerMetre),
            position.Z + (centre.Z / UnitsPerMetre));
        double depth = Vector3d.Distance(middle, camera.Position) * UnitsPerMetre / Math.Max(Reach, 0.01f);
        float lens = MathF.Min(fieldOfView / MathF.Max(_screenResolution, 0.01f), _rules.FieldOfViewCeiling);
        ReadOnlySpan<float> distances = _distances.TryGetValue(name, out float[]? declared) ? declared : [];
        ReadOnlySpan<int> counts = triangles ?? [model.TriangleCount];
        return ModelLodSelector.Select(depth, model.BoundingSphereRadius, 1d, lens, in skinned, counts, distances);
    }

    /// <summary>
    /// The level <paramref name="placement"/>, standing at <paramref name="position"/> (metres),
    /// is drawn at from <paramref name="camera"/> with the projection's <paramref name="fieldOfView"/>
    /// tangent: 0 for full detail, or -1 where it is too far to draw at all.
    /// </summary>
    public int Select(WorldPlacement placement, Vector3d position, in Camera3D camera, float fieldOfView)
    {
        ArgumentNullException.ThrowIfNull(placement);
        DetailLevel[] levels = LevelsOf(placement);
        MefModel model = placement.Model;

        // The model's bounding sphere, placed: its centre turned out of the model's frame.
        Vector3f centre = placement.Orientation.Transposed().Transform(model.BoundingSphereCentre);
        var middle = new Vector3d(
            position.X + (centre.X / UnitsPerMetre),
            position.Y + (centre.Y / UnitsPerMetre),
            position.Z + (centre.Z / UnitsPerMetre));
        double depth = Vector3d.Distance(middle, camera.Position) * UnitsPerMetre / Math.Max(Reach, 0.01f);
        float lens = MathF.Min(fieldOfView / MathF.Max(_screenResolution, 0.01f), _rules.FieldOfViewCeiling);
        ReadOnlySpan<float> distances = _distances.TryGetValue(NameOf(placement), out float[]? declared) ? declared : [];

        if (_rules.RigidByDistance)
        {
            int chosen = ModelLodSelector.SelectByDistance(depth * depth, 1f, lens, _rules.BiasSquared,
                model.BoundingSphereRadius, _settings.Cull, levels.Length, distances);
            return chosen < 0 ? -1 : _rules.Biased(chosen, levels.Length, held: false);
        }

        Span<int> triangles = stackalloc int[levels.Length];
        for (int level = 0; level < levels.Length; level++)
        {
            triangles[level] = levels[level].Triangles;
        }

        return ModelLodSelector.Select(depth, model.BoundingSphereRadius, 1d, lens, in _settings, triangles, distances);
    }

    /// <summary>
    /// <paramref name="displayed"/> drawn at <paramref name="level"/>: the same placement with that
    /// level's model, or null where the pack holds no such level.
    /// </summary>
    public WorldPlacement? Level(WorldPlacement displayed, int level)
    {
        ArgumentNullException.ThrowIfNull(displayed);
        DetailLevel[] levels = LevelsOf(displayed);
        if (level <= 0 || level >= levels.Length)
        {
            return level == 0 ? displayed : null;
        }

        if (!_placements.TryGetValue(displayed, out WorldPlacement?[]? made))
        {
            made = new WorldPlacement?[levels.Length];
            _placements[displayed] = made;
        }

        return made[level] ??= displayed with { Instance = levels[level].Instance, Model = levels[level].Model };
    }

    /// <summary>The levels the pack holds for a placement's model, level 0 being its own.</summary>
    private DetailLevel[] LevelsOf(WorldPlacement placement)
    {
        string name = NameOf(placement);
        if (_levels.TryGetValue((placement.Pack, name), out DetailLevel[]? found))
        {
            return found;
        }

        var levels = new List<DetailLevel> { new(placement.Instance, placement.Model, placement.Model.TriangleCount) };
        int separator = name.LastIndexOf('_');
        if (separator >= 0 && int.TryParse(name.AsSpan(separator + 1), out int first))
        {
            string stem = name[..(separator + 1)];
            for (int next = first + 1; levels.Count < MostLevels; next++)
            {
                if (!placement.Pack.TryGetInstance(stem + next.ToString(System.Globalization.CultureInfo.InvariantCulture), out MtpInstance instance)
                    || !placement.Pack.TryGetModel(instance, out MefModel? model) || model is null)
                {
                    break;
                }

                levels.Add(new DetailLevel(instance, model, model.TriangleCount));
            }
        }

        found = [.. levels];
        _levels[(placement.Pack, name)] = found;
        return found;
    }

    /// <summary>The name of the model a placement places.</summary>
    private static string NameOf(WorldPlacement placement)
    {
        var names = placement.Pack.Pack.ModelNames;
        int index = placement.Instance.Model.Index;
        return (uint)index < (uint)names.Count ? names[index] : placement.Instance.Name;
    }

    private readonly record struct DetailLevel(MtpInstance Instance, MefModel Model, int Triangles);
}
