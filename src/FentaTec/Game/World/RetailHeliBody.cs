/*
 * Simulates a helicopter as a rigid body with rotors and ground skids. Receive stores stick and
 * collective targets. Tick eases the collective and controls toward those targets and pushes
 * control forces. When airborne it may also level the body. It then probes up to four skids
 * against the world with rays and integrates through the base Step. RotorTick pushes main-rotor
 * lift and rotor torque scaled by Collective. Reset places the body, rebuilds its inertia from box
 * dimensions and reseats the skids. Arithmetic runs through X87 intermediates and is narrowed back
 * to float with .F at each store.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Unsuspended rigid mass with helicopter thrust and skid collision.</summary>
public sealed class RetailHeliBody : RetailRigidBody
{
    public const float LinearRetention = 1f;
    /// <summary>
    /// Passed as kL to Step in Tick; the linear factor there is the literal 1f.
    /// </summary>
    public const float AngularRetention = 0.92f;
    private const float QuarterGravity = 11.150222f;
    /// <summary>
    /// Gain factor in Stabilise: amount times gain times this value gives the rotation angle in
    /// radians.
    /// </summary>
    private static readonly double StabiliserScale =
        Math.Atan(375.82666015625d / 65536.0d) * -2.0d;
    private static readonly float PiF = (float)Math.PI;
    /// <summary>
    /// Scratch buffers reused by each Skid call; their size of four caps how many skids are probed,
    /// while SeatSkids still positions every entry in Skids.
    /// </summary>
    private readonly Vector3d[] _skidStarts = new Vector3d[4];
    private readonly Vector3d[] _skidEnds = new Vector3d[4];
    private readonly RetailRayResult[] _skidResults = new RetailRayResult[4];
    public RetailHeliBody(RetailHeliDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    public RetailHeliDefinition Definition { get; }
    /// <summary>
    /// Index 0 is pitch, 1 roll and 2 yaw, as Tick reads them; Targets uses the same layout.
    /// </summary>
    public float[] Controls { get; } = new float[3];
    public float[] Targets { get; } = new float[3];
    public float Collective { get; set; }
    public float CollectiveTarget { get; set; }
    public float OriginalThrust { get; set; } = 1f;
    public List<RetailHeliSkid> Skids { get; } = [];
    public List<RetailHeliRotor> Rotors { get; } = [];

    protected override float TypeMass => Definition.Mass;
    protected override float SleepSpeed => Definition.SleepSpeed;
    protected override float SleepSpin => Definition.SleepSpin;
    protected override Physics.Wing[] AeroSurfaces => Definition.Aero;

    /// <summary>
    /// channels needs at least four entries: 0 to 2 are pitch, roll and yaw targets, and 3 is the
    /// collective target; a shorter span throws on indexing.
    /// </summary>
    public void Receive(ReadOnlySpan<float> channels)
    {
        // A collective of exactly -1 leaves the current target unchanged.
        if (BitConverter.SingleToInt32Bits(channels[3]) != unchecked((int)0xBF800000))
        {
            CollectiveTarget = channels[3];
        }

        Targets[0] = channels[0];
        Targets[1] = channels[1];
        Targets[2] = channels[2];
    }

    public void Tick(IRetailCarWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        PushedForces.Clear();
        float[] record = Definition.Record;
        float mass = TypeMass;
        // The collective slew rate depends on the current collective, e.g. 0.5 uses record[9] and
        // 0.9 uses record[8].
        float rate = Collective < 0.8f ? record[9] : record[8];
        X87 collective = Collective;
        float demand = CollectiveTarget;

        // Collective moves toward the target by at most rate per tick and is clamped so it never
        // overshoots: from 0.2 toward 0.25 with rate 0.1, it gives 0.3, which is clamped to 0.25.
        if (collective.Value < demand)
        {
            collective += rate;
            if (collective.Value > demand)
            {
                collective = demand;
            }
        }
        else if (collective.Value > demand)
        {
            collective -= rate;
            if (collective.Value < demand)
            {
                collective = demand;
            }
        }

        // Any value under 0.001, negatives included, becomes exactly 0 only when the target is
        // exactly 0.
        if (collective.Value < 0.001f && demand == 0f)
        {
            collective = 0d;
        }

        Collective = collective.F;

        float pitchSmooth = record[2];
        float rollSmooth = record[4];
        float yawSmooth = record[6];
        // Exponential smoothing: new = (1 - s) * target + s * previous. With s = 0.75, a target of
        // 1 and a previous value of 0, the result is 0.25 and then 0.4375 on the next tick. With s
        // = 0 it follows the target at once; with s = 1 it never moves.
        float pitch = (((X87)1f - pitchSmooth) * Targets[0] + (X87)pitchSmooth * Controls[0]).F;
        Controls[0] = pitch;
        float roll = (((X87)1f - rollSmooth) * Targets[1] + (X87)rollSmooth * Controls[1]).F;
        Controls[1] = roll;
        float yaw = (((X87)1f - yawSmooth) * Targets[2] + (X87)yawSmooth * Controls[2]).F;
        Controls[2] = yaw;

        if (pitch != 0f || roll != 0f || yaw != 0f)
        {
            // ContactCount here still holds the previous tick's result, because Skid resets and
            // recounts it later in this method.
            if (ContactCount == 0 || Speed > 2f)
            {
                float z = pitch * record[1];
                float x = roll * record[3];
                X87 yawForce = (X87)yaw * record[5];
                // Yaw force is scaled by the collective, so a zero collective gives no yaw push
                // even with full yaw input.
                X87 torque = collective * yawForce;

                Push(Force(
                    0f,
                    ((X87)z * mass * -0.8f).F,
                    0f,
                    0f,
                    0f,
                    819.2f));
                Push(Force(
                    ((X87)x * mass).F,
                    0f,
                    0f,
                    0f,
                    0f,
                    409.6f));
                Push(Force(
                    (torque * mass * 0.08f).F,
                    0f,
                    0f,
                    0f,
                    12288f,
                    0f));
            }
        }

        // Stricter than the control-force test: it needs both no contacts and a speed above 2. The
        // yaw gain record[5] is reused as the levelling gain.
        if (ContactCount == 0 && Speed > 2f)
        {
            Stabilise(record[5]);
        }

        // A sleeping body skips skid probing, aero and integration. SeatSkids still runs so skid
        // world points follow the current M and Position.
        if (!IsAsleep())
        {
            Skid(world);
            if (AeroSurfaces.Length > 0)
            {
                // Aero surfaces receive the negated velocity, which is the relative airflow for a
                // body moving through still air.
                ApplyAero(-Velocity[0], -Velocity[1], -Velocity[2]);
            }

            Step(world, Gravity, kv: 1f, kL: AngularRetention);
        }

        SeatSkids();
    }

    public void RotorTick()
    {
        float[] m = M;
        float mass = TypeMass;
        foreach (RetailHeliRotor rotor in Rotors)
        {
            if (rotor.Main)
            {
                // Lift is mass * Collective * Gravity, so a zero collective pushes no lift.
                float lift = ((X87)mass * Collective * Gravity).F;
                if (lift != 0f)
                {
                    double angle = 0d;
                    // With both m[1] and m[4] at zero the angle stays 0, giving a cosine of 1 and
                    // the full lift in the second component.
                    if (m[1] != 0f || m[4] != 0f)
                    {
                        angle = AngleBetween(m[1], m[4], 0f, m[2], m[5], m[8]);
                    }

                    Push(Force(
                        0f,
                        ((X87)Math.Cos(angle) * lift).F,
                        lift,
                        0f,
                        0f,
                        0f));
                }
            }

            // Each qualifying rotor pushes the same torque magnitude. Tail rotors push it negated
            // and main rotors positive; a rotor flagged as both counts as tail. None of this
            // happens while any skid touches.
            if (Collective != 0f && (rotor.Tail || rotor.Main) && ContactCount == 0)
            {
                X87 torque = (X87)mass * Collective * 2.5f;
                float yaw = rotor.Tail ? (-torque).F : torque.F;
                Push(Force(yaw, 0f, 0f, 0f, 8192f, 0f));
            }
        }
    }

    public void Reset(Vector3d position, float[] orientation, Vector3f dimensions, Vector3f speed)
    {
        ArgumentNullException.ThrowIfNull(orientation);
        Commit(position.X, position.Y, position.Z, BroadPhaseRadius());
        // The orientation must be in M before InitFromType, because that method copies M into
        // PreviousM.
        Array.Copy(orientation, M, 9);
        MatrixCounter = 0;
        InitFromType(dimensions);
        Collective = OriginalThrust;
        CollectiveTarget = OriginalThrust;
        Array.Clear(Controls);
        Array.Clear(Targets);
        float[] m = M;
        // Rotates the body-frame speed into world space as M times speed; an identity M gives
        // Velocity equal to speed.
        Velocity[0] = ((X87)m[2] * speed.Z + (X87)m[1] * speed.Y + (X87)speed.X * m[0]).F;
        Velocity[1] = ((X87)m[5] * speed.Z + (X87)m[4] * speed.Y + (X87)m[3] * speed.X).F;
        Velocity[2] = ((X87)m[8] * speed.Z + (X87)m[7] * speed.Y + (X87)m[6] * speed.X).F;
        UpdateSpeed();
        SeatSkids();
    }

    /// <summary>
    /// Each dimension is multiplied by 0x1000 (4096) before SetBox, so 1.0 becomes 4096. X is
    /// passed as width, Y as depth and Z as height.
    /// </summary>
    private void InitFromType(Vector3f dimensions)
    {
        X87 scale;
        float height;
        scale = (X87)dimensions.Z * 0x1000;
        height = scale.F;
        scale = (X87)dimensions.Y * 0x1000;
        float depth = scale.F;
        scale = (X87)dimensions.X * 0x1000;
        float width = scale.F;
        SetBox(this, Definition.Mass, width, depth, height);
        // All three inverse inertias are raised by 1% after SetBox.
        scale = (X87)InverseInertia[0] * 1.01f;
        InverseInertia[0] = scale.F;
        scale = (X87)InverseInertia[1] * 1.01f;
        InverseInertia[1] = scale.F;
        scale = (X87)InverseInertia[2] * 1.01f;
        InverseInertia[2] = scale.F;
        CollideEnabled = 0;
        Forces.Clear();
        IntegratedForceCount = 0;
        Array.Copy(Position, PreviousPosition, 3);
        Array.Clear(Displacement);
        Array.Copy(M, PreviousM, 9);
        PreviousMatrixCounter = MatrixCounter;
        ContactCount = 0;
        Wake = false;
        Array.Clear(DeltaM);
        // DeltaM restarts as the identity matrix.
        DeltaM[0] = DeltaM[4] = DeltaM[8] = 1f;
        DeltaMatrixCounter = 0;
    }

    /// <summary>
    /// Uses solid-box inertia, m * (s1² + s2²) / 12, with 0.083333336 as 1/12. InverseInertia[0]
    /// comes from b and c, [1] from a and c, and [2] from a and b. For m = 12 and a = b = c = 1,
    /// each inertia is 2, so each inverse is 0.5. Velocity and momentum state is also zeroed.
    /// </summary>
    internal static void SetBox(RetailRigidBody body, float m, float a, float b, float c)
    {
        float depth = ((X87)b * b).F;
        float height = ((X87)c * c).F;
        X87 width = (X87)a * a;
        float iz = (((X87)depth + width) * (X87)m * 0.083333336f).F;
        float ix = (((X87)height + width) * (X87)m * 0.083333336f).F;
        float iy = (((X87)height + (X87)depth) * (X87)m * 0.083333336f).F;
        body.Mass = m;
        body.InverseInertia[0] = ((X87)1f / (X87)iy).F;
        body.InverseInertia[1] = ((X87)1f / (X87)ix).F;
        body.InverseInertia[2] = ((X87)1f / (X87)iz).F;
        body.InverseMass = ((X87)1f / (X87)m).F;
        body.Speed = 0f;
        Array.Clear(body.Velocity);
        Array.Clear(body.Direction);
        Array.Clear(body.Momentum);
        Array.Clear(body.LastForce);
        Array.Clear(body.AngularVelocity);
    }

    /// <summary>
    /// Rotates M about the body's first axis by right-multiplying it by the basis matrix, so the
    /// first column of M is kept as it is. MatrixCounter is bumped even when the angle is 0, e.g.
    /// when m[0] and m[3] are both zero.
    /// </summary>
    private void Stabilise(float gain)
    {
        float[] m = M;
        X87 amount;
        float sin;
        float negated;
        float cos;
        if (m[0] == 0f && m[3] == 0f)
        {
            amount = 0d;
        }
        else
        {
            // Normalises the horizontal part (m[0], m[3]) of the first column.
            X87 heading = (X87)1d / X87.Sqrt((X87)m[0] * m[0] + (X87)m[3] * m[3]);
            float nx = ((X87)m[0] * heading).F;
            X87 ny = (X87)m[3] * heading;
            X87 tilt = 0.0f * (X87)m[8] + ny * m[5] + (X87)nx * m[2];
            // The sign of the correction flips with the sign of m[8].
            amount = m[8] > 0f ? tilt * -0.7f : tilt * 0.7f;
        }

        float radians = (amount * gain * StabiliserScale).F;
        sin = X87.ToFloat(Math.Sin(radians));
        negated = X87.ToFloat(-Math.Sin(radians));
        cos = X87.ToFloat(Math.Cos(radians));
        float[] basis = { 1f, 0f, 0f, 0f, cos, negated, 0f, sin, cos };
        Array.Copy(
            new float[]
            {
                ((X87)basis[0] * m[0] + (X87)basis[6] * m[2] + (X87)basis[3] * m[1]).F,
                ((X87)basis[1] * m[0] + (X87)basis[7] * m[2] + (X87)basis[4] * m[1]).F,
                ((X87)basis[2] * m[0] + (X87)basis[8] * m[2] + (X87)basis[5] * m[1]).F,
                ((X87)basis[0] * m[3] + (X87)basis[6] * m[5] + (X87)basis[3] * m[4]).F,
                ((X87)basis[1] * m[3] + (X87)basis[7] * m[5] + (X87)basis[4] * m[4]).F,
                ((X87)basis[2] * m[3] + (X87)basis[8] * m[5] + (X87)basis[5] * m[4]).F,
                ((X87)basis[6] * m[8] + (X87)basis[0] * m[6] + (X87)basis[3] * m[7]).F,
                ((X87)basis[7] * m[8] + (X87)basis[1] * m[6] + (X87)basis[4] * m[7]).F,
                ((X87)basis[8] * m[8] + (X87)basis[2] * m[6] + (X87)basis[5] * m[7]).F,
            },
            m,
            9);
        MatrixCounter++;
    }

    /// <summary>
    /// Each ray starts 0x2000 above the skid's world point and reaches down by travel + 8192. A hit
    /// beyond that reach is ignored. A hit closer than bottomOut + 8192 bottoms out, with force (1
    /// + (bottomOut' - d) / bottomOut') * mass * QuarterGravity. Otherwise the spring force is
    /// (travel - (d - 8192)) / travel * mass * QuarterGravity: travel 1000 and d 8692 give 0.5 *
    /// mass * QuarterGravity.
    /// </summary>
    private void Skid(IRetailCarWorld world)
    {
        ContactCount = 0;
        int count = Math.Min(Skids.Count, 4);
        if (count == 0)
        {
            return;
        }

        Span<double> offsets = stackalloc double[4];
        for (int i = 0; i < count; i++)
        {
            RetailHeliSkid skid = Skids[i];
            double travel = skid.Travel;
            Vector3d origin = skid.World;
            origin = new Vector3d(origin.X, origin.Y, ((X87)origin.Z + 0x2000).Value);
            offsets[i] = -((X87)travel + 8192).Value;
            _skidStarts[i] = origin;
            _skidEnds[i] = new Vector3d(origin.X, origin.Y, X87.Add(offsets[i], origin.Z));
        }

        Span<RetailRayResult> rays = _skidResults.AsSpan(0, count);
        rays.Clear();
        world.CastRays(this, _skidStarts.AsSpan(0, count), _skidEnds.AsSpan(0, count), rays);
        bool lowered = false;
        double lowerCenter = double.MinValue;
        float mass = TypeMass;
        for (int i = 0; i < count; i++)
        {
            if (!rays[i].Hit)
            {
                continue;
            }

            double distance = rays[i].Distance;
            if (Math.Abs(offsets[i]) < distance)
            {
                continue;
            }

            RetailHeliSkid skid = Skids[i];
            double travel = skid.Travel;
            double bottomOut = skid.BottomOut;
            double correction =
                ((X87)travel - ((X87)Math.Abs(distance) - 8192.0d)).Value;
            float force;
            if (((X87)bottomOut + 8192.0d).Value > distance)
            {
                lowered = true;
                float bottomOutF = ((X87)bottomOut + 8192.0f).F;
                force = ((((X87)bottomOutF - Math.Abs(distance)) / bottomOutF + 1.0f) * mass *
                    QuarterGravity).F;
                X87 center = (X87)bottomOut + 8192.0d - distance;
                if (center.Value > lowerCenter)
                {
                    lowerCenter = center.Value;
                }
            }
            else
            {
                lowered = false;
                force = ((X87)correction / travel * mass * QuarterGravity).F;
            }

            Push(Force(0f, 0f, force, X87.ToFloat(skid.Local.X), X87.ToFloat(skid.Local.Y), X87.ToFloat(skid.Local.Z)));
            ContactCount++;
            // Damping compounds per contact: with four contacts, horizontal velocity is scaled by
            // 0.95⁴, about 0.81, in one tick.
            Velocity[0] *= 0.95f;
            Velocity[1] *= 0.95f;
            Velocity[2] *= 0.97f;
            Momentum[0] *= 0.98f;
            Momentum[1] *= 0.98f;
            Momentum[2] *= 0.98f;
        }

        if (lowered)
        {
            // Lifts the body by the largest bottom-out overlap found among the skids.
            Commit(
                Position[0],
                Position[1],
                X87.Add(Position[2], lowerCenter),
                BroadPhaseRadius());
        }
    }

    /// <summary>
    /// World point = M * Local + Position. It must run after any change to M or Position, because
    /// Skid casts its rays from skid.World.
    /// </summary>
    private void SeatSkids()
    {
        float[] m = M;
        foreach (RetailHeliSkid skid in Skids)
        {
            Vector3d local = skid.Local;
            double x = (m[2] * (X87)local.Z + m[1] * (X87)local.Y + m[0] * (X87)local.X).Value;
            double y = (m[5] * (X87)local.Z + m[4] * (X87)local.Y + m[3] * (X87)local.X).Value;
            double z = (m[8] * (X87)local.Z + m[7] * (X87)local.Y + m[6] * (X87)local.X).Value;
            skid.World = new Vector3d(X87.Add(x, Position[0]), X87.Add(y, Position[1]),
                X87.Add(z, Position[2]));
        }
    }

    /// <summary>
    /// Returns 0 if either vector is zero. The cosine is clamped at ±1 before Atan2, so (1,0,0) and
    /// (0,1,0) give a cosine of 0 and an angle of π/2.
    /// </summary>
    private static double AngleBetween(float ax, float ay, float az, float bx, float by, float bz)
    {
        if ((ax == 0f && ay == 0f && az == 0f) || (bx == 0f && by == 0f && bz == 0f))
        {
            return 0d;
        }

        X87 dot = (X87)az * bz + (X87)ay * by + (X87)ax * bx;
        X87 lenA = X87.Sqrt((X87)ax * ax + (X87)ay * ay + (X87)az * az);
        X87 lenB = X87.Sqrt((X87)bx * bx + (X87)by * by + (X87)bz * bz);
        double cosine = (dot / (lenA * lenB)).Value;
        if (cosine >= 1d)
        {
            return 0d;
        }

        if (cosine <= -1d)
        {
            return PiF;
        }

        // Angle = Atan2(Sqrt((1+c)(1-c)), c)
        return Math.Atan2(Math.Sqrt((1d + cosine) * (1d - cosine)), cosine);
    }
}

/// <summary>Pending retail helicopter placement.</summary>
public readonly record struct RetailHeliPlacement(
    Vector3d Position,
    Vector3f Orientation,
    float OriginalThrust,
    Vector3f Speed);
