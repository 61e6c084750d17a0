/*
 * Turns a game task into a TaskTransformState and stores it in the shared LevelMotionContext,
 * which other code reads through TaskTransforms. Human soldiers get a yaw-only transform. Declared
 * tasks get position, Euler orientation and, by type name, car, plane or helicopter physics and
 * thrust. Trains are either placed as a new consist root on their railroad path or appended to the
 * consist of an already captured parent train, so a parent train must be captured before its child
 * cars. Attachments are recorded through CutsceneAttachments before the state is remembered.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

internal sealed class CutsceneTransformCapture(
    LevelMotionContext context,
    CutsceneAttachments attachments,
    Func<string, float>? modelLength,
    Func<string, float>? modelPivot)
{
    private readonly LevelMotionContext _context = context;
    private readonly CutsceneAttachments _attachments = attachments;
    /// <summary>
    /// Optional per-model lookups for train car length and pivot; when either is null the value
    /// becomes 0.
    /// </summary>
    private readonly Func<string, float>? _modelLength = modelLength;
    private readonly Func<string, float>? _modelPivot = modelPivot;

    /// <summary>
    /// Each call either remembers one state for the task or returns without storing anything;
    /// calling it again for the same task passes a fresh state to Remember.
    /// </summary>
    internal void Capture(GameTask task)
    {
        // Soldiers only have a heading, so Gamma goes into the third Euler slot with the other two
        // angles at zero; their state is remembered whatever their Id.
        if (task is HumanSoldierTask human)
        {
            Matrix3f humanMatrix = Matrix3f.FromEngineEulerAngles(
                0f,
                0f,
                human.Gamma);
            TaskTransformState humanState = new(human.Position, humanMatrix);
            _context.Remember(task, humanState);
            _attachments.CaptureAttachment(task, humanState);
            return;
        }

        // Tasks that are neither soldiers nor declared tasks get no transform.
        if (task is not DeclaredTask declared)
        {
            return;
        }

        // A missing "Position" falls back to the default vector, the origin.
        Vector3d position = DeclaredTaskValues.Vector(
            declared,
            "Position",
            default);
        Vector3f orientation = DeclaredTaskValues.Vector32(declared, "Orientation");
        Matrix3f transform = Matrix3f.FromEngineEulerAngles(
            orientation.X,
            orientation.Y,
            orientation.Z);
        // Heading mirrors the Z Euler angle, the same slot the soldier branch fills with Gamma.
        TaskTransformState state = new(position, transform)
        {
            Euler = orientation,
            Heading = orientation.Z
        };
        // Car physics are set only when VehiclePhysics exists and knows the model; otherwise the
        // car keeps a plain transform with no thrust fields set. Steering starts straight, and
        // current and target thrust start at the declared "Original thrust".
        if (string.Equals(
                task.Type.Name,
                "Car",
                StringComparison.Ordinal)
            &&
            (_context.VehiclePhysics?.TryGetCar(
                 DeclaredTaskValues.TextOrEmpty(declared, "Model"),
                 out CarPhysicsDefinition carPhysics) ?? false))
        {
            state.CarPhysics = carPhysics;
            state.Steering = 0f;
            state.TargetSteering = 0f;
            state.OriginalThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(
                declared,
                "Original thrust",
                0f);
            state.Thrust = state.OriginalThrust;
            state.TargetThrust = state.OriginalThrust;
        }
        // A plane only gets its physics definition here; no thrust values are read for it.
        if (string.Equals(
                task.Type.Name,
                "Plane",
                StringComparison.Ordinal)
            &&
            (_context.VehiclePhysics?.TryGetPlane(
                 DeclaredTaskValues.TextOrEmpty(declared, "Model"),
                 out PlanePhysicsDefinition planePhysics) ?? false))
        {
            state.PlanePhysics = planePhysics;
        }
        // Length and pivot are clamped to at least 0, so a lookup that returns a negative value
        // acts like one that is missing.
        if (string.Equals(
                task.Type.Name,
                "Train",
                StringComparison.Ordinal))
        {
            float length = Math.Max(
                0f,
                _modelLength?.Invoke(
                    DeclaredTaskValues.TextOrEmpty(declared, "Model"))
                    ?? 0f);
            float pivot = Math.Max(
                0f,
                _modelPivot?.Invoke(
                    DeclaredTaskValues.TextOrEmpty(declared, "Model"))
                    ?? 0f);
            // Child car case: the parent must be a Train that is already remembered and whose
            // state has a TrainRoot with a Consist. The car is appended, placed at the root's
            // current TrackPosition using its index, and returns early, so it skips attachment
            // capture and the Id check.
            if (task.Parent is DeclaredTask parent &&
                string.Equals(
                    parent.Type.Name,
                    "Train",
                    StringComparison.Ordinal) &&
                _context.TaskTransforms.TryGetValue(parent, out TaskTransformState parentState) &&
                parentState.TrainRoot is { Consist: { } parentConsist } parentRoot)
            {
                int appended = parentConsist.Add(declared, length, pivot);
                parentConsist.TryPlace(
                    parentRoot.TrackPosition,
                    appended,
                    out Vector3d worldPosition,
                    out Matrix3f placementTransform);
                TaskTransformState child = new(
                    worldPosition,
                    placementTransform)
                {
                    Consist = parentConsist,
                    TrainRoot = parentRoot,
                    ConsistIndex = appended
                };
                _context.Remember(task, child);
                return;
            }

            // Root case: when the train yields no path, it falls through to the generic state
            // below and gets no consist.
            RailroadPath? path = RailroadPath.FromTrain(declared);
            if (path is not null)
            {
                RailroadConsist consist = new(path);
                int index = consist.Add(declared, length, pivot);
                consist.TryPlace(
                    path.InitialPosition,
                    index,
                    out Vector3d root,
                    out Matrix3f placementTransform);
                // The root starts at the path's initial position, with previous and current track
                // positions equal. All three thrust values come from "Original thrust", and
                // ThrustStep is made non-negative.
                TaskTransformState rootState = new(root, placementTransform)
                {
                    Consist = consist,
                    ConsistIndex = index,
                    TrackPosition = path.InitialPosition,
                    PreviousTrackPosition = path.InitialPosition,
                    Thrust = DeclaredTaskValues.RealStrictIgnoringSpaces(
                        declared,
                        "Original thrust",
                        0f),
                    TargetThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(
                        declared,
                        "Original thrust",
                        0f),
                    OriginalThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(
                        declared,
                        "Original thrust",
                        0f),
                    ThrustStep = MathF.Abs(DeclaredTaskValues.RealStrictIgnoringSpaces(
                        declared,
                        "ThrustStep",
                        0f)),
                    MaxSpeed = DeclaredTaskValues.RealStrictIgnoringSpaces(
                        declared,
                        "MaxSpeed",
                        0f)
                };
                // The root points at itself so that child cars can find the root and its consist
                // through TrainRoot.
                rootState.TrainRoot = rootState;
                _context.Remember(task, rootState);
                return;
            }
        }
            // Helicopter thrust reads the key "Original Thrust" and seeds current, target and
            // original thrust with the same value; physics are set only for a known model.
            if (string.Equals(
                    task.Type.Name,
                    "Heli",
                    StringComparison.Ordinal))
        {
            state.Thrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original Thrust", 0f);
            state.TargetThrust = state.Thrust;
            state.OriginalThrust = state.Thrust;
            string model = DeclaredTaskValues.TextOrEmpty(declared, "Model");
            if (_context.VehiclePhysics?.TryGetHelicopter(model, out HelicopterPhysicsDefinition heliPhysics) ?? false)
                state.HelicopterPhysics = heliPhysics;
            state.CollisionEnabled = DeclaredTaskValues.BoolStrict(declared, "Collision detection");
        }
        // Attachment capture runs before the Id test, so a task with Id -1 is still stored when it
        // has an attachment; otherwise it is dropped.
        bool attached = _attachments.CaptureAttachment(task, state);
        if (task.Id != -1 || attached)
        {
            _context.Remember(
                task,
                state);
        }
    }
}
