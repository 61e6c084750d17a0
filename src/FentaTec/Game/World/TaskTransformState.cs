/*
 * Holds one task's transform plus its car, helicopter, plane and rail motion state, and reads or
 * writes the persisted part through a single symmetric exchange routine. Exchange passes each
 * persisted value through the exchange object in a fixed order, and on read also stores any
 * rigid-body motion found in the data. TakeSavedBodyMotion applies that pending motion to
 * whichever retail body is attached, either right after loading or later once a body exists.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using System.Runtime.CompilerServices;

namespace FentaTec.Game.World;

internal sealed class TaskTransformState : IExchangedState, ISavedState
{
    /// <summary>
    /// Current, previous and origin position all start equal, as do the three orientations.
    /// GroundRestOffset starts as NaN, so every comparison against it is false until it is
    /// assigned.
    /// </summary>
    public TaskTransformState(Vector3d position, Matrix3f orientation)
    {
        Position = position;
        PreviousPosition = position;
        OriginPosition = position;
        Orientation = orientation;
        PreviousOrientation = orientation;
        AuthoredOrientation = orientation;
        LastSimulationOrder = int.MinValue;
        CarMotion = new();
        GroundRestOffset = double.NaN;
    }

    /// <summary>
    /// Reading and writing share this one call sequence. Each exchange call takes the current value
    /// and returns the value to keep, so the order of calls is the data layout, and reordering or
    /// inserting a call misaligns every later field.
    /// </summary>
    void IExchangedState.Exchange(StateExchange exchange)
    {
        Position = exchange.Position(Position);
        PreviousPosition = exchange.Position(PreviousPosition);
        Orientation = exchange.Frame(Orientation);
        PreviousOrientation = exchange.Frame(PreviousOrientation);
        Euler = exchange.Vector(Euler);
        Speed = exchange.Real(Speed);
        IsDynamic = exchange.Bool(IsDynamic);
        TrackPosition = exchange.Real(TrackPosition);
        PreviousTrackPosition = exchange.Real(PreviousTrackPosition);
        Thrust = exchange.Real(Thrust);
        TargetThrust = exchange.Real(TargetThrust);
        OriginalThrust = exchange.Real(OriginalThrust);
        ThrustStep = exchange.Real(ThrustStep);
        MaxSpeed = exchange.Real(MaxSpeed);
        Control = exchange.Vector(Control);
        Steering = exchange.Real(Steering);
        TargetSteering = exchange.Real(TargetSteering);
        ParkingBrake = exchange.Bool(ParkingBrake);
        VehicleGateReleased = exchange.Bool(VehicleGateReleased);
        Heading = exchange.Real(Heading);
        Velocity = exchange.Position(Velocity);
        GroundContact = exchange.Bool(GroundContact);
        CollisionEnabled = exchange.Bool(CollisionEnabled);
        TerminalLandingOnTerrain = exchange.Bool(TerminalLandingOnTerrain);
        TerminalLandingLatched = exchange.Bool(TerminalLandingLatched);
        TerminalLandingTarget = exchange.Position(TerminalLandingTarget);
        TerminalLandingPosition = exchange.Position(TerminalLandingPosition);
        RotorPhase = exchange.Real(RotorPhase);
        RotorPhaseTick = exchange.Int(RotorPhaseTick);
        AngularMomentum = exchange.Vector(AngularMomentum);
        PhysicsTicks = exchange.Int(PhysicsTicks);
        // A pending SavedBodyMotion wins over the live body's motion, so motion that was loaded
        // but not yet applied is written back out unchanged.
        RetailRigidBody.Motion? savedBodyMotion = SavedBodyMotion ?? Body?.CurrentMotion;
        // The presence flag goes first, and all five motion fields follow it in every case, so the
        // layout stays fixed whether or not a body exists.
        bool hasBodyMotion = exchange.Bool(savedBodyMotion.HasValue);
        RetailRigidBody.Motion motion = savedBodyMotion.GetValueOrDefault();
        // With no motion, default field values are written, but the orientation is forced to
        // identity instead of the default matrix.
        motion = new(
            exchange.Position(motion.Position),
            exchange.Frame(hasBodyMotion ? motion.Orientation : Matrix3f.Identity),
            exchange.Vector(motion.Velocity),
            exchange.Vector(motion.Momentum),
            exchange.Vector(motion.Spin));
        if (exchange.IsReading)
        {
            // Each read bumps DynamicRevision, including reads that carry no body motion.
            DynamicRevision++;
            SavedBodyMotion = hasBodyMotion
                ? motion
                : null;
            // Without saved motion, all three retail bodies are detached, so Body becomes null and
            // the TakeSavedBodyMotion call below returns false.
            if (!hasBodyMotion)
            {
                RetailBody = null;
                RetailHeli = null;
                RetailPlane = null;
            }
            // If a body is still attached, the motion applies now; otherwise it stays pending in
            // SavedBodyMotion.
            TakeSavedBodyMotion();
        }
    }

    /// <summary>
    /// Picks the car body first, then the helicopter, then the plane, so only one is used even if
    /// several are set.
    /// </summary>
    public RetailRigidBody? Body => RetailBody ?? (RetailRigidBody?)RetailHeli ?? RetailPlane;

    public RetailRigidBody.Motion? SavedBodyMotion { get; set; }

    /// <summary>
    /// Returns false and leaves the pending motion untouched when either the motion or the body is
    /// missing. The motion is cleared before it is restored, so it is applied at most once.
    /// </summary>
    public bool TakeSavedBodyMotion()
    {
        if (SavedBodyMotion is not { } motion || Body is not { } body)
            return false;

        SavedBodyMotion = null;
        body.RestoreMotion(ref motion);
        // Thrust and TargetThrust are shared: they become throttle on a car, collective on a
        // helicopter and thrust on a plane. Only cars also receive steering and the handbrake.
        switch (body)
        {
            case RetailCarBody car:
                car.Steering = Steering;
                car.SteeringTarget = TargetSteering;
                car.Throttle = Thrust;
                car.ThrottleTarget = TargetThrust;
                car.Handbrake = ParkingBrake;
                break;

            case RetailHeliBody heli:
                heli.Collective = Thrust;
                heli.CollectiveTarget = TargetThrust;
                break;

            case RetailPlaneBody plane:
                plane.Thrust = Thrust;
                plane.ThrustTarget = TargetThrust;
                break;
        }

        return true;
    }

    public Vector3d Position { get; set; }
    public Vector3d PreviousPosition { get; set; }
    /// <summary>
    /// OriginPosition and AuthoredOrientation are get-only, so they keep the constructor's values
    /// and are not exchanged.
    /// </summary>
    public Vector3d OriginPosition { get; }
    public Matrix3f Orientation { get; set; }
    public Matrix3f PreviousOrientation { get; set; }
    public Matrix3f AuthoredOrientation { get; }
    public Vector3f Euler { get; set; }
    public float Speed { get; set; }
    public bool IsDynamic { get; set; }
    public RailroadConsist? Consist { get; set; }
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
    /// TrainRoot, Consist, ConsistIndex and the physics definitions are not exchanged, so a read
    /// leaves whatever values they already had.
    /// </summary>
    public TaskTransformState? TrainRoot { get; set; }

    public int ConsistIndex { get; set; }
    public Vector3f Control { get; set; }
    public float Steering { get; set; }
    public float TargetSteering { get; set; }
    public bool ParkingBrake { get; set; }
    public CarPhysicsDefinition? CarPhysics { get; set; }
    public RetailCarBody? RetailBody { get; set; }
    /// <summary>
    /// RetailResetPending is not part of Exchange.
    /// </summary>
    public bool RetailResetPending { get; set; }
    public RetailHeliBody? RetailHeli { get; set; }
    public RetailPlaneBody? RetailPlane { get; set; }
    public CarMotionState CarMotion { get; }
    public PlanePhysicsDefinition? PlanePhysics { get; set; }
    public GameTask? VehicleLatchedObstacle { get; set; }
    public bool VehicleGateReleased { get; set; }
    public float Heading { get; set; }
    public Vector3d Velocity { get; set; }
    public HelicopterPhysicsDefinition? HelicopterPhysics { get; set; }
    public double GroundRestOffset { get; set; }
    public bool GroundContact { get; set; }
    /// <summary>
    /// The logged flags are not exchanged, so they keep their values across a read.
    /// </summary>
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
    /// <summary>
    /// The rotor coefficient and the queued rotor force and torque are not exchanged, unlike
    /// RotorPhase and RotorPhaseTick.
    /// </summary>
    public float RotorAxialCoefficient { get; set; }
    public Vector3f QueuedRotorForce { get; set; }
    public Vector3f QueuedRotorTorque { get; set; }
}
