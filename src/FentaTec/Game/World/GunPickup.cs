using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using System;


namespace FentaTec.Game.World;

/// <summary>A weapon or supply item lying in the level. The level resets each attempt from the starting code, so its
/// start position is remembered here and restored between attempts.</summary>
public sealed partial class GunPickup {
    private Vector3d _position;
    private Matrix3f _orientation;
    private DroppedGunState? _motion;
    private DroppedGunState? _previousMotion;
    private DroppedGunCollider? _collider;
    private DroppedGunMeshBody? _body;
    private RigidMeshBody? _rigid;
    private RetailGunDrop? _retail;
    private bool _realistic;
    private (Vector3d Position, double Speed)? _impact;
    private Vector3d _drawPosition;
    private Matrix3f _drawOrientation;
    /// <summary>The position restored when the level is retried.</summary>
    private Vector3d _startPosition;
    private Matrix3f _startOrientation;
    private bool _startCollected;

    public bool WalkOverTakes { get; set; } = true;

    public GunPickup(DeclaredTask task, Vector3d position, Matrix3f orientation, WeaponType weapon, AmmoType ammo) {
        Task = task;
        _position = position;
        _orientation = orientation;
        _startPosition = position;
        _startOrientation = orientation;
        Weapon = weapon;
        Ammo = ammo;
    }

    /// <summary>Records the current place and collected state as the one the next mission attempt starts with.</summary>
    public void MarkLevelStart() {
        _startPosition = Position;
        _startOrientation = Orientation;
        _startCollected = IsCollected;
    }

    /// <summary>Returns the item to its recorded start state when the level retries.</summary>
    public void ResetToLevelStart() {
        // All motion and simulation objects are dropped so the next fall builds them afresh from
        // the restored start pose.
        _position = _startPosition;
        _orientation = _startOrientation;
        _motion = null;
        _previousMotion = null;
        _body = null;
        _rigid = null;
        _retail = null;
        _realistic = false;
        _impact = null;
        // The draw pose is set as well, or a dynamic item would be drawn at its last pre-reset
        // pose until Present runs again.
        _drawPosition = _startPosition;
        _drawOrientation = _startOrientation;
        IsCollected = _startCollected;
    }

    /// <summary>Puts the item at rest at the given place.</summary>
    public void Rest(Vector3d position, Matrix3f orientation) {
        // Clearing the motion makes Position and Orientation report the given rest values.
        _motion = null;
        _position = position;
        _orientation = orientation;
    }

    public DeclaredTask Task { get; }
    public Vector3d Position => _motion?.Position ?? _position;
    public Matrix3f Orientation => _motion?.Orientation ?? _orientation;
    /// <summary>
    /// Whether the item was spawned in play - dropped, thrown or left by the dead - rather than
    /// declared by the level: such an item falls, so it is drawn where <see cref="Present"/> puts it
    /// between ticks and gets a collider of its own.
    /// </summary>
    public bool IsDynamic => Task is null;
    /// <summary>Where to put the model this frame.</summary>
    public Vector3d DrawPosition => IsDynamic ? _drawPosition : Position;
    public Matrix3f DrawOrientation => IsDynamic ? _drawOrientation : Orientation;
    public WeaponType Weapon { get; }
    public AmmoType Ammo { get; }
    /// <summary>Whether the player holds it already.</summary>
    public bool IsCollected { get; set; }
    public long Made { get; set; }
    /// <summary>The rounds the item carries, or null when none are given.</summary>
    public int? Rounds { get; set; }
    public object? HeldOffFrom { get; set; }
    public (Vector3d, Matrix3f, Vector3d)? Launch { get; set; }

    /// <summary>Whether the item is falling and not yet at rest.</summary>
    public bool IsMoving => _motion is { IsResting: false };

    /// <summary>Sets the collider used for the item's physics; a realistic fall already under way gets a rigid body
    /// built from it.</summary>
    public void UseCollider(DroppedGunCollider collider) {
        ArgumentNullException.ThrowIfNull(collider);
        _collider = collider;
        // Only a realistic fall already in progress gets the body; otherwise the collider is only
        // stored for later.
        if (_motion is { } motion && _realistic)
            _body = collider.CreateRigidBody(motion.Position, motion.Orientation, motion.Velocity, InitialSpin());
    }

    /// <summary>The mass in kilograms from the weapon's mass in grams, three kilograms when that is not given.</summary>
    public double MassKilograms => Weapon.MassInGrams <= 0 ? 3.0 : Weapon.MassInGrams / 1000.0;

    /// <summary>Starts the item falling from its current place. A realistic fall keeps the given velocity and the
    /// orientation; otherwise the item drops straight, lying flat.</summary>
    public void StartFalling(bool realistic, Vector3d velocity) {
        _realistic = realistic;
        _position = Position;
        _orientation = Orientation;
        _retail = null;
        _rigid = null;
        Matrix3f orientation = realistic ? _orientation : RetailGunDrop.LyingOrientation(_orientation);
        // A non-realistic drop starts with zero velocity whatever velocity is passed in.
        _motion = new DroppedGunState(_position, orientation, realistic ? velocity : default, false);
        // Previous and current start out equal, so the first Present draws the start pose and does
        // not interpolate from a stale state.
        _previousMotion = _motion;
        _drawPosition = _position;
        _drawOrientation = orientation;
    }

    /// <summary>Advances the fall by one physics tick.</summary>
    public void Tick(RagdollWorld world) {
        // A resting item still copies its state into the previous slot, so interpolation in
        // Present stops moving it between frames.
        if (_motion is { IsResting: true } resting) {
            _previousMotion = resting;
            return;
        }

        if (_motion is { IsResting: false } moving) {
            _previousMotion = moving;
            if (!_realistic) {
                // The non-realistic drop measures the rest height once, on the first moving tick,
                // and falls straight down to it.
                _retail ??= new(moving.Position, RetailGunDrop.RestHeightBelow(moving.Position, world.Trace ?? world.Cast));
                // The speed is read before Tick so the impact records the speed at which the item
                // landed, not the speed after stopping.
                double fallSpeed = _retail.FallSpeed;
                if (_retail.Tick()) _impact = (_retail.Position, Math.Abs(fallSpeed));
                _motion = new DroppedGunState(_retail.Position, moving.Orientation, default, _retail.IsResting);
                return;
            }
            // The rigid mesh body takes precedence when triangles and a hull exist; it is built on
            // the first tick with half the initial spin.
            if (world.Triangles is { } triangles && _collider?.Hull is { } hull) {
                _rigid ??= new RigidMeshBody(hull, MassKilograms, moving.Position, moving.Orientation, moving.Velocity,
                    InitialSpin() * 0.5);
                _rigid.Step(triangles, 4);
                if (_rigid.LastImpactSpeed > 0) _impact = (_rigid.LastImpactPosition, _rigid.LastImpactSpeed);
                _motion = new DroppedGunState(_rigid.Position, _rigid.Orientation, _rigid.Velocity, _rigid.IsAtRest);
            } else if (_body is { } body) {
                body.Step(world, 4);
                _motion = new DroppedGunState(body.Position, body.Orientation, default, body.IsAtRest);
            } else {
                _motion = DroppedGunPhysics.Advance(moving, world, _collider);
            }
        }
    }

    /// <summary>Hands over the landing the last tick recorded, once: true with where and how fast the drop struck,
    /// after which the impact is cleared; false, leaving both untouched, when none is waiting.</summary>
    public bool TryTakeImpact(ref Vector3d position, ref double speed) {
        if (_impact is not { } impact) return false;
        _impact = null;
        position = impact.Position;
        speed = impact.Speed;
        return true;
    }

    /// <summary>Sets the drawn pose between the previous and the current physics state; call once per render frame
    /// after every tick for this frame has run.</summary>
    public void Present(float tickFraction, bool smooth) {
        // Before any fall has started, the pose is built from the resting fields with no velocity,
        // and the previous state falls back to the current one, so the drawn pose equals the rest
        // pose.
        DroppedGunState current = _motion ?? new(_position, _orientation, default, false);
        DroppedGunState previous = _previousMotion ?? current;
        // Without smoothing the alpha is one, so the drawn pose is exactly the latest physics
        // state.
        float alpha = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1f;
        _drawPosition = new(previous.Position.X + (current.Position.X - previous.Position.X) * alpha,
            previous.Position.Y + (current.Position.Y - previous.Position.Y) * alpha,
            previous.Position.Z + (current.Position.Z - previous.Position.Z) * alpha);
        _drawOrientation = Interpolate(previous.Orientation, current.Orientation, alpha);
    }

    /// <summary>A small spin seeded from the weapon and the item's position, so the same drop spins the same way.</summary>
    private Vector3d InitialSpin() {
        // The position is truncated to whole units before hashing, so drops within the same unit
        // cell on X and Y with the same weapon get the same spin.
        uint state = (uint)(Weapon.WeaponId * 747796405)
            ^ (uint)(long)_position.X * 2891336453u ^ (uint)(long)_position.Y * 1181783497u;
        return new(SpinComponent(ref state), SpinComponent(ref state), SpinComponent(ref state));
    }

    /// <summary>
    /// Row one and row three are blended and then re-orthogonalised by cross products, so the
    /// result stays a rotation even where a linear blend of rows would shrink or skew it.
    /// </summary>
    private static Matrix3f Interpolate(Matrix3f from, Matrix3f to, float alpha) {
        Vector3f row1 = (from.Row1 + (to.Row1 - from.Row1) * alpha).Normalized();
        Vector3f row3 = (from.Row3 + (to.Row3 - from.Row3) * alpha);
        Vector3f row2 = Vector3f.Cross(row3, row1).Normalized();
        row3 = Vector3f.Cross(row1, row2);
        return Matrix3f.FromRows(row1, row2, row3);
    }

    /// <summary>
    /// A linear congruential step; bits 8 to 23 of the new state are scaled to a value between
    /// -0.16 and 0.16. For example, 0xFFFF gives (1 - 0.5) * 0.32 = 0.16.
    /// </summary>
    internal static double SpinComponent(ref uint state) {
        state = state * 1664525u + 1013904223u;
        return (((state >> 8) & 0xFFFF) / 65535.0 - 0.5) * 0.32;
    }
}

/// <summary>A dropped weapon hitting something: where, and how fast.</summary>
public readonly record struct GunPickupImpact(GunPickup Pickup, Vector3d Position, double Speed);
