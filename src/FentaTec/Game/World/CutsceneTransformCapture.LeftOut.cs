/*
 * Builds the starting transform state for a cutscene task and stores it in the shared context.
 * Capture picks a path by task kind. Soldiers take their position and heading angle. Declared
 * trains are placed on a railroad consist. Other declared tasks read Position and Orientation and
 * then pick up car, plane or helicopter physics from the context's catalog. Train parts look up
 * their parent train's state in the context, so the parent must be captured first for a part to
 * join its consist.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

// Captures the initial transform of a task and records it in the cutscene context, together with
// the vehicle physics the catalog holds for the task's model.
internal sealed class CutsceneTransformCapture
{
    /// <summary>
    /// Shared store that Capture writes each state into and reads parent train states back from.
    /// </summary>
    private readonly CutsceneContext _context;
    private readonly CutsceneAttachments _attachments;
    /// <summary>
    /// Optional lookups from model name to length and pivot. A null delegate or a negative result
    /// both count as 0 when a car is added to a consist.
    /// </summary>
    private readonly Func<string, float> _modelLength;
    private readonly Func<string, float> _modelPivot;

    public CutsceneTransformCapture(
        CutsceneContext context,
        CutsceneAttachments attachments,
        Func<string, float> modelLength,
        Func<string, float> modelPivot)
    {
        _context = context;
        _attachments = attachments;
        _modelLength = modelLength;
        _modelPivot = modelPivot;
    }

    /// <summary>
    /// Task kinds other than the two matched below are ignored and leave no state behind.
    /// </summary>
    public void Capture(GameTask task)
    {
        switch (task)
        {
            case HumanSoldierTask human:
                // Only the third Euler angle is set, so a soldier starts upright, turned by Gamma.
                // The soldier is remembered whether or not an attachment is found.
                CutsceneTransformState humanState = new(human.Position, FentaTec.Core.Numerics.Matrix3f.FromEngineEulerAngles(0f, 0f, human.Gamma));
                _context.Remember(task, humanState);
                _attachments.CaptureAttachment(task, humanState);
                break;
            case DeclaredTask declared:
                // Type names are compared exactly and case-sensitively, so a type named "train"
                // takes the generic branch below.
                if (string.Equals(task.Type.Name, "Train", StringComparison.Ordinal))
                {
                    float length = Math.Max(0f, _modelLength?.Invoke(DeclaredTaskValues.TextOrEmpty(declared, "Model")) ?? 0f);
                    float pivot = Math.Max(0f, _modelPivot?.Invoke(DeclaredTaskValues.TextOrEmpty(declared, "Model")) ?? 0f);
                    // A train part whose parent train already has a consist joins that consist
                    // instead of claiming its own path.
                    if (task.Parent is DeclaredTask localHead &&
                        string.Equals(localHead.Type.Name, "Train", StringComparison.Ordinal) &&
                        _context.TaskTransforms.TryGetValue(localHead, out var localHeadState) &&
                        localHeadState.TrainRoot is { Consist: { } sharedConsist } localRoot)
                    {
                        // Add returns the car's slot in the shared consist. TryPlace turns the
                        // head's current track position plus that slot into this car's world
                        // position and orientation.
                        int parentIndex = sharedConsist.Add(declared, length, pivot);
                        sharedConsist.TryPlace(localRoot.TrackPosition, parentIndex, out FentaTec.Core.Numerics.Vector3d parentPosition, out FentaTec.Core.Numerics.Matrix3f parentOrientation);
                        CutsceneTransformState sharedState = new(parentPosition, parentOrientation)
                        {
                            Consist = sharedConsist,
                            TrainRoot = localRoot,
                            ConsistIndex = parentIndex
                        };
                        _context.Remember(task, sharedState);
                        break;
                    }
                    // When no path can be built from the train, nothing is remembered here. The
                    // task falls through to the generic Position and Orientation handling below.
                    RailroadPath path = RailroadPath.FromTrain(declared);
                    if (path != null)
                    {
                        RailroadConsist consist = new(path);
                        int index = consist.Add(declared, length, pivot);
                        consist.TryPlace(path.InitialPosition, index, out var position, out var orientation);
                        // All three thrust values start at the authored Original thrust.
                        // ThrustStep is made non-negative, so -0.5 becomes 0.5.
                        var state = new CutsceneTransformState(position, orientation)
                        {
                            Consist = consist,
                            ConsistIndex = index,
                            TrackPosition = path.InitialPosition,
                            PreviousTrackPosition = path.InitialPosition,
                            Thrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original thrust"),
                            TargetThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original thrust"),
                            OriginalThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original thrust"),
                            ThrustStep = MathF.Abs(DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "ThrustStep")),
                            MaxSpeed = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "MaxSpeed")
                        };
                        // Pointing a head at itself is what lets later parts pass the TrainRoot {
                        // Consist: ... } test above and join this consist instead of building a
                        // second path.
                        state.TrainRoot = state;
                        _context.Remember(task, state);
                        break;
                    }
                }
                Vector3d position2 = DeclaredTaskValues.Vector(declared, "Position");
                Vector3f angles = DeclaredTaskValues.Vector32(declared, "Orientation");
                // Heading keeps the raw Z angle alongside the matrix built from all three angles.
                var transformState = new CutsceneTransformState(position2, FentaTec.Core.Numerics.Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z))
                {
                    Euler = angles,
                    Heading = angles.Z
                };
                // Car physics are copied only when the catalog knows the model.
                if (string.Equals(task.Type.Name, "Car", StringComparison.Ordinal) &&
                    (_context.VehiclePhysics?.TryGetCar(DeclaredTaskValues.TextOrEmpty(declared, "Model"), out var carPhysics) ?? false))
                {
                    // Steering and thrust are set only in this branch. A car whose model is
                    // unknown keeps the new state's default zero thrust.
                    transformState.CarPhysics = carPhysics;
                    transformState.Steering = 0f;
                    transformState.TargetSteering = 0f;
                    transformState.OriginalThrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original thrust");
                    transformState.Thrust = transformState.OriginalThrust;
                    transformState.TargetThrust = transformState.OriginalThrust;
                }
                if (string.Equals(task.Type.Name, "Plane", StringComparison.Ordinal) &&
                    (_context.VehiclePhysics?.TryGetPlane(DeclaredTaskValues.TextOrEmpty(declared, "Model"), out var plane) ?? false))
                {
                    transformState.PlanePhysics = plane;
                }
                if (string.Equals(task.Type.Name, "Heli", StringComparison.Ordinal))
                {
                    // Helicopter thrust and CollisionEnabled are set even when the catalog has no
                    // physics for the model.
                    transformState.Thrust = DeclaredTaskValues.RealStrictIgnoringSpaces(declared, "Original Thrust");
                    transformState.TargetThrust = transformState.Thrust;
                    transformState.OriginalThrust = transformState.Thrust;
                    string modelName = DeclaredTaskValues.TextOrEmpty(declared, "Model");
                    if (_context.VehiclePhysics?.TryGetHelicopter(modelName, out var helicopter) ?? false)
                    {
                        transformState.HelicopterPhysics = helicopter;
                    }
                    transformState.CollisionEnabled = DeclaredTaskValues.BoolStrict(declared, "Collision detection");
                }
                // The attachment is captured before deciding whether to store the state, because
                // its result is part of that decision. A task with Id -1 that is not attached is
                // dropped, and any other task is stored.
                bool attached = _attachments.CaptureAttachment(task, transformState);
                if (task.Id != -1 || attached)
                    _context.Remember(task, transformState);
                break;
        }
    }
}
