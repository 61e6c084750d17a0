namespace GarnoVik.Game.World;

using System;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Weapons;

/// <summary>
/// One <c>BaseWeapon</c> task instance held by the mission. A dropped gun falls to the floor, either through
/// the gravity drop or through a collision-backed rigid body, and then lies at rest until the player collects it.
/// </summary>
public sealed partial class GunPickup
{
    private readonly Vector3d _position;       // placed position, until the fall settles
    private readonly Matrix3f _orientation;    // placed orientation

    // The dropped gun's motion state of the current and the previous fixed frame.
    private DroppedGunState? _motion;
    private DroppedGunState? _previousMotion;

    // The gravity fall, advanced for non-realistic drops.
    private RetailGunDrop _retail;

    // The collision-backed dynamic body: roll/slide physics and exact landing on the swept triangles.
    private DroppedGunCollider _collider;
    private DroppedGunMeshBody _body;     // over the convex hull
    private RigidMeshBody _rigid;         // over the hull: gravity + restitution + friction

    // The impact a step produced. Non-null after a tick the drop struck something.
    private (Vector3d Position, double Speed)? _impact;

    internal GunPickup(DeclaredTask task, Vector3d position, Matrix3f orientation, WeaponType weapon, AmmoType ammo)
    {
        Task = task;
        _position = position;
        _orientation = orientation;
        Weapon = weapon;
        Ammo = ammo;
    }

    /// <summary>Starts the drop from the placed pose.</summary>
    /// <remarks>
    /// A realistic drop keeps the placed orientation and the given velocity; otherwise the gun starts
    /// lying down with no velocity.
    /// </remarks>
    internal void StartFalling(bool realistic, Vector3d velocity)
    {
        // Recorded before any collider is attached so UseCollider can decide whether to build the
        // mesh body.
        _realistic = realistic;
        _retail = null;
        _rigid = null;
        var orientation = realistic ? _orientation : RetailGunDrop.LyingOrientation(_orientation);
        // Both frames start equal so the first Present draws no motion from a stale pose.
        _motion = new DroppedGunState(_position, orientation, realistic ? velocity : default, false);
        _previousMotion = _motion;
        _drawPosition = _position;
        _drawOrientation = orientation;
    }

    public DeclaredTask Task { get; }

    /// <summary>
    /// Current world position for scene/reach/sound consumers. A dropped gun follows its motion state;
    /// without motion a placed pickup remains at its authored pose.
    /// </summary>
    public Vector3d Position => _motion?.Position ?? _position;

    /// <summary>Current world orientation, with the same motion-state precedence as <see cref="Position"/>.</summary>
    public Matrix3f Orientation => _motion?.Orientation ?? _orientation;

    private Vector3d _drawPosition;
    private Matrix3f _drawOrientation;

    /// <summary>
    /// Currently interpolated presentation pose for a dynamic drop; otherwise the motion pose.
    /// </summary>
    public Vector3d DrawPosition => IsDynamic ? _drawPosition : Position;

    public Matrix3f DrawOrientation => IsDynamic ? _drawOrientation : Orientation;

    public WeaponType Weapon { get; }

    public AmmoType Ammo { get; }

    /// <summary>True once the player walked over it and it was applied.</summary>
    public bool IsCollected { get; internal set; }

    /// <summary>
    /// Switches this pickup onto the collision-backed dynamic body. If a realistic drop has already
    /// started, the body is created at the current pose.
    /// </summary>
    public void UseCollider(DroppedGunCollider collider)
    {
        ArgumentNullException.ThrowIfNull(collider);
        _collider = collider;
        // With no drop started, or a non-realistic drop, only the collider is stored and no body
        // is created here.
        if (_motion is { } motion && _realistic)
        {
            _body = collider.CreateRigidBody(motion.Position, motion.Orientation, motion.Velocity, InitialSpin());
        }
    }

    private bool _realistic;

    /// <summary>
    /// The gun's mass for the body integrals, from the weapon table in grams. A 3 kg fallback covers
    /// tables without the value.
    /// </summary>
    public double MassKilograms => Weapon.MassInGrams > 0 ? Weapon.MassInGrams / 1000.0 : 3.0;

    /// <summary>
    /// One fixed frame of the drop. Resting guns are skipped (nothing to do); a non-realistic drop runs the
    /// gravity fall; a realistic drop runs the rigid body against the level triangles, the mesh body, or
    /// the collider sweep (<see cref="DroppedGunPhysics"/>).
    /// </summary>
    internal void Tick(RagdollWorld world)
    {
        // Copying the current state into the previous one keeps a resting gun from being drawn
        // between two different poses.
        if (_motion is { IsResting: true })
        {
            _previousMotion = _motion;
            return; // at rest on the floor; waiting for the player
        }
        // With no motion state the gun was never dropped and stays at its placed pose.
        if (_motion is not { IsResting: false } motion)
        {
            return;
        }

        // Saved before stepping so Present can blend from the last frame to the new one.
        _previousMotion = motion;
        if (!_realistic)
        {
            // Gravity drop to the floor below the gun.
            if (_retail is null)
            {
                // The rest height is computed once, from the first non-realistic tick's position;
                // a null Trace falls back to Cast.
                _retail = new RetailGunDrop(motion.Position, RetailGunDrop.RestHeightBelow(motion.Position, world.Trace ?? world.Cast));
            }
            // Read before Tick, so the impact speed is the speed the fall had before landing.
            var fallSpeed = _retail.FallSpeed;
            if (_retail.Tick())
            {
                _impact = (_retail.Position, Math.Abs(fallSpeed));
            }
            _motion = new DroppedGunState(_retail.Position, motion.Orientation, default, _retail.IsResting);
            return;
        }
        var triangles = world.Triangles;
        if (triangles is not null && _collider?.Hull is { } hull)
        {
            // The hull rigid body runs against the level triangles, with restitution and friction.
            _rigid ??= new RigidMeshBody(hull, MassKilograms, motion.Position, motion.Orientation, motion.Velocity, InitialSpin() * 0.5);
            // Four substeps per fixed frame.
            _rigid.Step(triangles, 4);
            // An impact is only recorded when the step reports a positive speed, otherwise the
            // previous one is kept.
            if (_rigid.LastImpactSpeed > 0)
            {
                _impact = (_rigid.LastImpactPosition, _rigid.LastImpactSpeed);
            }
            _motion = new DroppedGunState(_rigid.Position, _rigid.Orientation, _rigid.Velocity, _rigid.IsAtRest);
            return;
        }

        // No triangles or no hull: the mesh body, else the collider sweep.
        if (_body is not null)
        {
            _body.Step(world, 4);
            _motion = new DroppedGunState(_body.Position, _body.Orientation, default, _body.IsAtRest);
            return;
        }

        _motion = DroppedGunPhysics.Advance(motion, world, _collider);
    }

    /// <summary>
    /// Interpolates only the presentation endpoints between the previous and the current fixed frame.
    /// This does not run dynamics or state edges.
    /// </summary>
    public void Present(float tickFraction, bool smooth)
    {
        // Without motion the placed pose is used for both ends, so nothing moves.
        var current = _motion ?? new DroppedGunState(_position, _orientation, default, false);
        var previous = _previousMotion ?? current;
        // Without smoothing the current frame is drawn directly; fractions outside 0..1 are
        // clamped, never extrapolated.
        var alpha = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f;
        _drawPosition = new Vector3d(
            previous.Position.X + (current.Position.X - previous.Position.X) * alpha,
            previous.Position.Y + (current.Position.Y - previous.Position.Y) * alpha,
            previous.Position.Z + (current.Position.Z - previous.Position.Z) * alpha);
        _drawOrientation = Interpolate(previous.Orientation, current.Orientation, alpha);
    }

    private static Matrix3f Interpolate(Matrix3f from, Matrix3f to, float alpha)
    {
        // Lerp retains a consistent right-handed basis between sparse rigid-body samples, unlike a row-wise blend.
        var forward = (from.Row1 + (to.Row1 - from.Row1) * alpha).Normalized();
        // Rebuilt from the blended forward and third rows so the basis stays orthogonal after the
        // blend.
        var left = (Vector3f.Cross(from.Row3 + (to.Row3 - from.Row3) * alpha, forward)).Normalized();
        return Matrix3f.FromRows(forward, left, Vector3f.Cross(forward, left));
    }

    internal static double NextJitter(ref uint state)
    {
        // Linear congruential step on the caller's state; the same seed gives the same sequence of
        // jitters.
        state = state * 1664525u + 1013904223u;
        // Sixteen bits map to 0..1, shifted to -0.5..0.5 and scaled by 0.32, so values lie within
        // plus or minus 0.16.
        return (((state >> 8) & 0xFFFF) / 65535.0 - 0.5) * 0.32; // +/-0.16 spread
    }
}
