using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Engine.Tasks;
using FentaTec.UI.Kit;

namespace FentaTec.Editor;

/// <summary>How a mission task is shown, from what its type implies rather than from a table of every type there is.</summary>
internal static class TaskPresentation
{
    /// <summary>The task's icon, inferred from its type name.</summary>
    public static KitIcon Icon(MissionTask task)
    {
        var type = task.TypeName;

        // The checks run in order and the first match wins, so a type named like "SoldierLight"
        // gets the soldier icon. Names are matched ignoring case.
        return Has(type, "Human") || Has(type, "Soldier") || Has(type, "Player") ? KitIcon.Soldier
             : Has(type, "Light") ? KitIcon.Light
             : Has(type, "Camera") ? KitIcon.Camera
             : Has(type, "Terrain") || Has(type, "HeightMap") ? KitIcon.Grid
             : Has(type, "Graph") || Has(type, "Spline") || Has(type, "Path") ? KitIcon.Route
             : Has(type, "Sound") || Has(type, "Music") || Has(type, "Ambient") ? KitIcon.Mute
             : Has(type, "Container") || type == "QTask" ? KitIcon.Folder
             : Position(task) is not null ? KitIcon.Transform
             : KitIcon.File;
    }

    /// <summary>The task's label, falling back to its type name when it has none.</summary>
    public static string Name(MissionTask task) => task.Label.Length > 0 ? task.Label : task.TypeName;

    /// <summary>Its <c>Position</c> parameter, whose three values are the point the task stands at.</summary>
    public static MissionParameter? Position(MissionTask task)
        => task.FindParameter(ScriptParamType.ObjectPos) ?? task.FindParameter("Position");

    /// <summary>The position in the game's metres, or <see langword="null"/> when the task has none.</summary>
    public static Vector3d? PositionMetres(MissionTask task)
        => Position(task) is { } parameter
        && parameter.TryGetNumbers(out var values)
        && values.Length == 3
            ? new Vector3d(WorldUnits.ToMetres(values[0]), WorldUnits.ToMetres(values[1]), WorldUnits.ToMetres(values[2]))
            : null;

    /// <summary>
    /// Its <c>Orientation</c> parameter: the one declared as an orientation, or else the parameter named
    /// <c>Orientation</c> when it is declared as <c>ptMatrix</c>.
    /// </summary>
    public static MissionParameter? Orientation(MissionTask task)
        => task.FindParameter(ScriptParamType.Quat32)
            ?? (task.FindParameter("Orientation") is { Declaration.Type: ScriptParamType.Real32x9 } matrix ? matrix : null);

    /// <summary>
    /// Whether the task's pose is a rotation about its up axis. IGI 2 has no parameter that says so: the declaration
    /// is <c>ptMatrix</c>.
    /// </summary>
    public static bool TurnsAboutUpOnly(MissionTask task)
        => Orientation(task) is { Declaration.Type: ScriptParamType.Real32x9 };

    /// <summary>
    /// The task's orientation as a rotation: three Euler angles, or a single angle taken as the third, or the identity
    /// when it has none.
    /// </summary>
    public static Matrix3f OrientationMatrix(MissionTask task)
    {
        if (Orientation(task) is not { } parameter || !parameter.TryGetNumbers(out var values))
        {
            return Matrix3f.Identity;
        }

        return values.Length switch
        {
            3 => Matrix3f.FromEngineEulerAngles((float)values[0], (float)values[1], (float)values[2]),
            1 => Matrix3f.FromEngineEulerAngles(0f, 0f, (float)values[0]),
            _ => Matrix3f.Identity,
        };
    }

    private static bool Has(string type, string part) => type.Contains(part, System.StringComparison.OrdinalIgnoreCase);
}
