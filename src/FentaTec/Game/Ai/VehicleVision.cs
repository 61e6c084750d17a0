namespace FentaTec.Game.Ai;

using FentaTec.Core.Numerics;

/// <summary>
/// The sweeping sight sense of a parked vehicle that carries a gun mount.
/// </summary>
/// <remarks>
/// The sense only runs while the gun can fire; on its staggered ticks it
/// sweeps a detection slot against the target, and drops the slot when there
/// is no target.
/// </remarks>
public sealed class VehicleVision
{
    /// <summary>The eye's height over its feet, in driver units.</summary>
    public const double CarEyeHeightUnits = 8192d;

    private AiDetectionSchedule _schedule;
    private bool _canFire;
    private readonly AiDetectionSlot _slot = new();

    public VehicleVision(int phase)
    {
        // Masking with 3 keeps any phase, including a negative one, in 0-3.
        _schedule = new AiDetectionSchedule(phase & 3, coneInterval: 1, rayInterval: 2);
    }

    /// <summary>Which of the four staggered ticks this vehicle's sweep lands on, 0-3.</summary>
    public int Phase => _schedule.Phase;

    /// <summary>
    /// Whether the gun could fire on the last tick. When it is off the sweep
    /// does not run.
    /// </summary>
    public bool CanFire => _canFire;

    /// <summary>Whether the last sweep left the slot registered and seeing its target.</summary>
    public bool Sees => _canFire && _slot.IsRegistered && _slot.IsVisible;

    /// <summary>One aiming tick.</summary>
    /// <param name="tick">The session tick, for the slot's register timestamp.</param>
    /// <param name="canFire">Whether the gun can fire, re-read this tick.</param>
    /// <param name="eye">The vehicle's eye.</param>
    /// <param name="target">
    /// The target, re-taken each time the sense runs. <see langword="null"/>
    /// when there is nobody, at which point the slot is dropped.
    /// </param>
    /// <param name="lineOfSight">Whether a point can be seen past walls and actors.</param>
    /// <param name="nextPhase">The shared draw for a re-stagger.</param>
    public void Tick(
        int tick,
        bool canFire,
        in AiEyeSnapshot eye,
        Vector3d? target,
        Func<Vector3d, bool> lineOfSight,
        Func<int> nextPhase)
    {
        ArgumentNullException.ThrowIfNull(lineOfSight);
        ArgumentNullException.ThrowIfNull(nextPhase);

        if (!canFire)
        {
            // The slot is dropped and the stagger redrawn only on the tick firing stops, not on
            // every tick it stays off.
            if (_canFire)
            {
                _slot.Unregister();
                _schedule = new AiDetectionSchedule(nextPhase() & 3, coneInterval: 1, rayInterval: 2);
            }

            _canFire = false;
            return;
        }

        _canFire = true;

        // Off-phase ticks leave the slot as the last sweep left it.
        if (!_schedule.SweepsOn(tick))
        {
            return;
        }

        if (target is not Vector3d point)
        {
            _slot.Unregister();
            return;
        }

        // The register timestamp is kept from the first sweep that saw a target and is not renewed
        // on later sweeps.
        if (!_slot.IsRegistered)
        {
            _slot.Register(tick);
        }

        // A copy is taken because a lambda cannot capture an in parameter.
        var snapshot = eye;
        _schedule.Sweep(
            _slot,
            coneTest: () => snapshot.IsVisible(point),
            rayTest: () => lineOfSight(point),
            distance: (point - snapshot.Position).Length);
    }
}
