/*
 * Simulates one aircraft as a rigid body. Receive stores the pilot's channel values as control
 * targets and flag toggles, and Tick eases thrust and controls toward them. While the body is
 * awake, Tick then pushes engine, control, wheel and wing forces and steps it under gravity. The
 * Controls array and the GearDown flag are shared by Tick, FollowParts and Wheels, so gear
 * steering, wheel probing and part poses all read the same eased values. Reset, SeatParts and Tick
 * each end with FollowParts, placing every gear, hatch, canopy and rudder from the body's final
 * position and matrix.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>Aircraft actor with retail flight space and four-contact landing.</summary>
public sealed class RetailPlaneBody : RetailRigidBody
{
    /// <summary>
    /// Passed to Step as the per-tick linear and angular retention.
    /// </summary>
    public const float LinearRetention = 1.0F;
    public const float AngularRetention = 0.92F;

    /// <summary>
    /// These tuning values are set from raw bit patterns, so each holds an exact float value; the
    /// ones read here scale thrust steps, boost, ground contact and damping.
    /// </summary>
    private static readonly float SpeedScale = BitConverter.Int32BitsToSingle(0x3E800000);
    private static readonly float DecayPerSpeed = BitConverter.Int32BitsToSingle(0x3DCCCCCD);
    private static readonly float DecayBase = BitConverter.Int32BitsToSingle(0x3F7BE76D);
    private static readonly float HalfDegree = 180.0F;
    private static readonly float BoostScale = BitConverter.Int32BitsToSingle(0x3F19999A);
    /// <summary>
    /// Lever arm at which Tick applies the three control forces: pitch and yaw act at negative Y,
    /// behind the centre along the nose axis, and roll at positive X, to the side.
    /// </summary>
    private static readonly double YawScale = 409.6;
    /// <summary>
    /// Airspeed at and above which the controls reach full authority.
    /// </summary>
    private static readonly float AeroSpeed = 38.0F;
    private static readonly float GroundGap = 8192.0F;
    private static readonly float HighThrust = BitConverter.Int32BitsToSingle(0x3F4CCCCD);
    private static readonly float ThrustFloor = BitConverter.Int32BitsToSingle(0x3E800000);
    private static readonly double SpringRate = BitConverter.Int64BitsToDouble(0x40C0020000000000L);
    private static readonly float LoadScale = BitConverter.Int32BitsToSingle(0x3F19999A);
    private static readonly float BottomSlope = BitConverter.Int32BitsToSingle(0x4337FFFE);
    private static readonly float BottomTop = BitConverter.Int32BitsToSingle(0x45000400);
    private static readonly double BottomDepth = BitConverter.Int64BitsToDouble(0x40C0010400000000L);
    private static readonly float RollBrake = BitConverter.Int32BitsToSingle(0x3F666666);
    private static readonly float SpinDamping = BitConverter.Int32BitsToSingle(0x3F600000);
    private static readonly float QuarterTurn = (float)(Math.PI / 2.0);

    /// <summary>
    /// Length of each wheel's vertical probe and the distance at which the wheel spring force falls
    /// to zero.
    /// </summary>
    private const double Reach = 8192.0;
    /// <summary>
    /// Scratch buffers for Wheels, sized for four wheels and reused every tick; _gearPoints holds
    /// three body-local coordinates per wheel.
    /// </summary>
    private readonly Vector3d[] _gearStarts = new Vector3d[4];
    private readonly Vector3d[] _gearEnds = new Vector3d[4];
    private readonly float[] _gearPoints = new float[12];
    private readonly RetailRayResult[] _gearResults = new RetailRayResult[4];

    /// <summary>
    /// Index 0 is pitch, 1 roll and 2 yaw; Targets holds the last received values and Controls the
    /// eased values that the forces and part poses read.
    /// </summary>
    public float[] Controls { get; } = new float[3];
    public float[] Targets { get; } = new float[3];
    /// <summary>
    /// Only the first four gears take part in ground contact, but FollowParts poses all of them.
    /// </summary>
    public List<RetailPlaneGear> Gears { get; } = new List<RetailPlaneGear>();
    public List<RetailPlaneRudder> Rudders { get; } = new List<RetailPlaneRudder>();

    public RetailPlaneBody(RetailPlaneDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Surfaces is an array separate from the definition's, so Reset can restore it by copying
        // from Definition.Surfaces.
        Surfaces = definition.Surfaces.ToArray();
    }

    public RetailPlaneDefinition Definition { get; }
    public Wing[] Surfaces { get; }
    public float Thrust { get; set; }
    public float ThrustTarget { get; set; }
    public float OriginalThrust { get; set; }
    public bool Flaps { get; set; }
    public byte Canopy { get; set; }
    public byte GearDown { get; set; }
    public bool Boost { get; set; }
    public byte Toggle9 { get; set; }
    public byte InitialCanopy { get; set; }
    public byte InitialGear { get; set; }
    public sbyte GearState { get; set; }
    public sbyte GearArgument { get; set; }
    public RetailPlaneHatch? Hatch { get; set; }
    public RetailPlaneCanopy? Shield { get; set; }

    /// <summary>Seats every part in its initial stance and places it on the airframe.</summary>
    public void SeatParts()
    {
        // The stance depends only on GearDown: a nonzero flag seats gear and hatch at angle zero,
        // and zero seats them at their fold angle.
        foreach (RetailPlaneGear gear in Gears)
            gear.Seat(GearDown != 0);
        Hatch?.Seat(GearDown != 0);
        Shield?.Seat(Canopy != 0);
        FollowParts();
    }

    protected override float TypeMass => Definition.Mass;
    protected override float SleepSpeed => Definition.SleepSpeed;
    protected override float SleepSpin => Definition.SleepSpin;
    protected override Wing[] AeroSurfaces => Surfaces;

    /// <summary>Applies owned control fields without inventing channel absence.</summary>
    public void Receive(ReadOnlySpan<float> channels)
    {
        // A channel whose bits equal this one pattern counts as absent and leaves its field
        // unchanged, while any other value, including zero, is applied. Channels 0 to 3 are read
        // unconditionally, so the span must hold at least four values or indexing throws.
        static bool Held(float value) => BitConverter.SingleToInt32Bits(value) != unchecked((int)0xBF800000);
        if (Held(channels[3])) ThrustTarget = channels[3];
        Targets[0] = channels[0];
        Targets[1] = channels[1];
        Targets[2] = channels[2];
        // Canopy, gear and channel 9 are toggles: the value is truncated to a byte and XORed in,
        // so 1 flips the flag, 0 keeps it and 3 flips its two lowest bits.
        if (channels.Length > 5 && Held(channels[5])) Canopy ^= (byte)(long)channels[5];
        if (channels.Length > 6 && Held(channels[6])) GearDown ^= (byte)(long)channels[6];
        // Flaps and boost are levels rather than toggles: each is on only while its channel is
        // present and not -1, so a shorter span switches it off.
        Flaps = channels.Length > 7 && channels[7] != -1;
        Boost = channels.Length > 8 && channels[8] != -1;
        if (channels.Length > 9 && Held(channels[9])) Toggle9 ^= (byte)(long)channels[9];
    }

    /// <summary>Invokes the factory orientation reset and one type-scale construction.</summary>
    public void Reset(
        Vector3d position,
        float[] orientation,
        Vector3f dimensions,
        Vector3f speed)
    {
        ArgumentNullException.ThrowIfNull(orientation);
        // The position is committed before the matrix and the type data are rebuilt.
        Commit(position.X, position.Y, position.Z, BroadPhaseRadius());
        Array.Copy(orientation, M, 9);
        MatrixCounter = 0;
        // InitFromType copies the current position and matrix into their previous values, so it
        // must follow the Commit and the matrix copy above.
        InitFromType(dimensions);
        Thrust = OriginalThrust;
        ThrustTarget = OriginalThrust;
        Array.Clear(Targets);
        Array.Clear(Controls);
        Canopy = InitialCanopy;
        GearDown = InitialGear;
        GearState = (sbyte)InitialGear;
        GearArgument = (sbyte)InitialGear;
        Flaps = false;
        Boost = false;
        Toggle9 = 0;
        // Restores the wing data from the definition, discarding any changes made to Surfaces
        // while flying.
        Array.Copy(Definition.Surfaces, Surfaces, Surfaces.Length);
        var m = M;
        // A zero speed means launching along the body's nose axis, entries 1, 4 and 7 of M, at the
        // speed the starting thrust holds. For example, a record[0] of 2 and a thrust of 1 give a
        // magnitude of 2 × 30.34074 = 60.68148.
        if (speed.X == 0F && speed.Y == 0F && speed.Z == 0F)
        {
            X87 magnitude = (X87)Definition.Record[0] * Thrust * 30.34074F;
            Velocity[0] = (magnitude * m[1]).F;
            Velocity[1] = (magnitude * m[4]).F;
            Velocity[2] = (magnitude * m[7]).F;
        }
        else
        {
            Velocity[0] = speed.X;
            Velocity[1] = speed.Y;
            Velocity[2] = speed.Z;
        }
        // Refreshes Speed from the new velocity so that the control authority in the next Tick
        // uses it.
        UpdateSpeed();
        FollowParts();
    }

    /// <summary>
    /// One tick of flight. The thrust steps toward its target (the record's high step from
    /// <see cref="HighThrust"/> up, its low step below), the controls ease toward their targets by the
    /// record's per-axis retention, and the gear, hatch and canopy follow their flags. While awake the
    /// engine closes part of the gap between the airspeed along the nose and the speed the thrust holds
    /// (boost adds <see cref="BoostScale"/> of it), the controls turn the airframe with an authority that
    /// grows with airspeed up to <see cref="AeroSpeed"/>, the lowered gear takes the ground, the wings
    /// take the air, and the body steps under gravity.
    /// </summary>
    public void Tick(IRetailCarWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Cleared first so that this tick's pushes start from an empty list.
        PushedForces.Clear();
        float[] record = Definition.Record;
        float mass = TypeMass;

        // The step is chosen by the current thrust, not the target. Example: thrust 0.5, target
        // 0.6 and a step of 0.2 give 0.7, which is clamped back to 0.6.
        float step = Thrust < HighThrust ? record[9] : record[8];
        float demand = ThrustTarget;
        X87 thrust = Thrust;
        // A step of zero or less jumps straight to the target, as the cut-scene flight does.
        if (step <= 0F)
            thrust = demand;
        else if (thrust.Value < demand)
        {
            thrust += step;
            if (thrust.Value > demand) thrust = demand;
        }
        else if (thrust.Value > demand)
        {
            thrust -= step;
            if (thrust.Value < demand) thrust = demand;
        }
        Thrust = thrust.F;

        // Slots 2, 3 and 4 of the record are the pitch, roll and yaw retention.
        for (int axis = 0; axis < 3; axis++)
        {
            float keep = record[2 + axis];
            // Example: a retention of 0.9, a target of 1 and a control of 0 give 0.1 after one
            // tick and 0.19 after two; a retention of 1 freezes the control and 0 copies the
            // target.
            Controls[axis] = (((X87)1F - keep) * Targets[axis] + (X87)keep * Controls[axis]).F;
        }

        // Gear and hatch are reseated to their final stance every tick instead of eased, while the
        // canopy goes through its own Update.
        foreach (RetailPlaneGear gear in Gears)
            gear.Seat(GearDown != 0);
        Hatch?.Seat(GearDown != 0);
        Shield?.Update(Canopy != 0);

        // An asleep body still eases its controls and places its parts, but it gets no forces and
        // is not stepped.
        if (!IsAsleep())
        {
            float[] m = M;
            // The speed the thrust holds is the one a spawn launches at: the record's first slot
            // times the thrust, in units a tick.
            X87 held = (X87)record[0] * Thrust * 30.34074F;
            // Boost raises the held speed by the BoostScale share of itself rather than by a fixed
            // amount.
            if (Boost) held *= (X87)1F + BoostScale;
            // Velocity component along the nose axis, the same column of M that the launch speed
            // in Reset uses.
            X87 along = (X87)Velocity[0] * m[1] + (X87)Velocity[1] * m[4] + (X87)Velocity[2] * m[7];
            // A force of mass times a speed change moves the body by that change in one tick.
            Push(Force(0F, ((held - along) * ((X87)1F - DecayBase) * mass).F, 0F, 0F, 0F, 0F));

            // Example: a speed of 19 gives authority 0.5 and halves all three control forces, and
            // a body at rest gets none.
            float authority = Math.Clamp(Speed / AeroSpeed, 0F, 1F);
            if (authority > 0F)
            {
                // The elevator pushes the tail, the ailerons the wing tip, the rudder the fin.
                Push(Force(0F, 0F, ((X87)Controls[0] * mass * authority).F, 0F, (float)-YawScale, 0F));
                Push(Force(0F, 0F, ((X87)Controls[1] * mass * authority).F, (float)YawScale, 0F, 0F));
                Push(Force(((X87)Controls[2] * mass * authority).F, 0F, 0F, 0F, (float)-YawScale, 0F));
            }

            // Ground contact is probed only with the gear down, so a gear-up body touching the
            // ground gets no wheel forces here.
            if (GearDown != 0)
                Wheels(world);
            // The wings receive the negated velocity, which is the airflow the body meets.
            if (AeroSurfaces.Length > 0)
                ApplyAero(-Velocity[0], -Velocity[1], -Velocity[2]);
            Step(world, Gravity, LinearRetention, AngularRetention);
        }

        // Parts are placed after the step so they follow the body's new position and matrix.
        FollowParts();
    }

    /// <summary>Builds a rotation from Euler angles as Z, then Y, then X factors.</summary>
    internal static void Euler(Span<float> r, float ax, float ay, float az)
    {
        // r is filled with the Z factor and then postmultiplied by the Y and X factors, with one
        // stack buffer reused for both.
        RotZ(r, az);
        Span<float> step = stackalloc float[9];
        RotY(step, ay);
        Multiply(r, step);
        RotX(step, ax);
        Multiply(r, step);
    }

    internal static double Sine(double angle)
    {
        // When Math.Sin returns the angle itself for a tiny nonzero angle, the result is moved one
        // step toward zero so its magnitude stays strictly below the angle's.
        double value = Math.Sin(angle);
        return value != angle || angle == 0.0
            ? value
            : angle > 0.0 ? Math.BitDecrement(value) : Math.BitIncrement(value);
    }

    /// <summary>
    /// A nonzero angle whose cosine rounds to exactly 1 gets the largest double below 1 instead, so
    /// only a zero angle yields a cosine of exactly 1.
    /// </summary>
    internal static double Cosine(double angle) =>
        Math.Cos(angle) == 1.0 && angle != 0.0 ? Math.BitDecrement(1.0) : Math.Cos(angle);

    private static void RotZ(Span<float> r, float angle)
    {
        float sine = X87.ToFloat(Sine(angle));
        float cosine = X87.ToFloat(Cosine(angle));
        r[0] = cosine;
        r[1] = X87.ToFloat(-Sine(angle));
        r[2] = 0.0F;
        r[3] = sine;
        r[4] = cosine;
        r[5] = 0.0F;
        r[6] = 0.0F;
        r[7] = 0.0F;
        r[8] = 1.0F;
    }

    private static void RotX(Span<float> r, float angle)
    {
        float sine = X87.ToFloat(Sine(angle));
        float cosine = X87.ToFloat(Cosine(angle));
        r[0] = 1.0F;
        r[1] = 0.0F;
        r[2] = 0.0F;
        r[3] = 0.0F;
        r[4] = cosine;
        r[5] = X87.ToFloat(-Sine(angle));
        r[6] = 0.0F;
        r[7] = sine;
        r[8] = cosine;
    }

    private static void RotY(Span<float> r, float angle)
    {
        float sine = X87.ToFloat(Sine(angle));
        float cosine = X87.ToFloat(Cosine(angle));
        r[0] = cosine;
        r[1] = 0.0F;
        r[2] = sine;
        r[3] = 0.0F;
        r[4] = 1.0F;
        r[5] = 0.0F;
        r[6] = X87.ToFloat(-Sine(angle));
        r[7] = 0.0F;
        r[8] = cosine;
    }

    /// <summary>Postmultiplies the caller's matrix by the supplied factor.</summary>
    private static void Multiply(Span<float> a, ReadOnlySpan<float> b)
    {
        // Each group of three entries of a becomes result[3c+i] = b[i]·a[3c] + b[i+3]·a[3c+1] +
        // b[i+6]·a[3c+2]. The separate buffer keeps a intact while it is read, and reordering the
        // sums can change the float result.
        Span<float> result = stackalloc float[9];
        for (int column = 0; column < 3; column++)
        {
            float first = a[0 + 3 * column];
            float second = a[1 + 3 * column];
            float third = a[2 + 3 * column];
            result[0 + 3 * column] = ((X87)b[0] * first + (X87)b[6] * third + (X87)b[3] * second).F;
            result[1 + 3 * column] = ((X87)b[1] * first + (X87)b[7] * third + (X87)b[4] * second).F;
            result[2 + 3 * column] = ((X87)b[2] * first + (X87)b[8] * third + (X87)b[5] * second).F;
        }
        result.CopyTo(a);
    }

    private void InitFromType(Vector3f dimensions)
    {
        // Dimensions are scaled by 4096 into box length (X), width (Y) and height (Z) before the
        // box inertia is set.
        X87 depth = (X87)dimensions.Z * 4096.0F;
        float height = depth.F;
        depth = (X87)dimensions.Y * 4096.0F;
        float width = depth.F;
        depth = (X87)dimensions.X * 4096.0F;
        float length = depth.F;
        RetailHeliBody.SetBox(this, Definition.Mass, length, width, height);
        // Each inverse inertia component is raised by 1 percent after the box setup.
        for (int component = 0; component < 3; component++)
            InverseInertia[component] = ((X87)InverseInertia[component] * 1.01F).F;
        // Collisions are turned off and the integration state is cleared: the previous position
        // and matrix equal the current ones and DeltaM becomes identity, so the first step starts
        // with no recorded motion.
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
        DeltaM[0] = DeltaM[4] = DeltaM[8] = 1.0F;
        DeltaMatrixCounter = 0;
    }

    private void FollowParts()
    {
        foreach (RetailPlaneGear gear in Gears)
        {
            // Only steering gears turn, and only while the gear is down; a full yaw control of 1
            // turns the wheel a quarter turn, π/2 radians.
            float steer = gear.Record.Steers && GearDown != 0
                ? ((X87)Controls[2] * QuarterTurn).F : 0.0F;
            gear.Follow(Position, M, steer);
        }
        Hatch?.Follow(Position, M, 0.0F);
        Shield?.Follow(Position, M, 0.0F);
        foreach (RetailPlaneRudder rudder in Rudders)
        {
            // Rudders are aimed from all three controls and the record's second slot before they
            // are placed.
            rudder.Aim(Controls, Definition.Record[1]);
            rudder.Follow(Position, M, 0.0F);
        }
    }

    /// <summary>Applies Io::Main's four wheel forces and bottom-height offset under gear-over-owner.</summary>
    private void Wheels(IRetailCarWorld world)
    {
        // At most four gears are probed, matching the scratch buffers; with none, the body gets no
        // ground forces.
        int count = Math.Min(Gears.Count, 4);
        if (count == 0) return;
        for (int wheel = 0; wheel < count; wheel++)
        {
            RetailPlaneGear gear = Gears[wheel];
            float[] part = gear.M;
            Vector3d position = gear.WheelOffset();
            // The wheel offset, already rotated by the gear matrix, is rotated by it again and
            // added to the gear's body-local mount to give the point where the wheel force acts.
            float localX = X87.ToFloat(position.X);
            float localY = X87.ToFloat(position.Y);
            X87 localZ = (X87)position.Z;
            float x = (localZ * part[6] + (X87)part[3] * localY + (X87)part[0] * localX).F;
            float y = (localZ * part[7] + (X87)part[4] * localY + (X87)part[1] * localX).F;
            float z = (localZ * part[8] + (X87)part[5] * localY + (X87)part[2] * localX).F;
            _gearPoints[3 * wheel + 0] = ((X87)gear.Local.X + x).F;
            _gearPoints[3 * wheel + 1] = ((X87)gear.Local.Y + y).F;
            _gearPoints[3 * wheel + 2] = ((X87)gear.Local.Z + z).F;
            // Each ray starts Reach above the wheel and ends at the wheel itself.
            double wheelX = X87.Add(gear.World[0], position.X);
            double wheelY = X87.Add(gear.World[1], position.Y);
            double wheelZ = X87.Add(X87.Add(gear.World[2], position.Z), Reach);
            _gearStarts[wheel] = new Vector3d(wheelX, wheelY, wheelZ);
            _gearEnds[wheel] = new Vector3d(wheelX, wheelY, X87.Add(wheelZ, -Reach));
        }
        Span<RetailRayResult> results = _gearResults.AsSpan(0, count);
        // Results are cleared first so that any slot the world leaves untouched reads as a miss.
        results.Clear();
        world.CastRays(this, _gearStarts.AsSpan(0, count), _gearEnds.AsSpan(0, count), results);
        bool lifted = false;
        // lift is read only when a wheel bottomed out, so this starting value never reaches
        // Commit.
        double lift = double.MinValue;
        float load = TypeMass;
        for (int wheel = 0; wheel < count; wheel++)
        {
            if (!results[wheel].Hit) continue;
            double distance = results[wheel].Distance;
            if (Reach < distance) continue;
            float force;
            // Below BottomDepth the wheel has bottomed out: its force comes from the BottomTop and
            // BottomSlope line instead of the spring, and the body is marked to be raised by
            // BottomDepth minus the distance.
            if (distance < BottomDepth)
            {
                force = ((((X87)BottomTop - distance) * BottomSlope + 1.0F) * load * LoadScale).F;
                double plan = X87.Add(BottomDepth, -distance);
                // Only the largest lift over all wheels is kept, so the body is raised once, by
                // the deepest wheel.
                if (lift < plan) lift = plan;
                lifted = true;
            }
            else
            {
                // The spring force grows linearly as the distance shrinks below Reach and is zero
                // at exactly Reach.
                force = (((X87)Reach - distance) * SpringRate * load * LoadScale).F;
            }
            Push(Force(0.0F, 0.0F, force,
                _gearPoints[3 * wheel + 0], _gearPoints[3 * wheel + 1], _gearPoints[3 * wheel + 2]));
            // This damping runs once per touching wheel, so with four wheels on the ground the
            // horizontal velocity is multiplied by RollBrake four times in one tick.
            Velocity[0] = ((X87)Velocity[0] * RollBrake).F;
            Velocity[1] = ((X87)Velocity[1] * RollBrake).F;
            Momentum[0] = ((X87)Momentum[0] * SpinDamping).F;
            Momentum[1] = ((X87)Momentum[1] * SpinDamping).F;
            Momentum[2] = ((X87)Momentum[2] * SpinDamping).F;
        }
        // The raise is committed after every force has been pushed and moves only the vertical
        // coordinate.
        if (lifted)
            Commit(Position[0], Position[1], X87.Add(Position[2], lift), BroadPhaseRadius());
    }
}
