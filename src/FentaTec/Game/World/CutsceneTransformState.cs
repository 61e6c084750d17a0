/*
 * Holds one task's motion state while a cutscene runs: current and previous pose, train consist
 * links, thrust and steering targets, vehicle physics definitions, and ground-contact and landing
 * flags.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

internal sealed class CutsceneTransformState
{
    /// <summary>
    /// Current, previous and origin values all start equal, so the first step sees no movement.
    /// OriginPosition and AuthoredOrientation have no setter and keep the captured pose.
    /// </summary>
    public CutsceneTransformState(Vector3d position, Matrix3f orientation)
    {
        Position = position;
        PreviousPosition = position;
        OriginPosition = position;
        Orientation = orientation;
        PreviousOrientation = orientation;
        AuthoredOrientation = orientation;
        // int.MinValue lies below every other int value.
        LastSimulationOrder = int.MinValue;
        // NaN stands for no offset yet. Any comparison with NaN is false, so it has to be tested
        // with double.IsNaN.
        GroundRestOffset = double.NaN;
    }

    public Vector3d Position { get; set; }
    public Vector3d PreviousPosition { get; set; }
    public Vector3d OriginPosition { get; }
    public Matrix3f Orientation { get; set; }
    public Matrix3f PreviousOrientation { get; set; }
    public Matrix3f AuthoredOrientation { get; }
    public Vector3f Euler { get; set; }
    public float Speed { get; set; }
    public bool IsDynamic { get; set; }
    /// <summary>
    /// Several states can share one consist, and ConsistIndex is this task's slot in it.
    /// </summary>
    public RailroadConsist Consist { get; set; }
    public float TrackPosition { get; set; }
    public float PreviousTrackPosition { get; set; }
    public int DynamicRevision { get; set; }
    public int LastSimulationOrder { get; set; }
    public float Thrust { get; set; }
    public float TargetThrust { get; set; }
    public float OriginalThrust { get; set; }
    public float ThrustStep { get; set; }
    public float MaxSpeed { get; set; }
    /// <summary>
    /// A train head refers to itself here, and each joined part refers to its head's state.
    /// </summary>
    public CutsceneTransformState TrainRoot { get; set; }
    public int ConsistIndex { get; set; }
    public Vector3f Control { get; set; }
    public float Steering { get; set; }
    public float TargetSteering { get; set; }
    public bool ParkingBrake { get; set; }
    /// <summary>
    /// Null when the catalog had no entry for the model.
    /// </summary>
    public CarPhysicsDefinition? CarPhysics { get; set; }
    public RetailCarBody RetailBody { get; set; }
    public bool RetailResetPending { get; set; }
    public RetailHeliBody RetailHeli { get; set; }
    public RetailPlaneBody RetailPlane { get; set; }

    /// <summary>
    /// Created together with the state and never replaced, since it has no setter.
    /// </summary>
    public CarMotionState CarMotion { get; } = new();
    public PlanePhysicsDefinition? PlanePhysics { get; set; }
    public FentaTec.Engine.Tasks.GameTask VehicleLatchedObstacle { get; set; }
    public bool VehicleGateReleased { get; set; }
    public float Heading { get; set; }
    public Vector3d Velocity { get; set; }
    public HelicopterPhysicsDefinition? HelicopterPhysics { get; set; }
    public double GroundRestOffset { get; set; }
    public bool GroundContact { get; set; }
    public bool GroundContactEventLogged { get; set; }
    public bool GroundContactLogged { get; set; }
    public bool CollisionEnabled { get; set; }
    public bool TerminalLandingOnTerrain { get; set; }
    public bool TerminalLandingLatched { get; set; }
    public bool TerminalLandingEventLogged { get; set; }
    public Vector3d? TerminalLandingTarget { get; set; }
    public Vector3d TerminalLandingPosition { get; set; }
    public float RotorPhase { get; set; }
    public int RotorPhaseTick { get; set; }
    public Vector3f AngularMomentum { get; set; }
    public int PhysicsTicks { get; set; }
    public float RotorAxialCoefficient { get; set; }
    public Vector3f QueuedRotorForce { get; set; }
    public Vector3f QueuedRotorTorque { get; set; }
}
