using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// The scene builder's trace of where it put things, at debug level under the scene's category:
/// one line per placement, naming the mission, the task, the model and the pose, so a placement
/// that lands wrong can be found in the log. Nothing is formatted unless debug logging is on.
/// </summary>
internal static class WorldSceneDiagnostics
{
    /// <summary>
    /// A placement the builder derived from another task's - an attachment (<c>ATTA</c>) or a
    /// spline segment (<c>SPLINE</c>) - with its position in metres and its orientation.
    /// </summary>
    public static void LogDerivedPlacement(IFentaTecLogger log, LoadedMission mission, DeclaredTask? owner,
        string model, Vector3d position, Matrix3f orientation, string kind)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(mission);
        if (!log.IsEnabled(LogLevel.Debug, WorldScene.LogCategory))
        {
            return;
        }

        log.Debug(WorldScene.LogCategory, string.Create(CultureInfo.InvariantCulture,
            $"{kind} mission={mission.Descriptor.Id} owner={owner?.Name ?? "-"} model={model} at={Format(position)} {Format(orientation)}"));
    }

    /// <summary>
    /// A declared task's own placement: its model (the <paramref name="index"/>-th it yields), its
    /// position in metres and orientation, and how the pose was found - from the task's rail, a
    /// character's stance on the ground, or a security camera's lens on its holder.
    /// </summary>
    public static void LogPlacementVerification(IFentaTecLogger log, LoadedMission mission, DeclaredTask declared,
        string model, Vector3d position, Matrix3f orientation, int index, bool onRail, bool characterPose,
        bool cameraLens)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(declared);
        if (!log.IsEnabled(LogLevel.Debug, WorldScene.LogCategory))
        {
            return;
        }

        string source = onRail ? "rail" : characterPose ? "ground" : cameraLens ? "lens" : "task";
        log.Debug(WorldScene.LogCategory, string.Create(CultureInfo.InvariantCulture,
            $"PLACE mission={mission.Descriptor.Id} task={declared.Name} type={declared.Type.Name} model={model}#{index} from={source} at={Format(position)} {Format(orientation)}"));
    }

    private static string Format(Vector3d value)
        => string.Create(CultureInfo.InvariantCulture, $"({value.X:0.###}, {value.Y:0.###}, {value.Z:0.###})");

    private static string Format(Matrix3f value)
        => string.Create(CultureInfo.InvariantCulture,
            $"[{value.M11:0.###} {value.M12:0.###} {value.M13:0.###} | {value.M21:0.###} {value.M22:0.###} {value.M23:0.###} | {value.M31:0.###} {value.M32:0.###} {value.M33:0.###}]");
}
