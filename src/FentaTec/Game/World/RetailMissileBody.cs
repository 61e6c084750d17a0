/*
 * Simulates a launched missile tick by tick. Fire builds the body with its launch velocity, fuel,
 * wings and first aim point. Each Tick then refreshes the target, lets the guidance kind set the
 * ideal pitch and yaw deltas, consumes the smoke random draws and calls Move. Move eases the real
 * thrust and turn rates toward their ideals, turns the orientation matrix, wobbles it once fuel is
 * gone, pushes thrust along the body's second axis, burns fuel, and passes to the shared aero and
 * rigid step. Wobble and smoke draw from one random source, so the order of these calls fixes the
 * sequence of draws.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>
/// The launched-missile body. Its rigid step and collision response are shared with
/// vehicles through <see cref="RetailPhysicsObjectBody"/>; the missile guidance steers,
/// burns down and throttles this body before that response.
/// </summary>
public sealed class RetailMissileBody : RetailPhysicsObjectBody
{
    /// <summary>
    /// Scales the launch speed argument into the body's velocity units in Fire. For example, a
    /// speed of 1 along the body axis (0, 1, 0) gives a velocity of (0, 136.53334…, 0).
    /// </summary>
    public const double MetresPerSecond = 136.53334045410156;

    private readonly IgiRandom _random;
    /// <summary>
    /// Kept only for guidance kinds 3 and 4. Whenever it returns a value, Tick replaces the target
    /// before steering.
    /// </summary>
    private readonly Func<Vector3d?>? _targetTask;
    private Vector3d _target;
    /// <summary>
    /// Holds the offset from the launch position to the supplied target. It is set only for
    /// guidance 1 and is read by SteerHind.
    /// </summary>
    private Vector3d _delta;
    /// <summary>
    /// Counts DrawSmoke calls since the last puff.
    /// </summary>
    private int _smokeTick;

    public float RealThrust { get; private set; } = 1;

    public float IdealThrust { get; private set; } = 1;

    private RetailMissileBody(
        PhysicsObjectType type,
        MissileTypeDefinition missile,
        IgiRandom random,
        Func<Vector3d?>? targetTask)
        : base(type)
    {
        Missile = missile;
        _random = random;
        _targetTask = targetTask;
    }

    public MissileTypeDefinition Missile { get; }

    public float RealDeltaAlpha { get; private set; }

    public float RealDeltaBeta { get; private set; }

    public float RealDeltaGamma { get; private set; }

    public float IdealDeltaAlpha { get; private set; }

    public float IdealDeltaGamma { get; private set; }

    public float Fuel { get; private set; }

    public Vector3d Target => _target;

    public Func<(float Gamma, float Alpha)>? Keyboard { get; set; }

    public bool IsStruck => ContactCount != 0;

    /// <summary>
    /// Spawns a missile: its speed comes from the orientation's second column scaled by
    /// metres-per-second. Guidance type zero aims along that body axis, type one aims
    /// along the delta to the supplied target, and other kinds keep the supplied target.
    /// </summary>
    public static RetailMissileBody Fire(
        PhysicsObjectType type,
        MissileTypeDefinition missile,
        MefModel model,
        Vector3d position,
        Matrix3f orientation,
        float speedMetresPerSecond,
        Vector3d? target,
        Func<Vector3d?>? targetTask,
        IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(missile);
        ArgumentNullException.ThrowIfNull(random);
        Span<float> matrix = stackalloc float[9];
        orientation.CopyTo(matrix);
        // Column 1 of the row-major orientation (entries 1, 4 and 7) is the axis the missile flies
        // and thrusts along.
        Vector3f initialSpeed = new(
            ((X87)matrix[1] * speedMetresPerSecond * MetresPerSecond).F,
            ((X87)matrix[4] * speedMetresPerSecond * MetresPerSecond).F,
            ((X87)matrix[7] * speedMetresPerSecond * MetresPerSecond).F);
        RetailMissileBody missileBody =
            new(type, missile, random, missile.Guidance is 3 or 4 ? targetTask : null);
        missileBody.Place(model, position, orientation, initialSpeed);
        missileBody.Fuel = missile.Fuel;
        IReadOnlyList<Wing> definedWings = missile.Vehicle.Wings;
        // The array has at least four slots so the mirrored copies of wings 0 and 1 (with Y
        // negated) fit. The slice then keeps only the defined count, so a mirror survives only
        // where a third or fourth wing was defined, and it replaces that wing.
        Wing[] wings = new Wing[Math.Max(definedWings.Count, 4)];
        for (int i = 0; i < definedWings.Count; i++)
        {
            wings[i] = definedWings[i];
        }
        wings[2] = wings[0] with { Position = new(wings[0].Position.X, -wings[0].Position.Y, wings[0].Position.Z) };
        wings[3] = wings[1] with { Position = new(wings[1].Position.X, -wings[1].Position.Y, wings[1].Position.Z) };
        missileBody.Wings = wings[..definedWings.Count];
        switch (missile.Guidance)
        {
            case 0:
                // Guidance 0 aims at a point 4096 units along the flight axis from the launch
                // position.
                missileBody._target = new(
                    ((X87)matrix[1] * 4096 + position.X).Value,
                    ((X87)matrix[4] * 4096 + position.Y).Value,
                    ((X87)matrix[7] * 4096 + position.Z).Value);
                break;
            case 1 when target is { } supplied:
                missileBody._delta = new(
                    ((X87)supplied.X - position.X).Value,
                    ((X87)supplied.Y - position.Y).Value,
                    ((X87)supplied.Z - position.Z).Value);
                missileBody._target = new(
                    ((X87)missileBody._delta.X + position.X).Value,
                    ((X87)missileBody._delta.Y + position.Y).Value,
                    ((X87)missileBody._delta.Z + position.Z).Value);
                break;
            // Kinds 2 to 4, and kind 1 without a target, keep the supplied target. If none is
            // supplied, _target stays the zero vector unless a target callback later provides one.
            default:
                if (target is { } untargeted)
                {
                    missileBody._target = untargeted;
                }
                break;
        }
        return missileBody;
    }

    public void Tick(IRetailCarWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // This runs before steering each tick, so the guidance below always uses the latest
        // target.
        if (_targetTask?.Invoke() is { } provided)
        {
            _target = provided;
        }
        // Guidance values outside 0 to 4 leave the ideal deltas as they were. Kind 4 takes (gamma,
        // alpha) from Keyboard, or zeros when Keyboard is not set.
        switch (Missile.Guidance)
        {
            case 0: IdealDeltaAlpha = IdealDeltaGamma = 0; break;
            case 1: SteerHind(); break;
            case 2: Lob(_target); break;
            case 3: SteerAntiTank(_target); break;
            case 4: (IdealDeltaGamma, IdealDeltaAlpha) = Keyboard?.Invoke() ?? default; break;
        }
        // Smoke is checked before Move burns this tick's fuel, so the last burning tick still
        // smokes.
        if (Fuel != 0 && Missile.Smoke != 0)
        {
            DrawSmoke();
        }
        Move(world);
    }

    private void Move(IRetailCarWorld world)
    {
        VehicleTypeDefinition vehicle = Missile.Vehicle;
        float[] matrix = M;
        // Below 0.7 real thrust the start-stop inertia is used as the step. For example, with real
        // 0.5, ideal 1 and a start-stop step of 0.25, thrust becomes 0.75, and the next tick uses
        // ThrustInertia. Either way the step is clamped so thrust never passes the ideal.
        float step = RealThrust < 0.7F ? vehicle.ThrustStartStopInertia : vehicle.ThrustInertia;
        X87 thrust = RealThrust;
        if (thrust.Value < IdealThrust)
        {
            thrust += step;
            if (thrust.Value > IdealThrust) thrust = IdealThrust;
        }
        else if (thrust.Value > IdealThrust)
        {
            thrust -= step;
            if (thrust.Value < IdealThrust) thrust = IdealThrust;
        }
        // Thrust under 0.001 snaps to zero, which also skips the force push below.
        if (thrust.Value < 0.001f) thrust = 0f;
        RealThrust = thrust.F;
        // Each turn rate is smoothed as (1 − k)·ideal + k·real. With k 0.8, ideal 1 and real 0,
        // the rate goes to 0.2, then 0.36.
        X87 deltaAlpha = ((X87)1f - vehicle.DeltaAlphaInertia) * IdealDeltaAlpha
            + (X87)vehicle.DeltaAlphaInertia * RealDeltaAlpha;
        RealDeltaAlpha = deltaAlpha.F;
        // Beta's ideal is fixed at 0, so RealDeltaBeta only decays. It can keep the turn block
        // running but is never applied as a rotation.
        X87 deltaBeta = ((X87)1f - vehicle.DeltaBetaInertia) * 0f + (X87)vehicle.DeltaBetaInertia * RealDeltaBeta;
        RealDeltaBeta = deltaBeta.F;
        float deltaGamma = (((X87)1f - vehicle.DeltaGammaInertia) * IdealDeltaGamma
            + (X87)vehicle.DeltaGammaInertia * RealDeltaGamma).F;
        RealDeltaGamma = deltaGamma;
        if (deltaAlpha.Value != 0 || deltaBeta.Value != 0 || deltaGamma != 0)
        {
            // The rates are scaled by the maximum turn in degrees and converted to radians. Alpha
            // turns about X first, then gamma about Z, and MatrixCounter is bumped after each
            // change to the matrix.
            float gamma = ((X87)deltaGamma * vehicle.MaxDeltaGamma * 0.017453292f).F;
            float alpha = (deltaAlpha * vehicle.MaxDeltaAlpha * 0.017453292f).F;
            Span<float> transform = stackalloc float[9];
            RotX(transform, alpha);
            TurnBy(matrix, transform);
            MatrixCounter++;
            RetailRigidBody.RotZ(transform, gamma);
            TurnBy(matrix, transform);
            MatrixCounter++;
        }
        // Once fuel is zero, the orientation also gets a random wobble every tick.
        if (Fuel == 0)
        {
            Wobble(matrix);
        }
        if (RealThrust != 0 && Fuel != 0)
        {
            // The force acts along the body's second axis with size MaxThrust × RealThrust ×
            // Gravity. It is pushed before Step so that this tick integrates it.
            float force = ((X87)vehicle.MaxThrust * RealThrust * Gravity).F;
            Push(RetailRigidBody.Force(0, force, 0, 0, 0, 0));
        }
        // Fuel burns after the push, so the tick that empties the tank still thrusts; fuel is then
        // clamped at zero.
        X87 burned = (X87)Fuel - Missile.Burn;
        Fuel = burned.Value < 0 ? 0 : burned.F;
        if (!IsAsleep())
        {
            // This check reads the wing count of the vehicle definition, not the body's Wings
            // array; aero is driven by the negated velocity.
            if (vehicle.Wings.Count != 0)
            {
                ApplyAero(-Velocity[0], -Velocity[1], -Velocity[2]);
            }
            Step(world, Gravity, 0.95F, GrenadeSpinDrag);
        }
    }

    /// <summary>Adds a random wobble: three signed random turns compose
    /// Rz/Ry/Rx, then that delta is composed back onto the row matrix.</summary>
    private void Wobble(float[] m)
    {
        // Draws are taken in pitch, yaw, roll order. With draws in [0, 1), pitch stays within
        // ±0.05 radians, while yaw leans positive (−0.03 to 0.07) and roll leans negative (−0.07
        // to 0.03).
        float pitch = (((X87)0.5f - _random.NextDouble()) * 0.1f).F;
        float yaw = (((X87)0.7f - _random.NextDouble()) * 0.1f).F;
        float roll = (((X87)0.3f - _random.NextDouble()) * 0.1f).F;
        Span<float> z = stackalloc float[9], temp = stackalloc float[9];
        // z becomes Rz·Ry·Rx, because Compose multiplies its first argument on the right by the
        // second.
        RetailRigidBody.RotZ(z, roll);
        RotY(temp, yaw);
        Compose(z, temp);
        RotX(temp, pitch);
        Compose(z, temp);
        Span<float> product = stackalloc float[9];
        // Each row of m is multiplied by z, so the wobble is applied as m·z. The term order is
        // fixed because reordering the additions can change the rounding.
        for (int c = 0; c < 9; c += 3)
        {
            product[c] = ((X87)z[3] * m[c + 1] + (X87)z[6] * m[c + 2] + (X87)z[0] * m[c]).F;
            product[c + 1] = ((X87)z[4] * m[c + 1] + (X87)z[7] * m[c + 2] + (X87)z[1] * m[c]).F;
            product[c + 2] = ((X87)z[5] * m[c + 1] + (X87)z[8] * m[c + 2] + (X87)z[2] * m[c]).F;
        }
        product.CopyTo(m);
        MatrixCounter++;
    }

    /// <summary>Turns the row matrix in place by the given rotation.</summary>
    private static void TurnBy(float[] m, ReadOnlySpan<float> r)
    {
        Span<float> y = stackalloc float[9];
        // Computes m·r row by row into a scratch buffer, so no entry of m is read after it has
        // been overwritten.
        for (int c = 0; c < 3; c++)
        {
            y[c] = ((X87)r[6 + c] * m[2] + (X87)r[c] * m[0] + (X87)r[3 + c] * m[1]).F;
            y[3 + c] = ((X87)r[3 + c] * m[4] + (X87)r[6 + c] * m[5] + (X87)r[c] * m[3]).F;
            y[6 + c] = ((X87)r[6 + c] * m[8] + (X87)r[c] * m[6] + (X87)r[3 + c] * m[7]).F;
        }
        y.CopyTo(m);
    }

    private static void Compose(Span<float> a, ReadOnlySpan<float> b)
    {
        Span<float> c = stackalloc float[9];
        // Computes a·b in row-major order, written to scratch first for the same reason as in
        // TurnBy.
        for (int i = 0; i < 9; i += 3)
        {
            for (int j = 0; j < 3; j++)
            {
                c[i + j] = ((X87)b[j] * a[i] + (X87)b[6 + j] * a[i + 2] + (X87)b[3 + j] * a[i + 1]).F;
            }
        }
        c.CopyTo(a);
    }

    private static void RotX(Span<float> r, float angle)
    {
        // Builds a row-major rotation about X, with sine at index 7 and −sine at index 5; all
        // other entries are cleared apart from the diagonal.
        double sine = Math.Sin(angle);
        float cosine = X87.ToFloat(Math.Cos(angle));
        r.Clear();
        r[0] = 1;
        r[4] = cosine;
        r[5] = X87.ToFloat(-sine);
        r[7] = X87.ToFloat(sine);
        r[8] = cosine;
    }

    private static void RotY(Span<float> r, float angle)
    {
        // Builds a row-major rotation about Y, with sine at index 2 and −sine at index 6.
        float cosine = X87.ToFloat(Math.Cos(angle));
        double sine = Math.Sin(angle);
        r.Clear();
        r[0] = cosine;
        r[2] = X87.ToFloat(sine);
        r[4] = 1;
        r[6] = X87.ToFloat(-sine);
        r[8] = cosine;
    }

    /// <summary>Hind course: projects the target offset onto the launch delta and looks 12,288 units ahead.</summary>
    private void SteerHind()
    {
        // The offset runs from the target to the missile, and forward is its dot product with the
        // launch delta. For example, offset (0, 1000, 0) and delta (0, −5000, 0) give forward
        // −5,000,000 and direction (0, −5×10⁹, 0).
        X87 dx = (X87)Position[0] - _target.X;
        X87 dy = (X87)Position[1] - _target.Y;
        X87 dz = (X87)Position[2] - _target.Z;
        X87 forward = dz * _delta.Z + dy * _delta.Y + dx * _delta.X;
        Vector3d direction = new(
            (forward * dx).Value, (forward * dy).Value, (forward * dz).Value);
        X87 inverseLength = (X87)1d / Real64x3Length(direction);
        // The direction is lengthened by 12,288 units along itself and then treated by
        // TowardTarget as a world position.
        Vector3d intercept = new(
            ((X87)(inverseLength * direction.X * 12288d).Value + direction.X).Value,
            ((X87)(inverseLength * direction.Y * 12288d).Value + direction.Y).Value,
            ((X87)(inverseLength * direction.Z * 12288d).Value + direction.Z).Value);
        TowardTarget(intercept);
    }

    /// <summary>Lob toward the target: target.Z + Real64x3Length(delta) * 0.125.</summary>
    private void Lob(Vector3d target)
    {
        // The aim point rises by one eighth of the straight-line distance, so a target 800 units
        // away is aimed at 100 units above it.
        X87 lift = Real64x3Length(new Vector3d(
            ((X87)target.X - Position[0]).Value,
            ((X87)target.Y - Position[1]).Value,
            ((X87)target.Z - Position[2]).Value)) * 0.125;
        TowardTarget(new(target.X, target.Y, (lift + target.Z).Value));
    }

    /// <summary>Anti-tank course: lob when horizontally close, otherwise aim 102,400 units above the target.</summary>
    private void SteerAntiTank(Vector3d target)
    {
        // Only X and Y count toward the switch distance. For example, a target 100,000 units away
        // horizontally is lobbed, while one 200,000 units away is aimed 102,400 units above.
        X87 dx = (X87)target.X - Position[0];
        X87 dy = (X87)target.Y - Position[1];
        X87 distance = Real64x3Length(new(dx.Value, dy.Value, 0));
        if (distance.Value <= 122880)
        {
            Lob(target);
            return;
        }
        TowardTarget(new(target.X, target.Y, ((X87)target.Z + 102400d).Value));
    }

    /// <summary>Turns the target offset into body axes and sets the ideal pitch and yaw deltas.</summary>
    private void TowardTarget(Vector3d target)
    {
        float[] m = M;
        X87 dx = (X87)target.X - Position[0], dy = (X87)target.Y - Position[1], dz = (X87)target.Z - Position[2];
        // Each component is the offset dotted with one column of m, which gives the offset in body
        // axes; body Y is the flight axis.
        double planarX = ((X87)m[6] * dz + (X87)m[3] * dy + (X87)m[0] * dx).Value;
        double planarY = ((X87)m[7] * dz + (X87)m[4] * dy + (X87)m[1] * dx).Value;
        double planarZ = ((X87)m[8] * dz + (X87)m[5] * dy + (X87)m[2] * dx).Value;
        // Alpha is the angle off body Y in the Y–Z plane and gamma the angle in the X–Y plane,
        // each clamped to ±1. A target straight ahead gives zero for both, and one on body +X
        // gives gamma −π/2, clamped to −1.
        double alpha = Math.Clamp(AngleOff(0, planarY, planarZ, true), -1, 1);
        double gamma = Math.Clamp(AngleOff(planarX, planarY, 0, false), -1, 1);
        IdealDeltaAlpha = X87.ToFloat(alpha);
        IdealDeltaGamma = X87.ToFloat(gamma);
    }

    /// <summary>The signed `acos` of the normalized Y component.</summary>
    private static double AngleOff(double x, double y, double z, bool signByZ)
    {
        // A zero vector yields 0 rather than dividing by a zero length.
        if (x == 0 && y == 0 && z == 0)
        {
            return 0;
        }
        X87 inverseLength = (X87)1d / Real64x3Length(new(x, y, z));
        double normalizedX = (inverseLength * x).Value;
        double normalizedY = (inverseLength * y).Value;
        double normalizedZ = (inverseLength * z).Value;
        // Normalized Y is clamped into [−1, 1] because rounding can push it just past that range,
        // where Math.Acos returns NaN.
        double angle = normalizedY < -1
            ? Math.Acos(-1)
            : Math.Acos(normalizedY > 1 ? 1 : normalizedY);
        // Without Z signing, a positive X gives a negative angle; with Z signing, a negative Z
        // does.
        if (!signByZ)
        {
            return normalizedX > 0 ? -angle : angle;
        }
        return normalizedZ < 0 ? -angle : angle;
    }

    private static X87 Real64x3Length(Vector3d v)
        => X87.Sqrt((X87)v.X * v.X + (X87)v.Y * v.Y + (X87)v.Z * v.Z);

    /// <summary>Counts up to the next smoke puff and consumes its random draws.</summary>
    private void DrawSmoke()
    {
        _smokeTick++;
        // A puff comes once the counter reaches SmokeDensity truncated to an int. A density of 3
        // therefore acts on every third call, and a density at or below 1 on every call.
        if (_smokeTick < (int)Missile.SmokeDensity)
        {
            return;
        }
        _random.NextDouble();
        _smokeTick = 0;
        // The particle count is Speed over SmokeSize truncated, with a minimum of 1, and each
        // particle takes six draws. Speed 50 and size 20 consume 1 + 12 draws, which shift later
        // Wobble values drawn from the same random source.
        int step = Missile.SmokeSize == 0 ? 1 : (int)((X87)Speed / Missile.SmokeSize).Value;
        if (step <= 1)
        {
            step = 1;
        }
        for (int particle = 0; particle < step; particle++)
        {
            for (int i = 0; i < 6; i++)
            {
                _random.NextDouble();
            }
        }
    }
}
