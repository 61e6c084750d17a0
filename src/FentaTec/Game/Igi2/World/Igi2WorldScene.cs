using System.Globalization;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The placements of a level's task tree: placed objects, spline segments and train carriages.
/// </summary>
public sealed class Igi2WorldScene
{
    public const string ModelParameter = "Model";
    public const string PositionParameter = "Position";
    public const string OrientationParameter = "Orientation";
    public const string WireType = "Wire";
    public const string RenderGroupParameter = "RenderGroup";
    public const string DestroyedModelParameter = "Destroyed model";

    private Igi2WorldScene(IReadOnlyList<Igi2Placement> placements) => Placements = placements;

    /// <summary>
    /// The placements: the placed objects, the segments of every spline, and a carriage
    /// per train the level carries.
    /// </summary>
    public IReadOnlyList<Igi2Placement> Placements { get; }

    /// <summary>
    /// Builds the scene from a level's root and the objects it places.
    /// </summary>
    /// <param name="levelRoot">The root task, whose children were declared from the level file.</param>
    /// <param name="models">
    /// Loads a local model, or <see langword="null"/>, in which case no train carriages are placed.
    /// </param>
    public static Igi2WorldScene Build(GameTask levelRoot, Func<string, MefModel>? models = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        // Splines are gathered over the whole tree before placements, so a road or train can name
        // a spline declared anywhere, even after it in child order.
        Dictionary<int, Igi2SplineRun> splines = new();
        CollectSplines(levelRoot, splines);
        List<Igi2Placement> placements = new();
        // Placements come in depth-first child order: each task's own placement, then its spline
        // segments, then its train carriages, then its children.
        Collect(levelRoot, placements, splines, models);
        return new Igi2WorldScene(placements);
    }

    /// <summary>
    /// The placements a plain static scene draws — everything except the characters.
    /// </summary>
    public IEnumerable<Igi2Placement> StaticPlacements =>
        Placements.Where(p => !CharacterTypes.Contains(p.TypeName));

    /// <summary>
    /// The resource name a placed model is loaded from.
    /// </summary>
    public static string ModelResourceName(string model)
    {
        ArgumentException.ThrowIfNullOrEmpty(model);
        return string.Create(CultureInfo.InvariantCulture, $"LOCAL:models/{model}.mef");
    }

    public override string ToString() => $"I.G.I. 2 scene, {Placements.Count} placements";

    /// <summary>
    /// Every spline in the tree, keyed by id — a road reads its path from one it names.
    /// </summary>
    private static void CollectSplines(GameTask task, Dictionary<int, Igi2SplineRun> into)
    {
        foreach (GameTask child in task.Children)
        {
            // A spline with id -1 is never stored, so nothing can look it up; a later spline with
            // the same id replaces the earlier one.
            if (string.Equals(child.Type.Name, "SplineObj", StringComparison.Ordinal)
                && child.Id != -1)
            {
                into[child.Id] = Igi2SplineObject.Read(child);
            }

            CollectSplines(child, into);
        }
    }

    private static void Collect(
        GameTask task,
        List<Igi2Placement> into,
        Dictionary<int, Igi2SplineRun> splines,
        Func<string, MefModel>? models)
    {
        foreach (GameTask child in task.Children)
        {
            // A task is read here only if it is a declared task or a placed task; a spline or
            // train that is neither still adds its segments or carriages below.
            if (child is DeclaredTask or IIgi2PlacedTask
                && TryReadPlacement(child, out Igi2Placement placement))
            {
                into.Add(placement);
            }

            // The segments come from the run read in the first pass, looked up by this task's own
            // id.
            if (string.Equals(child.Type.Name, "SplineObj", StringComparison.Ordinal)
                && splines.TryGetValue(child.Id, out Igi2SplineRun spline))
            {
                into.AddRange(spline.Segments);
            }

            // The carriages of a train follow the path of the road it rides.
            if (models is not null
                && child is Igi2TrainTask train
                && !train.IsCarriage
                && splines.TryGetValue(train.RailroadId, out Igi2SplineRun alongRoad))
            {
                into.AddRange(Igi2Train.Carriages(train, alongRoad.Path, models));
            }

            Collect(child, into, splines, models);
        }
    }

    /// <summary>
    /// Reads one task's placement; see <see cref="TryGetParameter"/>.
    /// </summary>
    public static bool TryPlace(GameTask task, out Igi2Placement placement)
    {
        ArgumentNullException.ThrowIfNull(task);
        return TryReadPlacement(task, out placement);
    }

    /// <summary>
    /// The one-based index of the enumerated parameter whose value names the model, or 0.
    /// </summary>
    private static int VariantOf(GameTask task, Igi2PlacementBinding binding, string model)
    {
        IReadOnlyList<string>? enumerated = binding.Enumerated;
        // Without enumerated parameters the variant is 0, which means none, since matches are
        // counted from one.
        if (enumerated is null || enumerated.Count <= 0)
        {
            return 0;
        }

        for (int i = 0; i < enumerated.Count; i++)
        {
            // The match ignores case, and the first matching parameter wins when several name the
            // same model. For example, a Switch whose "Off model" matches the placed model gets 3.
            if (TryGetParameter(task, enumerated[i], out object? value)
                && value is string name
                && string.Equals(name, model, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// The value a task holds under a script parameter's name, read through its placed-task
    /// view when it has one.
    /// </summary>
    internal static bool TryGetParameter(GameTask task, string name, out object? value)
    {
        // A placed task reads through its own view, which by default falls back to the task's
        // script values.
        return task is IIgi2PlacedTask placed
            ? placed.TryGetValue(name, out value)
            : task.TryGetScriptValue(name, out value);
    }

    private static bool TryReadPlacement(GameTask task, out Igi2Placement placement)
    {
        placement = default;

        // Types missing from the table use the default binding with "Model", "Position" and
        // "Orientation".
        Igi2PlacementBinding binding = Bindings.TryGetValue(task.Type.Name, out Igi2PlacementBinding found)
            ? found
            : DefaultBinding;
        // The alternate model is used only when the flag parameter is present and is the boolean
        // true; a missing or non-boolean flag keeps the main model. For a Switch with "Initial on"
        // true, the model read is "On model".
        string modelName =
            binding.AlternateWhen.Length > 0
            && TryGetParameter(task, binding.AlternateWhen, out object? flag)
            && flag is bool isOn
            && isOn
                ? binding.AlternateModel
                : binding.Model;

        // A task with no model name, or a blank one, yields no placement at all.
        if (!TryGetParameter(task, modelName, out object? value) || value is not string name
            || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        Vector3d position;
        Matrix3f? orientation = null;
        IIgi2PlacementGeometry? geometry = null;
        // A wire takes its position, orientation and vertical scale from its start and stop
        // points. If either point is missing or no transform can be made, it falls back to the
        // binding's position like any other type.
        if (string.Equals(task.Type.Name, WireType, StringComparison.Ordinal)
            && task.TryGetScriptValue("Start position", out object? start)
            && start is Vector3d startPosition
            && task.TryGetScriptValue("Stop position", out object? stop)
            && stop is Vector3d stopPosition
            && WireTransform.TryCreate(startPosition, stopPosition, null, out WireTransform transform))
        {
            position = transform.PositionUnits;
            orientation = transform.Orientation;
            geometry = new Igi2WireGeometry(transform.ScaleY);
        }
        else if (!TryGetParameter(task, binding.Position, out object? translation) || translation is not Vector3d anchor)
        {
            return false;
        }
        else
        {
            position = anchor;
        }

        Vector3f angles = default;
        // A full orientation vector takes precedence; a lone gamma is used only when there is no
        // orientation, and becomes the Z angle. With neither, the angles stay zero.
        if (binding.Orientation.Length > 0
            && TryGetParameter(task, binding.Orientation, out object? rotation) && rotation is Vector3f three)
        {
            angles = three;
        }
        else if (binding.Gamma.Length > 0
            && TryGetParameter(task, binding.Gamma, out object? gps) && gps is float gamma)
        {
            angles = new Vector3f(0, 0, gamma);
        }

        // A missing or non-integer render group becomes group 0.
        int group = TryGetParameter(task, "RenderGroup", out object? g) && g is int n ? n : 0;

        string mountedModel = binding.MountedModel.Length > 0
            && TryGetParameter(task, binding.MountedModel, out object? m)
            && m is string carried && !string.IsNullOrWhiteSpace(carried)
                ? carried
                : string.Empty;
        Vector3f turretAngles = angles;
        // Without mount angle parameters, the mounted part shares the holder's angles unchanged. A
        // missing alpha or gamma reads as 0. For example, holder gamma 1.5 with camera gamma 0.25
        // gives a turret Z of 1.75.
        if (mountedModel.Length > 0 && (binding.MountedAlpha.Length > 0 || binding.MountedGamma.Length > 0))
        {
            // The mounted gamma is relative to the holder's own.
            float alpha = TryGetParameter(task, binding.MountedAlpha, out object? aa) && aa is float a ? a : 0;
            float gps = TryGetParameter(task, binding.MountedGamma, out object? gg) && gg is float ga ? ga : 0;
            turretAngles = new Vector3f(alpha, 0, angles.Z + gps);
        }

        string destroyedModel = TryGetParameter(task, DestroyedModelParameter, out object? d)
            && d is string wreck && !string.IsNullOrWhiteSpace(wreck)
                ? wreck
                : string.Empty;
        placement = new Igi2Placement(
            task.Id,
            task.Type.Name,
            name,
            position,
            angles,
            group,
            VariantOf(task, binding, name),
            mountedModel,
            turretAngles,
            orientation,
            geometry,
            destroyedModel,
            binding.MountedOn,
            task.Type.Name == "Switch"
                ? [.. WorldScene.SwitchModelParameters.Select(name =>
                    TryGetParameter(task, name, out object? value) && value is string model ? model : string.Empty)]
                : null);
        return true;
    }

    /// <summary>
    /// The binding of a type the table does not list.
    /// </summary>
    public static Igi2PlacementBinding DefaultBinding { get; } =
        new("Model", "Position", "Orientation", "", "", "", "", "", "");

    /// <summary>
    /// How a world object's placement is written, by the name of its type.
    /// </summary>
    public static IReadOnlyDictionary<string, Igi2PlacementBinding> Bindings { get; } =
        new Dictionary<string, Igi2PlacementBinding>(StringComparer.Ordinal)
        {
            ["Door"] = new("Model", "Position start", "Orientation", "", "", "", "", "", ""),
            ["Switch"] = new(
                "Off model",
                "Position",
                "Orientation",
                "",
                "On model",
                "Initial on",
                "",
                "",
                "",
                ["On model", "On pressed model", "Off model", "Off pressed model", "Destroyed model"]),
            ["SCamera"] = new("Holder Model", "Holder Position", "", "Holder Gamma", "", "", "Camera Model", "Camera Alpha", "Camera Gamma"),
            ["Fence"] = new("Model", "Position", "", "Gamma", "", "", "", "", ""),
            ["StationaryGun"] = new("Holder model", "Position", "Orientation", "", "", "", "", "", ""),
            ["AIStationaryGunHolder"] = new("Holder model", "Position", "Orientation", "", "", "", "Barrel model", "", "", null, "AIStationaryGun"),
            ["Car"] = new("Model", "Position", "Orientation", "", "", "", "Barrel model", "", "", null, "AIStationaryGun"),
            ["Lift"] = new("Model", "Start Position", "Start Orientation", "", "", "", "", "", ""),
            ["SplineObjWaypoint"] = new("Waypoint Model", "Position", "Orientation", "", "", "", "", "", ""),
        };

    /// <summary>
    /// The character types, which <see cref="StaticPlacements"/> leaves out.
    /// </summary>
    public static IReadOnlySet<string> CharacterTypes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "HumanPlayer",
        "HumanSoldier",
        "EditBoneObj",
        "AlarmControl",
    };
}

/// <summary>
/// A task that reads its own placement parameters.
/// </summary>
public interface IIgi2PlacedTask
{
    /// <summary>
    /// One of the task's script parameters, by name.
    /// </summary>
    bool TryGetValue(string name, out object? value)
    {
        // This default read works only when the implementer is a GameTask; otherwise it finds
        // nothing.
        if (this is GameTask task)
        {
            return task.TryGetScriptValue(name, out value);
        }

        value = null;
        return false;
    }
}
