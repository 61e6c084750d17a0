namespace FentaTec.Game.World;

/// <summary>
/// Per-tick kinematic state the free-roaming road-vehicle integrator advances: the
/// translational velocity carried across ticks, the in-place yaw rate that turns the hull, and
/// the wheel-rotation state that keeps the wheels turning with the vehicle's travel.
///
/// A plain mutable class: the integrator mutates it once per tick, and the renderer reads it
/// afterwards.
/// </summary>
public sealed class CarMotionState
{
    /// <summary>
    /// World-plane velocity in game units per tick. Zero at construction, so a freshly spawned
    /// vehicle sits still until the first integration tick gives it a reason to move.
    /// </summary>
    public FentaTec.Core.Numerics.Vector3d Velocity { get; set; }

    /// <summary>
    /// In-place yaw rate in radians per tick. This is the angular velocity the integrator turns
    /// the hull by; the previous tick's residue carries over after damping.
    /// </summary>
    public double YawRate { get; set; }

    /// <summary>
    /// Accumulated single-wheel roll phase in radians, reduced each tick by
    /// <see cref="WheelSpinRate"/>.
    /// </summary>
    public double WheelRoll { get; set; }

    /// <summary>Steering angle of the drawn front wheels, in radians.</summary>
    public double WheelSteer { get; set; }

    /// <summary>
    /// Wheel spin per tick in radians, derived from the distance the vehicle actually travelled
    /// rather than from the raw throttle command. Zeroed while the handbrake is held. Exposed
    /// publicly so the integrator in <see cref="CarDynamics"/> and the renderer can both see it.
    /// </summary>
    public double WheelSpinRate { get; set; }

    /// <summary>
    /// Vertical settling rate from the suspension contacts, in game units per tick and positive
    /// upward. It decays by the same 0.97 velocity retention as horizontal motion.
    /// </summary>
    public double RiseRate { get; set; }

    /// <summary>
    /// Per-wheel roll phases, spin rates, and suspension lifts for component-backed multi-wheel
    /// vehicles, for up to sixteen wheels.
    /// </summary>
    public double[] WheelRolls { get; } = new double[16];
    /// <summary>
    /// Indexed by wheel position, matching WheelRolls; the component animation writes at most the
    /// first sixteen.
    /// </summary>
    public double[] WheelSpinRates { get; } = new double[16];
    /// <summary>
    /// Per-wheel lift is copied from the body each tick, not integrated here.
    /// </summary>
    public double[] WheelLifts { get; } = new double[16];

    /// <summary>True once the per-wheel arrays have been filled by the component form.</summary>
    public bool HasWheelStates { get; set; }

    /// <summary>
    /// Clears every persisted simulation quantity. Called when a vehicle is re-armed on a fresh
    /// run so a new mission does not inherit the previous one's speed, slide, or spin.
    /// </summary>
    public void Reset()
    {
        // Every field is cleared, including the per-wheel arrays, so a re-armed vehicle starts at
        // rest.
        Velocity = default;
        YawRate = 0d;
        WheelRoll = 0d;
        WheelSteer = 0d;
        WheelSpinRate = 0d;
        RiseRate = 0d;
        Array.Clear(WheelRolls);
        Array.Clear(WheelSpinRates);
        Array.Clear(WheelLifts);
        // Cleared with the arrays so readers fall back to the single-wheel state until the
        // component form fills them again.
        HasWheelStates = false;
    }
}
