using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// One flying panel: its corners made rigid, driven ballistically and bounced off what it lands on.
/// </summary>
public sealed partial class DebrisBody
{
    public const double Gravity = 44.600887;
    private const int Passes = 6;
    private const double Restitution = 0.22;
    /// <summary>Horizontal slide lost at a landing.</summary>
    private const double Friction = 0.75;
    /// <summary>Below this normal speed a landing does not bounce again.</summary>
    private const double BounceThreshold = 120.0;
    /// <summary>At this speed, sustained for a moment, the panel comes to rest.</summary>
    private const double SleepSpeed = 18.0;
    private const double SleepSpin = 0.008;
    private const int SleepTicks = 8;

    private readonly FentaTec.Core.Numerics.Vector3d[] _corners;
    private readonly FentaTec.Core.Numerics.Vector3d _inverseInertia;
    private readonly double _radius;
    private readonly double _handedness;
    private int _quietTicks;
    private bool _groundRead;
    private bool _hasGround;
    private FentaTec.Core.Numerics.Vector3d _groundReadAt;
    private FentaTec.Core.Numerics.Vector3d _groundPoint;

    // The orientation that is integrated: columns are the body's axes in world space, and it is
    // re-orthonormalised by hand at every turn (a drifting matrix is a stretching panel).
    private FentaTec.Core.Numerics.Vector3d _ex = new FentaTec.Core.Numerics.Vector3d(1, 0, 0);
    private FentaTec.Core.Numerics.Vector3d _ey = new FentaTec.Core.Numerics.Vector3d(0, 1, 0);
    private FentaTec.Core.Numerics.Vector3d _ez = new FentaTec.Core.Numerics.Vector3d(0, 0, 1);
    private FentaTec.Core.Numerics.Vector3d _groundNormal = FentaTec.Core.Numerics.Vector3d.UnitZ;

    public DebrisBody(
        IReadOnlyList<FentaTec.Core.Numerics.Vector3f> corners, FentaTec.Core.Numerics.Vector3d position, FentaTec.Core.Numerics.Matrix3f orientation,
        FentaTec.Core.Numerics.Vector3d velocity, FentaTec.Core.Numerics.Vector3d spin)
    {
        ArgumentNullException.ThrowIfNull(corners);
        // Corners are held in double in the body's local frame.
        _corners = new FentaTec.Core.Numerics.Vector3d[corners.Count];
        // lo and hi start at the extremes. With no corners the extent comes out negative, which
        // the floors below then replace.
        var lo = new FentaTec.Core.Numerics.Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
        var hi = new FentaTec.Core.Numerics.Vector3d(double.MinValue, double.MinValue, double.MinValue);
        double radius = 0.0;
        for (int i = 0; i < corners.Count; i++)
        {
            var c = new FentaTec.Core.Numerics.Vector3d(corners[i].X, corners[i].Y, (double)corners[i].Z);
            _corners[i] = c;
            lo = new FentaTec.Core.Numerics.Vector3d(Math.Min(lo.X, c.X), Math.Min(lo.Y, c.Y), Math.Min(lo.Z, c.Z));
            hi = new FentaTec.Core.Numerics.Vector3d(Math.Max(hi.X, c.X), Math.Max(hi.Y, c.Y), Math.Max(hi.Z, c.Z));
            radius = Math.Max(radius, c.Length);
        }
        var extent = hi - lo;
        // A flat panel has no size along its own normal; a floor on each extent stops its inertia degenerating.
        double ex = Math.Max(extent.X, BounceThreshold), ey = Math.Max(extent.Y, BounceThreshold), ez = Math.Max(extent.Z, BounceThreshold);
        _inverseInertia = new FentaTec.Core.Numerics.Vector3d(
            12.0 / (ey * ey + ez * ez), 12.0 / (ex * ex + ez * ez), 12.0 / (ex * ex + ey * ey));
        // The radius is floored at 60 units, even for tiny or empty corner sets.
        _radius = Math.Max(radius, 60.0);

        Position = position;
        PreviousPosition = position;
        // The matrix columns become the body axes, matching the layout the Orientation property
        // rebuilds.
        _ex = new FentaTec.Core.Numerics.Vector3d(orientation.M11, orientation.M21, orientation.M31);
        _ey = new FentaTec.Core.Numerics.Vector3d(orientation.M12, orientation.M22, orientation.M32);
        _ez = new FentaTec.Core.Numerics.Vector3d(orientation.M13, orientation.M23, orientation.M33);
        // Whether the matrix is a reflection is read once at birth and kept thereafter.
        _handedness = FentaTec.Core.Numerics.Vector3d.Dot(FentaTec.Core.Numerics.Vector3d.Cross(_ex, _ey), _ez) < 0.0 ? -1.0 : 1.0;
        // The previous pose starts equal to the current one, so the first blended frame does not
        // jump.
        PreviousOrientation = Orientation;
        Velocity = velocity;
        Spin = spin;
    }

    public FentaTec.Core.Numerics.Vector3d Position { get; private set; }
    public FentaTec.Core.Numerics.Vector3d PreviousPosition { get; private set; }
    public FentaTec.Core.Numerics.Matrix3f PreviousOrientation { get; private set; }
    public FentaTec.Core.Numerics.Vector3d Velocity { get; private set; }
    public FentaTec.Core.Numerics.Vector3d Spin { get; private set; }
    public bool IsAtRest { get; private set; }

    /// <summary>Ticks left in which the panel is held.</summary>
    public int HeldTicks { get; private set; }
    /// <summary>
    /// Any nonzero count holds the panel, a negative count included.
    /// </summary>
    public bool IsHeld => HeldTicks != 0;

    public double LandingSpeed { get; private set; }

    public void Hold(int ticks) => HeldTicks = ticks;

    /// <summary>The panel's bounding radius about its centre, never under 60 units.</summary>
    public double Radius => _radius;
    public FentaTec.Core.Numerics.Matrix3f Orientation => new FentaTec.Core.Numerics.Matrix3f(
        (float)_ex.X, (float)_ey.X, (float)_ez.X,
        (float)_ex.Y, (float)_ey.Y, (float)_ez.Y,
        (float)_ex.Z, (float)_ey.Z, (float)_ez.Z);

    /// <summary>
    /// Advances the panel one tick in <paramref name="substeps"/> equal parts: gravity, flight and
    /// turn, then up to <see cref="Passes"/> rounds of pushing its deepest corner back out of the
    /// ground beneath it with a bounce, or a dead landing below <see cref="BounceThreshold"/>, and
    /// <see cref="Friction"/> across the surface. Held panels stay put while their hold runs down;
    /// a panel that stays slow for <see cref="SleepTicks"/> ticks comes to rest.
    /// </summary>
    internal void Step(DebrisCollision collision, int substeps)
    {
        ArgumentNullException.ThrowIfNull(collision);
        PreviousPosition = Position;
        PreviousOrientation = Orientation;
        LandingSpeed = 0.0;
        if (IsAtRest)
            return;

        if (HeldTicks != 0)
        {
            // A positive hold runs down; a negative one holds until released.
            if (HeldTicks > 0)
                HeldTicks--;
            return;
        }

        int steps = Math.Max(substeps, 1);
        double dt = 1.0 / steps;
        bool touched = false;
        for (int step = 0; step < steps; step++)
        {
            Velocity += new FentaTec.Core.Numerics.Vector3d(0.0, 0.0, -Gravity * dt);
            Position += Velocity * dt;
            Turn(Spin * dt);
            touched |= Collide(collision, dt);
        }

        // Slow, barely turning and on the ground for long enough: the panel settles for good.
        bool quiet = touched && Velocity.Length < SleepSpeed && Spin.Length < SleepSpin;
        _quietTicks = quiet ? _quietTicks + 1 : 0;
        if (_quietTicks >= SleepTicks)
        {
            IsAtRest = true;
            Velocity = default;
            Spin = default;
        }
    }

    /// <summary>Resolves the corners against the ground under the panel; true when any touched it.</summary>
    private bool Collide(DebrisCollision collision, double dt)
    {
        // The ground is read once under the panel and kept as a plane until the panel has moved
        // further than its own radius from where it was read.
        var flat = new FentaTec.Core.Numerics.Vector3d(Position.X - _groundReadAt.X, Position.Y - _groundReadAt.Y, 0.0);
        if (!_groundRead || flat.Length > _radius)
        {
            _groundRead = true;
            _groundReadAt = Position;
            // Where nothing stands beneath, the collision's floor serves as the ground.
            collision.TryGround(Position, out _groundPoint, out _groundNormal);
            _hasGround = true;
        }

        if (!_hasGround)
            return false;

        bool touched = false;
        for (int pass = 0; pass < Passes; pass++)
        {
            // The deepest corner below the plane is resolved first.
            double deepest = 0.0;
            FentaTec.Core.Numerics.Vector3d arm = default;
            foreach (var corner in _corners)
            {
                var world = ToWorld(corner);
                double depth = FentaTec.Core.Numerics.Vector3d.Dot(_groundPoint - (Position + world), _groundNormal);
                if (depth > deepest)
                {
                    deepest = depth;
                    arm = world;
                }
            }

            if (deepest <= 0.0)
                break;

            touched = true;
            Position += _groundNormal * deepest;
            var contact = Velocity + FentaTec.Core.Numerics.Vector3d.Cross(Spin, arm);
            double normalSpeed = FentaTec.Core.Numerics.Vector3d.Dot(contact, _groundNormal);
            if (normalSpeed >= 0.0)
                continue;

            LandingSpeed = Math.Max(LandingSpeed, -normalSpeed);
            // A slow landing does not bounce again; a fast one keeps Restitution of its speed.
            double bounce = -normalSpeed > BounceThreshold * dt ? Restitution : 0.0;
            var angular = FentaTec.Core.Numerics.Vector3d.Cross(ApplyInverseInertia(FentaTec.Core.Numerics.Vector3d.Cross(arm, _groundNormal)), arm);
            double effective = 1.0 + FentaTec.Core.Numerics.Vector3d.Dot(angular, _groundNormal);
            double push = -(1.0 + bounce) * normalSpeed / effective;
            Apply(arm, _groundNormal * push);

            // The slide along the surface loses Friction of itself at the landing.
            var slide = contact - (_groundNormal * normalSpeed);
            Apply(arm, slide * (-Friction / effective));
        }

        return touched;
    }

    /// <summary>A world-space torque turned into the change of spin it makes, through the panel's inertia.</summary>
    private FentaTec.Core.Numerics.Vector3d ApplyInverseInertia(FentaTec.Core.Numerics.Vector3d torque)
    {
        var local = ToLocal(torque);
        return ToWorld(new FentaTec.Core.Numerics.Vector3d(
            local.X * _inverseInertia.X, local.Y * _inverseInertia.Y, local.Z * _inverseInertia.Z));
    }

    private FentaTec.Core.Numerics.Vector3d ToWorld(FentaTec.Core.Numerics.Vector3d local)
        => _ex * local.X + _ey * local.Y + _ez * local.Z;

    private FentaTec.Core.Numerics.Vector3d ToLocal(FentaTec.Core.Numerics.Vector3d world)
        => new FentaTec.Core.Numerics.Vector3d(
            FentaTec.Core.Numerics.Vector3d.Dot(world, _ex), FentaTec.Core.Numerics.Vector3d.Dot(world, _ey), FentaTec.Core.Numerics.Vector3d.Dot(world, _ez));

    private void Apply(FentaTec.Core.Numerics.Vector3d arm, FentaTec.Core.Numerics.Vector3d impulse)
    {
        Velocity += impulse;
        // The impulse goes straight into velocity, so mass is taken as 1. Spin changes by the arm
        // crossed with the impulse, passed through the inverse inertia.
        Spin += ApplyInverseInertia(FentaTec.Core.Numerics.Vector3d.Cross(arm, impulse));
    }

    private void Turn(FentaTec.Core.Numerics.Vector3d rotation)
    {
        double angle = rotation.Length;
        // Near-zero turns are skipped so that the normalisation below never divides by about zero.
        if (angle < 1e-9)
            return;
        rotation /= angle;
        _ex = Rotate(_ex, rotation, angle);
        _ey = Rotate(_ey, rotation, angle);
        // This is Gram–Schmidt: ex is renormalised, then ey has its ex component removed and is
        // renormalised.
        _ex /= _ex.Length;
        _ey -= _ex * FentaTec.Core.Numerics.Vector3d.Dot(_ex, _ey);
        _ey /= _ey.Length;
        // ez is rebuilt rather than rotated, so the frame stays orthonormal and keeps the
        // handedness read at birth.
        _ez = FentaTec.Core.Numerics.Vector3d.Cross(_ex, _ey) * _handedness;
    }

    private static FentaTec.Core.Numerics.Vector3d Rotate(FentaTec.Core.Numerics.Vector3d v, FentaTec.Core.Numerics.Vector3d axis, double angle)
    {
        // Rodrigues' rotation formula.
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // The axis must be unit length, which Turn ensures by dividing by the angle first.
        return v * c + FentaTec.Core.Numerics.Vector3d.Cross(axis, v) * s + axis * (FentaTec.Core.Numerics.Vector3d.Dot(axis, v) * (1.0 - c));
    }
}
