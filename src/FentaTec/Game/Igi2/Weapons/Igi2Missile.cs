using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>A guided missile in flight (<c>MISSILE.CPP</c> <c>MissileMove2</c>):
/// per-frame steering, thrust, wing lift, and tail smoke, ending in a fragmentation
/// <see cref="Igi2ExplosionWorld"/> explosion on contact, or dropped when no ground lies below it.
/// Travel queries use its own <see cref="Igi2PhysicsWorld"/> façade with a derived
/// <see cref="Igi2PhysicsWorld.Includes"/> that exempts what the shooter's shots exempt and other
/// missiles.</summary>
public sealed partial class Igi2Missile : IDynamicTask
{
    public const float Gravity = 44.600887f;                                         // MISSILE.CPP IGI2_GRAVITATION_ACCELERATION
    public const double MetresPerSecond = 136.53334045410156;                        // MISSILE.CPP LaunchMissile
    public const string FragmentModel = "1009_01_1";                                 // MISSILE.CPP MissileMove2
    public const string BlastSound = "explo_03_l";                                   // MISSILE.CPP MissileMove2
    public const int Direct = 0;
    public const int Hind = 1;
    public const int Ballistic = 2;
    public const int AntiTank = 3;
    private const double AirResistanceCoefficient = 0.000327f;                       // MISSILE.CPP MissileMove
    private readonly Wing[] _wings = new Wing[8];                                    // the type's wings, the mirrored pair at 2 and 3
    private readonly Igi2ExplosionWorld _explosions;
    private readonly Igi2PhysicsWorld _world;
    private readonly IgiRandom _stream;
    private readonly IIgi2WeaponOwner _shooter;
    private readonly Igi2WeaponTypeTask _weaponType;
    private readonly Func<int> _levelTick;
    private readonly MefModel? _model;
    private readonly Particle2DSystem? _smoke;
    private readonly WorldLineTrace _below = new(1);                                 // the downward ray (MISSILE.CPP MissileMove2)
    private readonly Vector3d _target;
    private float _realDeltaAlpha, _realDeltaBeta, _realDeltaGamma, _idealDeltaAlpha, _idealDeltaGamma;
    private float _realThrust = 1f;
    private int _smokeTick;

    /// <param name="launch"><c>MISSILE.CPP</c> <c>LaunchMissile</c>.</param>
    /// <param name="model">The projectile model's name (<c>MOVING_OBJECT</c>).</param>
    /// <param name="type">The projectile's physics type.</param>
    /// <param name="missile">The projectile data.</param>
    /// <param name="drawn">The projectile's drawn model, for the tail magic vertices.</param>
    /// <param name="world">The physics world the missile travels in.</param>
    /// <param name="explosions">The explosion world (for the contact explosion and the smoke particles).</param>
    /// <param name="stream">The simulation stream, for the wobble and the smoke.</param>
    /// <param name="levelTick">The world's frame counter.</param>
    public Igi2Missile(in Igi2ProjectileLaunch launch, string model, PhysicsObjectType type, MissileTypeDefinition missile, MefModel? drawn, Igi2PhysicsWorld world, Igi2ExplosionWorld explosions, IgiRandom stream, Func<int> levelTick)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(missile);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(explosions);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(levelTick);
        Model = model;
        Type = missile;
        _model = drawn;
        _explosions = explosions;
        _stream = stream;
        _levelTick = levelTick;
        _shooter = launch.Thrower;
        _weaponType = launch.WeaponType;
        IIgi2WeaponOwner shooter = _shooter;
        Func<object, bool> lines = Igi2GunShot.WeaponCollisionIncludes(new FentaTec.Game.Weapons.WeaponCollisionQuery(shooter, shooter, 1f));
        _world = world with { Includes = owner => lines(owner) && owner is not Igi2Missile };

        float[] o = launch.Orientation;
        Body = new Igi2PhysicsObject(type, drawn, launch.Position, Vector3f.One);
        // Only the first nine floats are copied into the body's orientation, so the launch
        // orientation must hold at least nine; a shorter array throws here.
        o.AsSpan(0, 9).CopyTo(Body.Orientation);
        // The previous pose is reset to the launch pose, so the first frame does not register
        // movement from wherever the body was built.
        Body.ResetLast();
        for (int i = 0; i < missile.Vehicle.Wings.Count && i < _wings.Length; i++)
        {
            _wings[i] = missile.Vehicle.Wings[i];
        }

        // Slots 2 and 3 are always overwritten with copies of wings 0 and 1 mirrored in Y, even
        // when the type lists four or more wings.
        _wings[2] = _wings[0] with { Position = new Vector3f(_wings[0].Position.X, -_wings[0].Position.Y, _wings[0].Position.Z) };
        _wings[3] = _wings[1] with { Position = new Vector3f(_wings[1].Position.X, -_wings[1].Position.Y, _wings[1].Position.Z) };
        Fuel = missile.Fuel;
        Vector3d position = launch.Position;
        // The target lies far along the launch's second orientation column: 4096000 units for
        // guidance 0, ten times that for any other guidance.
        _target = missile.Guidance == 0
            ? new Vector3d(o[1] * 4096000.0 + position.X, o[4] * 4096000.0 + position.Y, o[7] * 4096000.0 + position.Z)
            : new Vector3d(o[1] * 40960000.0 + position.X, o[4] * 40960000.0 + position.Y, o[7] * 40960000.0 + position.Z);
        float speed = launch.Speed;
        // The launch speed is scaled by MetresPerSecond along the same column; a speed of 1 gives
        // about 136.5 units per frame.
        Body.Body.Velocity = new Vector3f((float)((double)o[1] * speed * MetresPerSecond), (float)((double)o[4] * speed * MetresPerSecond), (float)((double)o[7] * speed * MetresPerSecond));
        Body.Body.UpdateSpeedApproximation();
        if (missile.SmokeSize != 0f && missile.SmokeLifeTime != 0f)
        {
            // Growth per particle frame is spread over the lifetime at 30 frames per second; for
            // example, size 1 to end size 4 over 2 seconds gives (4/1 − 1)/60 = 0.05.
            float growth = (float)((missile.SmokeEndSize / (double)missile.SmokeSize - 1d) / (missile.SmokeLifeTime * 30d));
            _smoke = explosions.Particles?.New(missile.SmokeSprite, false, 0, new Vector3f(0f, 0f, 0.021777777f), new Vector3f(12.7f, 12.7f, 12.7f), missile.SmokeSize, missile.SmokeSize, 2048000f, 0x1000008, 0, growth, 0f, 2000, null);
        }
    }

    /// <summary>The projectile's data file.</summary>
    public string Model { get; }

    /// <summary>The projectile's type.</summary>
    public MissileTypeDefinition Type { get; }

    /// <summary>The flying body.</summary>
    public Igi2PhysicsObject Body { get; }

    /// <summary>The missile's fuel.</summary>
    public float Fuel { get; private set; }

    /// <summary>The missile's position.</summary>
    public Vector3d Position => Body.Position;

    /// <summary>The flight sound, if the type has one (<c>MissileMove</c>).</summary>
    public Igi2Sound? FlightSound { get; private set; }

    /// <summary>Lets the missile start its flight sound (<c>MISSILE.CPP</c> <c>MissileMove</c>).</summary>
    public void StartSound(Igi2Sounds? sounds)
    {
        // An empty sound name starts no sound, so FlightSound stays null.
        if (sounds != null && Type.Sound.Length != 0)
        {
            FlightSound = sounds.New(Type.Sound, Position, () => Position);
        }
    }

    /// <inheritdoc />
    public bool Run()
    {
        bool flying = Fly();
        if (!flying)
        {
            // The sound is stopped as soon as the flight ends, whether by an explosion or by the
            // ground check.
            FlightSound?.Delete();
            FlightSound = null;
        }

        return flying;
    }

    // MISSILE.CPP MissileMove2 (steering, smoke, the contact explosion, the ground check) + MissileMove (move/airflow).
    private bool Fly()
    {
        // Steering runs before Move, so this frame's ideal deltas feed the smoothing in Move.
        Steer();
        // Smoke is emitted only while fuel remains; after burnout the trail stops.
        if (Fuel != 0f && Type.Smoke != 0)
        {
            AddSmoke();
        }

        Move();
        if (Body.ContactCount != 0)
        {
            Vector3d position = Body.Position;
            // The ground under the blast is looked for within 12288 units below the contact point.
            WorldIntersection below = Below(position, -12288d);
            bool ballistic = Type.Guidance == 2;          // a ballistic missile's weaker, wider blast
            _explosions.New(position, 1, 1, ballistic ? 0.6f : 5f, ballistic ? 40960f : 8192f, ballistic ? 40960f : 12288f, 6144f, 10, 5, below, FragmentModel, BlastSound, 20, 1026, 307200f, _weaponType, _shooter, Igi2ExplosionFalloff.Linear);
            return false;
        }

        // The long ground check runs only every 32nd level tick; a miss drops the missile with no
        // explosion.
        if ((_levelTick() & 31) == 0 && !Below(Body.Position, -4096000d).IsHit)
        {
            return false;
        }

        return true;
    }

    // MISSILE.CPP MissileMove2, the line test straight down from the missile.
    private WorldIntersection Below(Vector3d at, double distance)
    {
        _below.Starts[0] = at;
        _below.Count = 1;
        // One start with one distance means only the first intersection is read back.
        _world.Query.NextZ(_below, new[] { distance }, uint.MaxValue);
        WorldIntersection hit = _below.Intersections[0];
        // The hit is copied field by field so the result does not share the reused trace's state,
        // which the next call overwrites.
        return new WorldIntersection { HitObject = hit.HitObject, Position = hit.Position, Normal = hit.Normal, IsHit = hit.IsHit, Distance = hit.Distance, EnterMaterial = hit.EnterMaterial, LeaveMaterial = hit.LeaveMaterial, Face = hit.Face };
    }

    /// <summary>
    /// Sets this frame's ideal turn toward the launch target: a ballistic missile (guidance 2)
    /// lobs toward it, any other flies straight at it.
    /// </summary>
    private void Steer()
    {
        if (Type.Guidance == 2)
            Lob(_target);
        else
            TowardTarget(_target);
    }

    // MISSILE.CPP MissileMove2, the ballistic aim: an eighth of the range added to the target's height.
    private void Lob(Vector3d target)
    {
        Vector3d position = Body.Position;
        // Each coordinate is rounded to float before subtracting, so the lob height follows
        // single-precision positions.
        double dx = (double)(float)target.X - (float)position.X;
        double dy = (double)(float)target.Y - (float)position.Y;
        double dz = (double)(float)target.Z - (float)position.Z;
        // The target is raised by an eighth of the straight-line distance; for example, a target
        // 8000 units away is aimed 1000 units above.
        double lob = Math.Sqrt(dy * dy + dz * dz + dx * dx) * 0.125;
        TowardTarget(new Vector3d(target.X, target.Y, lob + target.Z));
    }

    // MISSILE.CPP MissileMove2's steering toward a target, in the missile's own axes, each delta
    // clamped to ±1.
    private void TowardTarget(Vector3d target)
    {
        Vector3d position = Body.Position;
        float[] o = Body.Orientation;
        double x = target.X - position.X;
        double y = target.Y - position.Y;
        double z = target.Z - position.Z;
        // These are the target offset projected onto the orientation's rows, giving it in the
        // missile's own axes.
        double px = o[0 + 6] * z + o[0 + 3] * y + o[0] * x;
        double pz = o[1 + 6] * z + o[1 + 3] * y + o[1] * x;
        double tt = o[2 + 6] * z + o[2 + 3] * y + o[2] * x;
        double alpha = Igi2Pose.CalcAlpha(pz, tt);
        double gamma = Igi2Pose.CalcGamma(px, pz);
        _idealDeltaAlpha = (float)Math.Clamp(alpha, -1d, 1d);
        _idealDeltaGamma = (float)Math.Clamp(gamma, -1d, 1d);
    }

    // MISSILE.CPP MissileMove — steering to the realized deltas, thrust as force.
    private void Move()
    {
        MissileTypeDefinition m = Type;
        // Below 0.7 thrust the start/stop inertia applies; from 0.7 up the normal thrust inertia
        // applies.
        float inertia = _realThrust >= 0.7f ? m.Vehicle.ThrustInertia : m.Vehicle.ThrustStartStopInertia;
        // Thrust eases toward 1 from either side and never overshoots it.
        if (_realThrust < 1f)
        {
            _realThrust += inertia;
            if (_realThrust > 1f)
            {
                _realThrust = 1f;
            }
        }
        else if (_realThrust > 1f)
        {
            _realThrust -= inertia;
            if (_realThrust < 1f)
            {
                _realThrust = 1f;
            }
        }

        // Tiny thrust values are snapped to zero, so a zero thrust turns the engine force off
        // below.
        if (_realThrust < 0.001f)
        {
            _realThrust = 0f;
        }

        // Each real delta is an exponential blend: inertia 0 follows the ideal at once, and
        // inertia 1 never changes.
        _realDeltaAlpha = _idealDeltaAlpha * (1f - m.Vehicle.DeltaAlphaInertia) + m.Vehicle.DeltaAlphaInertia * _realDeltaAlpha;
        // Beta always eases toward zero, since nothing sets an ideal beta.
        _realDeltaBeta = 0f * (1f - m.Vehicle.DeltaBetaInertia) + m.Vehicle.DeltaBetaInertia * _realDeltaBeta;
        _realDeltaGamma = _idealDeltaGamma * (1f - m.Vehicle.DeltaGammaInertia) + m.Vehicle.DeltaGammaInertia * _realDeltaGamma;
        float[] o = Body.Orientation;
        if (_realDeltaAlpha != 0f || _realDeltaBeta != 0f || _realDeltaGamma != 0f)
        {
            // Deltas in ±1 scale the per-frame maximum turn, given in degrees and converted to
            // radians.
            float a = _realDeltaAlpha * m.Vehicle.MaxDeltaAlpha * (MathF.PI / 180f);
            float g = _realDeltaGamma * m.Vehicle.MaxDeltaGamma * (MathF.PI / 180f);
            float sinA = MathF.Sin(a), cosA = MathF.Cos(a);
            for (int i = 0; i < 9; i += 3)
            {
                float x = o[i], y = o[i + 1], z = o[i + 2];
                // The first loop rotates each row about the X axis by alpha, and the second
                // rotates about Z by gamma; the order matters because rotations do not commute.
                o[i] = 0f * z + 0f * y + x;
                o[i + 1] = cosA * y + sinA * z + 0f * x;
                o[i + 2] = -sinA * y + cosA * z + 0f * x;
            }

            float sinG = MathF.Sin(g), cosG = MathF.Cos(g);
            for (int i = 0; i < 9; i += 3)
            {
                float x = o[i], y = o[i + 1], z = o[i + 2];
                o[i] = cosG * x + sinG * y + 0f * z;
                o[i + 1] = -sinG * x + cosG * y + 0f * z;
                o[i + 2] = 0f * x + 0f * y + z;
            }
        }

        // Once fuel runs out the missile wobbles every frame, drifting off course.
        if (Fuel == 0f)
        {
            Wobble(o);
        }

        if (_realThrust != 0f && Fuel != 0f)
        {
            // Thrust pushes along local +Y, scaled by gravity, so MaxThrust works as a multiple of
            // weight.
            float force = m.Vehicle.MaxThrust * _realThrust * Gravity;
            Body.Body.AddForce(new PointForce(new Vector3f(0f, force, 0f), default));
        }

        float fuel = Fuel - m.Burn;
        // Fuel is clamped at zero, so the zero checks above become exact once it is spent.
        Fuel = fuel < 0f ? 0f : fuel;
        // An idle body skips both the wing lift and the physics update this frame.
        if (Body.IsIdle())
        {
            return;
        }

        if (m.Vehicle.Wings.Count != 0)
        {
            AirOnWings(o);
        }

        // The body update runs last, after the thrust and wing forces have been added.
        Body.Update(Gravity, 0.95f, 0.92f, _world);
    }

    // MISSILE.CPP MissileMove — the off-course wobble.
    private void Wobble(float[] m)
    {
        float r0 = (float)(ushort)_stream.NextRaw() * (1f / 65536f);
        float r1 = (float)(ushort)_stream.NextRaw() * (1f / 65536f);
        float r2 = (float)(ushort)_stream.NextRaw() * (1f / 65536f);
        // The offsets are not centred on zero (0.5, 0.7 and 0.3 minus a value in 0 to 1), so the
        // wobble leans one way on average.
        float yaw = (0.5f - r0) * 0.1f;
        float pitch = (0.7f - r1) * 0.1f;
        float roll = (0.3f - r2) * 0.1f;
        float[] r = EngineEuler.Rotation(yaw, pitch, roll);
        float[] product = new float[9];
        for (int i = 0; i < 3; i++)
        {
            for (int k = 0; k < 3; k++)
            {
                // This is the current orientation multiplied by the wobble rotation, each row by
                // r.
                product[3 * i + k] = (float)((double)r[6 + k] * m[3 * i + 2] + (double)r[3 + k] * m[3 * i + 1] + (double)r[k] * m[3 * i]);
            }
        }

        product.CopyTo(m, 0);
    }

    // MISSILE.CPP MissileMove — the lift on the wings; the airflow is brought into the missile's
    // own axes by the orientation's transpose.
    private void AirOnWings(float[] m)
    {
        Vector3f v = Body.Body.Velocity;
        // The airflow is the opposite of the velocity.
        float vx = -v.X, vy = -v.Y, vz = -v.Z;
        Vector3f product = new(m[6] * vz + m[3] * vy + m[0] * vx, m[7] * vz + m[1] * vx + m[4] * vy, m[8] * vz + m[2] * vx + m[5] * vy);
        double speed = Igi2RigidBody.FastLength(product).Value;
        // The lift factor grows with the square of speed; for example, 1000 units per frame gives
        // 1000² × 0.000327 = 327.
        float area = (float)(speed * speed * AirResistanceCoefficient);
        // Zero or NaN airflow adds no lift.
        if (!(area > 0f))
        {
            return;
        }

        Vector3f normal = product;
        if (product.X != 0f || product.Y != 0f || product.Z != 0f)
        {
            float inv = 1f / MathF.Sqrt(product.X * product.X + product.Y * product.Y + product.Z * product.Z);
            normal = new Vector3f(product.X * inv, product.Y * inv, product.Z * inv);
        }

        // Only as many wings as the type lists are used, so mirrored slots past that count are
        // ignored.
        for (int i = 0; i < Type.Vehicle.Wings.Count && i < _wings.Length; i++)
        {
            Wing wing = _wings[i];
            if (wing.Area > 0f)
            {
                Vector3f axis = wing.Normal;
                // Each wing's lift follows how far the airflow lines up with the wing's normal,
                // and it is applied at the wing's position so it also turns the missile.
                float force = (normal.Y * axis.Y + normal.Z * axis.Z + normal.X * axis.X) * wing.Area * area;
                Body.Body.AddForce(new PointForce(new Vector3f(axis.X * force, axis.Y * force, axis.Z * force), wing.Position));
            }
        }
    }

    // MISSILE.CPP MissileMove2 — the tail smoke.
    private void AddSmoke()
    {
        _smokeTick++;
        // SmokeDensity is the number of frames between puffs; values of 1 or less give a puff
        // every frame.
        if (_smokeTick < (int)Type.SmokeDensity)
        {
            return;
        }

        _smokeTick = 0;
        float drift = (float)((ushort)_stream.NextRaw() * (1d / 65536d) * 0.3f + 0.15f);
        Vector3d point = SmokePoint();
        Igi2RigidBody body = Body.Body;
        // Puffs are spread along one frame's travel, about one per smoke size, and there is always
        // at least one.
        int count = (int)(body.Speed / Type.SmokeSize);
        if (count <= 1)
        {
            count = 1;
        }

        double invCount = 1d / (double)count;
        Vector3f velocity = body.Velocity;
        double stepX = invCount * velocity.X, stepY = invCount * velocity.Y, stepZ = invCount * velocity.Z;
        for (int i = 0; i < count; i++)
        {
            // These three draws are thrown away; they still move the stream forward, which keeps
            // later random values the same.
            _stream.NextRaw();
            _stream.NextRaw();
            _stream.NextRaw();
            // The lifetime is in 30-per-second frames, so it is scaled by 30 here.
            int age = (int)(Type.SmokeLifeTime * 30d);
            int colour = (int)(((ushort)_stream.NextRaw() * (1d / 65536d) * 0.3f + 0.6f) * Type.SmokeLifeTime * 30d);
            float yaw = (float)(ushort)_stream.NextRaw() * (1f / 65536f) * (float)(2d * Math.PI);
            float roll = ((float)0.5 - (float)(ushort)_stream.NextRaw() * (1f / 65536f)) * 0.037699115f;
            _smoke?.AddParticle(point, body.VelocityDirection, drift, roll, yaw, 1f, age, colour);
            // Each puff steps forward one fraction of this frame's velocity.
            point = new Vector3d(stepX + point.X, stepY + point.Y, stepZ + point.Z);
        }
    }

    // The smoke emitter: the model's magic vertex (the second when it has several, the first
    // mirrored in Y when it has one) in world space, else the missile's position.
    private Vector3d SmokePoint()
    {
        Vector3d position = Body.Position;
        int vertices = _model?.MagicVertexCount ?? 0;
        float[] o = Body.Orientation;
        if (vertices == 0 || _model == null)
        {
            return position;
        }

        // With a single vertex it is mirrored in Y, matching the mirrored wing pair.
        bool wing = vertices == 1;
        Vector3f vertex = default;
        if (!_model.TryGetMagicVertex(wing ? 0 : 1, out vertex))
        {
            return position;
        }

        float dy = wing ? -vertex.Y : vertex.Y;
        // The vertex is multiplied by the orientation's columns to bring it from model space into
        // world space.
        return new Vector3d(vertex.Z * o[2] + vertex.X * o[0] + dy * o[1] + position.X, vertex.Z * o[5] + vertex.X * o[3] + dy * o[4] + position.Y, vertex.Z * o[8] + vertex.X * o[6] + dy * o[7] + position.Z);
    }
}
