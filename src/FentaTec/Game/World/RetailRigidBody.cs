/*
 * Simulates a wheeled car body one tick at a time and reports how its drawn wheels should spin and
 * lift. Tick eases throttle and steering toward their targets, then UpdateWheels casts one
 * vertical ray per enabled wheel that has a contact point. Each hit becomes a spring force, a
 * compression and contact flags, and grounded wheels go on to WheelDrive for drive and grip
 * forces. Queued rays, their wheel indices and their results share slot numbers in the body's
 * scratch arrays.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One ray's answer as written by CastRays; the wheel pass clears each slot first and reads only
/// Hit, Distance and the normal components.
/// </summary>
public struct RetailRayResult
{
    public object? Struck { get; set; }
    public FentaTec.Core.Numerics.Vector3d Point { get; set; }
    public bool HasFrontMaterial { get; set; }
    public bool Hit { get; set; }
    public double Distance { get; set; }
    public float NormalX { get; set; }
    public float NormalY { get; set; }
    public float NormalZ { get; set; }
    public bool HasSurface { get; set; }
    public int Material { get; set; }
    public float SurfaceForce { get; set; }
}

/// <summary>
/// One axis-led movement probe.
/// </summary>
public sealed class RetailCarPoint
{
    /// <summary>
    /// Chooses which steering direction slows this point under skid steer: side 1 for steering
    /// above 0.01, side 0 for steering below −0.01.
    /// </summary>
    public int Side { get; set; }
    public float Restitution { get; set; }
    /// <summary>
    /// Cleared for a point whose wheel is cast this tick and set for a point whose wheel is
    /// disabled.
    /// </summary>
    public bool Collides { get; set; }
    public bool IsCollisionPoint { get; set; }
    public bool Contact { get; set; }
    public float FrictionX { get; set; }
    public float FrictionY { get; set; }
    public float[] Position { get; } = new float[3];
    public float Distance { get; set; }
    /// <summary>
    /// Current wheel travel; it rises straight to a larger measure but falls only 95% of the way
    /// toward a smaller one each tick.
    /// </summary>
    public float Compression { get; set; }
    public float[] Normal { get; } = new float[3];
}

/// <summary>One dynamic wheel anchor in the retail car-local frame.</summary>
public sealed class RetailCarWheel
{
    public bool Enabled { get; set; }
    public bool Contact { get; set; }
    public float[] Normal { get; } = new float[3];
    /// <summary>
    /// The mount position with 1638.4 added to Z, handed to WheelDrive; like Normal, it is
    /// refreshed only while the wheel is grounded.
    /// </summary>
    public float[] Point { get; } = new float[3];
}

public sealed class RetailCarDefinition
{
    public float Mass { get; set; }
    public float SleepSpeed { get; set; }
    public float SleepSpin { get; set; }
    public FentaTec.Game.Physics.Wing[] Aero { get; set; } = [];
    public FentaTec.Game.Physics.CarWheelTypeDefinition[] Wheels { get; set; } = [];
    /// <summary>
    /// A retention r blends value = (1 − r)·target + r·value each tick; with r = 0.9, target 1 and
    /// value 0, the value goes to 0.1, then 0.19.
    /// </summary>
    public float SteeringRetention { get; set; }
    public float EngineForce { get; set; }
    public float ThrottleRetention { get; set; }
    public bool SkidSteer { get; set; }
}

public sealed partial class RetailCarBody : RetailRigidBody
{
    public const int MaxWheels = 16;
    public const float LinearRetention = 0.97f;
    public const float AngularRetention = 0.9f;

    public RetailCarWheel[] Wheels { get; } = new RetailCarWheel[MaxWheels];

    public RetailCarBody(RetailCarDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        for (int i = 0; i < MaxWheels; i++) Wheels[i] = new RetailCarWheel();
    }

    protected override float TypeMass => Definition.Mass;
    protected override float SleepSpeed => Definition.SleepSpeed;
    protected override float SleepSpin => Definition.SleepSpin;
    protected override FentaTec.Game.Physics.Wing[] AeroSurfaces => Definition.Aero;
    public RetailCarDefinition Definition { get; }
    public float Throttle { get; set; }
    public float Steering { get; set; }
    public float ThrottleTarget { get; set; }
    public float SteeringTarget { get; set; }
    public bool Handbrake { get; set; }
    /// <summary>
    /// Divides the engine force among the driven wheels; at zero, no wheel gets engine drive.
    /// </summary>
    public int DrivenWheels { get; set; }
    public float WheelDrop { get; set; }

    /// <summary>
    /// Speed used to spin a drawn wheel. Grounded wheels use the body velocity of their own
    /// contact point; skid-steer cars scale it by the steering side factor.
    /// </summary>
    public double DrawnWheelSpeed(int wheel)
    {
        FentaTec.Game.Physics.CarWheelTypeDefinition type = Definition.Wheels[wheel];
        int point = DrawnWheelPoint(wheel);
        double speed = 0.0;
        // Past contact point 22, or without contact, an engine wheel shows the drive it would
        // give. For throttle 0.5, gravity 10, engine force 4 and two driven wheels, that is
        // 0.5·10·4/2·0.6 = 6.
        if (point < 22 && Points[point].Contact)
        {
            float[] p = Points[point].Position;
            PointVelocity(p[0], p[1], p[2], out float vx, out float vy, out float vz);
            speed = Math.Sqrt(((X87)vx * (X87)vx + (X87)vy * (X87)vy + (X87)vz * (X87)vz).Value);
        }
        else if (type.IsEngine && DrivenWheels > 0)
        {
            speed = ((X87)Throttle * (X87)Gravity * (X87)Definition.EngineForce / (X87)(float)DrivenWheels * (X87)0.6f).Value;
        }
        if (Definition.SkidSteer && point < 22) speed *= SkidSteerFactor(point).Value;
        return speed;
    }

    /// <summary>
    /// Lift is the contact point's compression less WheelDrop, or −WheelDrop when the point index
    /// is 22 or more.
    /// </summary>
    public double DrawnWheelLift(int wheel)
    {
        int point = DrawnWheelPoint(wheel);
        if (point >= 22) return -WheelDrop;
        return ((X87)Points[point].Compression - (X87)WheelDrop).Value;
    }

    /// <summary>
    /// A negative contact point c is read as −10 − c, so −12 names point 2.
    /// </summary>
    int DrawnWheelPoint(int wheel)
    {
        int contactPoint = Definition.Wheels[wheel].ContactPoint;
        if (contactPoint >= 0) return contactPoint;
        return -10 - contactPoint;
    }

    public void Tick(IRetailCarWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        RetailCarDefinition d = Definition;
        // Cleared first so that nothing from the previous tick is left in it.
        PushedForces.Clear();
        Throttle = (((X87)1f - (X87)d.ThrottleRetention) * (X87)ThrottleTarget + (X87)d.ThrottleRetention * (X87)Throttle).F;
        Steering = (((X87)1f - (X87)d.SteeringRetention) * (X87)SteeringTarget + (X87)Steering * (X87)d.SteeringRetention).F;
        // Once released, the throttle only decays geometrically, so below 0.01 it is snapped to
        // zero to let it settle.
        if (ThrottleTarget == 0f && MathF.Abs(Throttle) < 0.01f) Throttle = 0f;
        UpdateWheels(world);
        // Rays, compression and any Z push are already applied here, so a sleeping car keeps its
        // wheels current; only aero and Step are skipped.
        if (IsAsleep()) return;
        if (d.Aero.Length > 0) ApplyAero(-Velocity[0], -Velocity[1], -Velocity[2]);
        Step(world, Gravity, LinearRetention, AngularRetention);
    }

    void UpdateWheels(IRetailCarWorld world)
    {
        RetailCarDefinition d = Definition;
        float[] m = M;
        // Number of rays queued; slot q of the start, end, index and result arrays belongs to
        // wheel _indices[q].
        int queued = 0;
        bool staticRespond = false;
        // Holds the largest 4096 − distance among wheels hit within 4096 of the ray top; starting
        // at MinValue lets the first such wheel set it.
        double staticPush = double.MinValue;
        int wheels = Math.Min(d.Wheels.Length, MaxWheels);
        for (int i = 0; i < wheels; i++)
        {
            FentaTec.Game.Physics.CarWheelTypeDefinition wheel = d.Wheels[i];
            int point = wheel.ContactPoint;
            bool enabled = Wheels[i].Enabled;
            if (point >= 0 && enabled)
            {
                X87 castLength = (X87)wheel.MaxSpringDistance + (X87)2048.0;
                float[] mount = Points[point].Position;
                // The mount offset is multiplied by M's rows and added to Position to give the
                // ray's X and Y and the mount's Z.
                double x = ((X87)m[0] * (X87)mount[0] + (X87)m[2] * (X87)mount[2] + (X87)m[1] * (X87)mount[1]).Value;
                double y = ((X87)m[3] * (X87)mount[0] + (X87)m[5] * (X87)mount[2] + (X87)m[4] * (X87)mount[1]).Value;
                double localZ = ((X87)m[6] * (X87)mount[0] + (X87)m[8] * (X87)mount[2] + (X87)m[7] * (X87)mount[1]).Value;
                double worldX = ((X87)Position[0] + (X87)x).Value, worldY = ((X87)Position[1] + (X87)y).Value;
                X87 mountZ = (X87)Position[2] + (X87)localZ;
                // The ray starts MaxSpringDistance + 4096 above the mount and ends 2048 below it.
                // With a spring of 1000 and the mount at 0, it runs from 5096 down to −2048.
                double rayTop = ((X87)wheel.MaxSpringDistance + mountZ + (X87)4096.0).Value;
                double rayBottom = ((X87)rayTop - castLength - (X87)4096.0).Value;
                Points[point].Collides = false;
                _starts[queued] = new(worldX, worldY, rayTop);
                _ends[queued] = new(worldX, worldY, rayBottom);
                _indices[queued++] = i;
            }
            else if (!enabled && point >= 0)
            {
                Points[point].Collides = true;
            }
        }

        Span<RetailRayResult> queryResult = _results.AsSpan(0, queued);
        queryResult.Clear();
        world.CastRays(this, _starts.AsSpan(0, queued), _ends.AsSpan(0, queued), queryResult);
        for (int query = 0; query < queued; query++)
        {
            int i = _indices[query];
            FentaTec.Game.Physics.CarWheelTypeDefinition wheel = d.Wheels[i];
            float springMaximum = wheel.MaxSpringDistance;
            int point = wheel.ContactPoint;
            RetailCarPoint attachment = Points[point];
            float measured = 0.0f;
            bool hasSurface = false, contacted = false;
            ref RetailRayResult hit = ref _results[query];
            if (hit.Hit)
            {
                double distance = hit.Distance;
                // Distance is counted from the ray top. A hit within the first 4096 sets full
                // compression, and its shortfall 4096 − distance goes toward the body's Z push.
                if (distance < 4096.0)
                {
                    X87 push = (X87)4096.0 - (X87)distance;
                    measured = springMaximum;
                    hasSurface = contacted = true;
                    staticRespond = true;
                    if (staticPush < push.Value) staticPush = push.Value;
                }
                else if (distance > 4096.0)
                {
                    // Between 4096 and spring + 4096, the compression is how far short of that far
                    // mark the hit lies; spring 1000 and distance 4500 give 500.
                    X87 raySurfaceDistance = (X87)springMaximum + (X87)4096f;
                    if (raySurfaceDistance.Value > distance)
                    {
                        contacted = true;
                        measured = (raySurfaceDistance - (X87)distance).F;
                    }
                }

                if (contacted)
                {
                    // The spring force scales with the compressed fraction, so 500 of 1000 gives
                    // half of stiffness · mass · gravity.
                    float push = ((X87)measured / (X87)springMaximum * (X87)wheel.SpringStiffness * (X87)d.Mass * (X87)Gravity).F;
                    // A wheel hit within the first 4096 is stiffened by 2 − distance/4096, so
                    // distance 2048 gives 1.5 times the push and distance 0 gives twice.
                    if (hasSurface) push = (((X87)2f - (X87)distance * (X87)(1.0 / 4096.0)) * (X87)push).F;
                    // The spring acts on Z only, at the contact point's position.
                    Push(RetailRigidBody.Force(0, 0, push,
                        attachment.Position[0], attachment.Position[1], attachment.Position[2]));
                }
            }

            float current = attachment.Compression;
            if (X87.Abs((X87)current - (X87)measured).Value > 0.001f)
            {
                // With current 800 and measured 0, the compression becomes 40; the 0.001 threshold
                // leaves near-equal values alone.
                attachment.Compression = measured > current ? measured : ((X87)current * (X87)0.05f + (X87)measured * (X87)0.95f).F;
            }

            RetailCarWheel output = Wheels[i];
            output.Contact = contacted;
            attachment.Contact = contacted;
            if (contacted)
            {
                float[] normal = output.Normal;
                normal[0] = hit.NormalX; normal[1] = hit.NormalY; normal[2] = hit.NormalZ;
                RetailRigidBody.Normalise(normal);
                output.Point[0] = attachment.Position[0];
                output.Point[1] = attachment.Position[1];
                output.Point[2] = ((X87)attachment.Position[2] + (X87)1638.4f).F;
                // A single grounded wheel is enough to set ContactCount to 1.
                ContactCount = 1;
                WheelDrive(i, point);
            }
        }

        if (staticRespond)
        {
            // Z is raised once by the deepest push among all wheels, and the new position is
            // committed with the broad-phase radius.
            double z = ((X87)Position[2] + (X87)staticPush).Value;
            Commit(Position[0], Position[1], z, BroadPhaseRadius());
        }
    }

    /// <summary>
    /// The drive and grip of grounded wheel <paramref name="wheel"/> at contact point
    /// <paramref name="point"/>. The wheel faces the body's forward (+Y) axis, turned by its
    /// maximum angle times the steering for a steering wheel, laid into the contact plane. A driven
    /// wheel pushes along that heading with its share of the engine force
    /// (<c>throttle · g · engine force / driven wheels</c>, scaled by the skid-steer factor of a
    /// crawler). Every grounded wheel grips against the slip of its contact point along the ground:
    /// across the wheel by the point's X friction, along it by its Y friction (the X friction
    /// while the handbrake is on), up to 0.24 of the load the contact carries and never more than
    /// stops the slip in one tick.
    /// </summary>
    void WheelDrive(int wheel, int point)
    {
        RetailCarDefinition d = Definition;
        FentaTec.Game.Physics.CarWheelTypeDefinition type = d.Wheels[wheel];
        RetailCarWheel output = Wheels[wheel];
        RetailCarPoint contact = Points[point];
        float[] m = M;
        float[] n = output.Normal;
        float[] at = output.Point;

        // The contact normal in the body's frame (m turns body axes into the world's).
        X87 nx = (X87)m[0] * (X87)n[0] + (X87)m[3] * (X87)n[1] + (X87)m[6] * (X87)n[2];
        X87 ny = (X87)m[1] * (X87)n[0] + (X87)m[4] * (X87)n[1] + (X87)m[7] * (X87)n[2];
        X87 nz = (X87)m[2] * (X87)n[0] + (X87)m[5] * (X87)n[1] + (X87)m[8] * (X87)n[2];

        // The heading: +Y turned toward +X by the steering angle, with the normal's part removed.
        X87 gamma = type.IsSteering ? (X87)type.MaxAngleRadians * (X87)Steering : (X87)0f;
        X87 hx = (X87)Math.Sin(gamma.Value), hy = (X87)Math.Cos(gamma.Value), hz = (X87)0f;
        X87 onto = hx * nx + hy * ny + hz * nz;
        hx -= nx * onto;
        hy -= ny * onto;
        hz -= nz * onto;
        X87 length = X87.Sqrt(hx * hx + hy * hy + hz * hz);
        // A heading parallel to the normal leaves nothing after projection, such as an unsteered
        // wheel whose contact normal lies along body Y, and the wheel then gives no force.
        if (length.Value <= 1e-6)
        {
            return;
        }

        hx /= length;
        hy /= length;
        hz /= length;
        // Across the wheel: the heading crossed with the normal.
        X87 sx = hy * nz - hz * ny, sy = hz * nx - hx * nz, sz = hx * ny - hy * nx;

        X87 fx = (X87)0f, fy = (X87)0f, fz = (X87)0f;
        if (type.IsEngine && DrivenWheels > 0 && Throttle != 0f)
        {
            X87 thrust = (X87)Throttle * (X87)Gravity * (X87)d.EngineForce / (X87)(float)DrivenWheels;
            if (d.SkidSteer) thrust *= SkidSteerFactor(point);
            fx += hx * thrust;
            fy += hy * thrust;
            fz += hz * thrust;
        }

        // The contact point's velocity along the ground, in the body's frame.
        PointVelocity(at[0], at[1], at[2], out float vx, out float vy, out float vz);
        X87 bx = (X87)m[0] * (X87)vx + (X87)m[3] * (X87)vy + (X87)m[6] * (X87)vz;
        X87 by = (X87)m[1] * (X87)vx + (X87)m[4] * (X87)vy + (X87)m[7] * (X87)vz;
        X87 bz = (X87)m[2] * (X87)vx + (X87)m[5] * (X87)vy + (X87)m[8] * (X87)vz;
        X87 across = bx * sx + by * sy + bz * sz;
        X87 along = bx * hx + by * hy + bz * hz;
        X87 slip = X87.Sqrt(across * across + along * along);
        // The load uses the world normal's Z: flat ground (0,0,1) carries the full mass · gravity,
        // and a 45° slope carries about 0.71 of it.
        X87 load = (X87)TypeMass * (X87)Gravity * X87.Abs((X87)n[2]);
        if (slip.Value > 0 && load.Value > 0)
        {
            X87 acrossGrip = across * (X87)contact.FrictionX;
            // With the handbrake on, grip along the wheel uses FrictionX as well, so both
            // directions grip alike.
            X87 alongGrip = along * (X87)(Handbrake ? contact.FrictionX : contact.FrictionY);
            X87 grip = X87.Sqrt(acrossGrip * acrossGrip + alongGrip * alongGrip);
            if (grip.Value > 0)
            {
                X87 most = (X87)0.24f * load;
                X87 stop = slip * (X87)TypeMass;
                // The friction force then has magnitude min(most, stop). With mass 1000 and
                // gravity 10 on flat ground the cap is 2400, so a slip of 1 gives 1000 and a slip
                // of 5 gives 2400.
                X87 scale = (most.Value < stop.Value ? most : stop) / grip;
                fx -= (sx * acrossGrip + hx * alongGrip) * scale;
                fy -= (sy * acrossGrip + hy * alongGrip) * scale;
                fz -= (sz * acrossGrip + hz * alongGrip) * scale;
            }
        }

        Push(Force(fx.F, fy.F, fz.F, at[0], at[1], at[2]));
    }

    /// <summary>
    /// Gives 1 − 2·steering for side-1 points when steering is above 0.01, 1 + 2·steering for
    /// side-0 points when it is below −0.01, and 1 otherwise. For example, steering 0.25 halves
    /// side 1, and full steering reverses it.
    /// </summary>
    X87 SkidSteerFactor(int i)
    {
        float steering = Steering;
        int side = Points[i].Side;
        if (steering > 0.01f)
        {
            if (side == 1)
            {
                X87 factor = (X87)0.5f - (X87)steering;
                return factor + factor;
            }
            return (X87)1f;
        }
        if (steering < -0.01f && side == 0)
        {
            X87 factor = (X87)steering + (X87)0.5f;
            return factor + factor;
        }
        return (X87)1f;
    }
}
