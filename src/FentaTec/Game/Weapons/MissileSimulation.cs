/*
 * Keeps up to 16 live missiles, steps them once per tick and collects the detonations each tick
 * produces. Spawn asks the Bodies callback for a physics body and seeds the missile from that
 * body's velocity, or, if no body comes back, takes a velocity from MissileFlight.LaunchVelocity.
 * Tick wraps a plain wall ray cast and hands off to TickWithMissileContext. Per missile,
 * TickWithMissileContext either drives its body through Fly against the car world from World, or
 * moves it with Advance and ray-tests walls and humans along the step. Each tick clears the
 * detonation list first, so read it after one tick and before the next.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

public sealed class MissileSimulation
{
    /// <summary>
    /// Spawn refuses once this many are live; missiles leave only during a tick or through Clear.
    /// </summary>
    public const int MaximumLive = 16;
    /// <summary>
    /// Only the Advance path checks Age against this; missiles driven by a body have no lifetime
    /// limit.
    /// </summary>
    public const int MaximumLifetimeTicks = 900;
    /// <summary>
    /// Subtracted from Z velocity before drag, and only for configs with Gravity set.
    /// </summary>
    const float GravityPerTick = 44.600887f;

    /// <summary>
    /// Iterated from the end on each tick so RemoveAt does not skip the next missile.
    /// </summary>
    readonly List<LiveMissile> _missiles = [];
    readonly List<MissileDetonation> _detonations = [];
    /// <summary>
    /// Ids start at 0 and go up by one only for each successful spawn; Clear does not reset this.
    /// </summary>
    long _nextId;
    /// <summary>
    /// Counts calls to TickWithMissileContext; Fly uses its low five bits to space out the terrain
    /// check.
    /// </summary>
    int _tick;

    public IReadOnlyList<LiveMissile> Missiles => _missiles;
    public IReadOnlyList<MissileDetonation> Detonations => _detonations;
    /// <summary>
    /// Invoked once per tick; a null result sends every missile through Advance, bodies included.
    /// </summary>
    public Func<IRetailCarWorld?>? World { get; set; }
    /// <summary>
    /// Gets model name, origin, launcher frame, speed in metres per second and target; null means
    /// no body.
    /// </summary>
    public Func<string, Vector3d, Matrix3f, float, Vector3d, RetailMissileBody?>? Bodies { get; set; }

    /// <summary>
    /// Returns false when 16 are live or the muzzle speed is zero or less. Muzzle speed feeds only
    /// that check and the Bodies call; the fallback path launches at config.LaunchMetresPerSecond.
    /// </summary>
    public bool Spawn(
        Vector3d origin,
        Vector3d target,
        MissileType type,
        float muzzleVelocityMetresPerSecond,
        Vector3f launcherAxis = default,
        string modelName = "110_02_1",
        MissileConfig? config = null,
        GameTask? collisionOwner = null,
        int sourceWeaponId = 0,
        float? launcherMetresPerSecond = null)
    {
        if (_missiles.Count >= MaximumLive || muzzleVelocityMetresPerSecond <= 0f) return false;
        // With no launcher axis given, the frame faces from origin toward target.
        Vector3f axis = launcherAxis == default ? (target - origin).ToVector3f().ReciprocalNormalizedOrSelf() : launcherAxis;
        Vector3f forward = axis;
        // An explicit launcher speed overrides the muzzle speed for the body.
        RetailMissileBody? profile = Bodies?.Invoke(
            modelName,
            origin,
            LauncherFrame(forward),
            launcherMetresPerSecond ?? muzzleVelocityMetresPerSecond,
            target);
        if (profile is not null)
        {
            _missiles.Add(new(
                _nextId++,
                origin,
                new Vector3f(profile.Velocity[0], profile.Velocity[1], profile.Velocity[2]),
                target,
                config ?? MissileConfig.ForType(type),
                modelName,
                collisionOwner)
            {
                SourceWeaponId = sourceWeaponId,
                Body = profile
            });
            return true;
        }
        config ??= MissileConfig.ForType(type);
        // Receives the caller's launcherAxis as given, possibly default, not the axis computed
        // above.
        Vector3f velocity = MissileFlight.LaunchVelocity(origin, target, type, config.LaunchMetresPerSecond, launcherAxis);
        // A zero launch velocity is accepted only for gravity configs, which then simply fall.
        if (velocity == default && !config.Gravity) return false;
        _missiles.Add(new(_nextId++, origin, velocity, target, config, modelName, collisionOwner)
        {
            SourceWeaponId = sourceWeaponId
        });
        return true;
    }

    /// <summary>
    /// Adapts a WorldRayCast that ignores which missile is tracing; every wall hit is reported as
    /// StaticObject.
    /// </summary>
    public void Tick(WorldRayCast? walls, Game.Player.HumanRayCast? humans)
    {
        MissileWorldTraceCast? traced = walls is null
            ? null
            : (LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit) =>
            {
                bool found = walls(from, to, out WorldRayHit raw);
                hit = found
                    ? WorldTraceHit.FromRayHit(new(from, to), raw, WorldTraceHitKind.StaticObject)
                    : default;
                return found;
            };
        TickWithMissileContext(traced, humans);
    }

    public void TickWithMissileContext(
        MissileWorldTraceCast? walls,
        Game.Player.HumanRayCast? humans)
    {
        // Detonations reflect only this tick.
        _detonations.Clear();
        _tick++;
        IRetailCarWorld? carWorld = World?.Invoke();
        for (int index = _missiles.Count - 1; index >= 0; index--)
        {
            LiveMissile missile = _missiles[index];
            // Stored before either movement path runs, so it always holds the start of this tick's
            // step.
            missile.PreviousPosition = missile.Position;
            missile.Age++;
            RetailMissileBody? body = missile.Body;
            // A body only takes over when a car world also exists.
            if (body is not null && carWorld is not null)
            {
                if (Fly(missile, body, carWorld, humans)) _missiles.RemoveAt(index);
                continue;
            }
            // Velocity is updated first, then used as this tick's displacement to form the swept
            // segment.
            Advance(missile);
            Vector3d next = new(
                missile.Position.X + missile.Velocity.X,
                missile.Position.Y + missile.Velocity.Y,
                missile.Position.Z + missile.Velocity.Z);
            WorldTraceHit wallHit = default;
            bool wallsHit = walls?.Invoke(missile, missile.Position, next, out wallHit) ?? false;
            Game.Player.HumanHit humanHit = default;
            bool humanHitFound = humans?.Invoke(missile.Position, next, out humanHit) == true;
            // The human hit wins when no wall is hit or the human is nearer. Example: human at 3,
            // wall at 5 gives a direct hit; at equal distance the wall wins.
            bool direct = humanHitFound && (!wallsHit || humanHit.Distance < wallHit.Distance);
            if (direct || wallsHit)
            {
                // A direct hit faces back along the flight path; a wall hit uses the surface
                // normal.
                Vector3f normal = direct
                    ? (missile.Velocity * -1f).ReciprocalNormalizedOrSelf()
                    : wallHit.Normal;
                // Damage factor 5, radius 10240 and falloff 7168 are the same for every
                // detonation; owner and placement are set only for wall hits.
                _detonations.Add(new(
                    direct ? humanHit.Position : wallHit.Position,
                    5f,
                    10240f,
                    7168f,
                    normal,
                    direct ? null : wallHit.Owner,
                    direct ? null : wallHit.Placement,
                    missile.SourceWeaponId));
                _missiles.RemoveAt(index);
            }
            else if (missile.Age >= MaximumLifetimeTicks)
            {
                // Expiry removes the missile with no detonation.
                _missiles.RemoveAt(index);
            }
            else
            {
                // Position moves only when the missile survives the tick.
                missile.Position = next;
            }
        }
    }

    /// <summary>
    /// Returns true when the missile must be removed. The body steps itself against the world, the
    /// missile copies its position and velocity, and a detonation follows if the body reports a
    /// strike or a human lies on the swept segment.
    /// </summary>
    bool Fly(
        LiveMissile missile,
        RetailMissileBody body,
        IRetailCarWorld world,
        Game.Player.HumanRayCast? humans)
    {
        body.Tick(world);
        Vector3d position = new(body.Position[0], body.Position[1], body.Position[2]);
        missile.Velocity = new(body.Velocity[0], body.Velocity[1], body.Velocity[2]);
        Game.Player.HumanHit hit = default;
        // Runs before Position is overwritten, so the segment spans this tick's move.
        bool humanHit = humans?.Invoke(missile.Position, position, out hit) == true;
        missile.Position = position;
        if (body.IsStruck || humanHit)
        {
            _detonations.Add(new(
                humanHit ? hit.Position : position,
                5f,
                10240f,
                7168f,
                (missile.Velocity * -1f).ReciprocalNormalizedOrSelf(),
                null,
                null,
                missile.SourceWeaponId));
            return true;
        }
        // True on every 32nd tick, for example ticks 32 and 64, and on the same tick for all body
        // missiles.
        if ((_tick & 31) == 0)
        {
            Span<RetailRayResult> terrain = new RetailRayResult[1];
            // Casts straight down 4.096e6 units; with no terrain below, the missile is removed
            // with no detonation.
            world.CastRays(body, [position], [new(position.X, position.Y, position.Z - 4.096e6)], terrain);
            return !terrain[0].Hit;
        }
        return false;
    }

    /// <summary>
    /// Pitch comes from Z and yaw from X and Y, with no roll. Example: forward (0,1,0) gives pitch
    /// 0 and yaw 0; (1,0,0) gives yaw −π/2. The clamp keeps Asin valid when Z is slightly beyond
    /// ±1.
    /// </summary>
    public static Matrix3f LauncherFrame(Vector3f forward)
    {
        float pitch = MathF.Asin(Math.Clamp(forward.Z, -1f, 1f));
        float yaw = MathF.Atan2(-forward.X, forward.Y);
        return Matrix3f.FromEngineEulerAngles(pitch, 0f, yaw);
    }

    /// <summary>
    /// A gravity config falls ballistically. Any other config keeps its speed along a heading, and
    /// guided types rebuild that heading toward Target.
    /// </summary>
    static void Advance(LiveMissile missile)
    {
        MissileConfig config = missile.Config;
        if (config.Gravity)
        {
            Vector3f velocity = missile.Velocity;
            // Example with drag 0.99: Z velocity 0 becomes −44.600887 × 0.99 ≈ −44.155.
            missile.Velocity = new(
                velocity.X * config.Drag,
                velocity.Y * config.Drag,
                (velocity.Z - GravityPerTick) * config.Drag);
            // The motor counts down here too, but it adds no thrust.
            if (missile.MotorRemainingTicks > 0) missile.MotorRemainingTicks--;
            return;
        }
        Vector3f direction = missile.Velocity.ReciprocalNormalizedOrSelf();
        // Every guided type revalidates the stored target ray once per tick.
        // It yaws only the velocity; speed and the powered/deceleration state
        // come separately.
        if (config.Type is MissileType.HeatSeeker or MissileType.RadioGuided or MissileType.LaserGuided)
        {
            float magnitude = missile.Velocity.Length;
            if (magnitude > 0f)
            {
                // Current speed in units per tick is turned into metres per second for
                // LaunchVelocity. Only its direction is used, and a zero result keeps the old
                // heading.
                Vector3f revalidated = MissileFlight.LaunchVelocity(missile.Position, missile.Target, config.Type, magnitude * Constants.IntegerTicksPerSecond / Constants.IntegerUnitsPerMetre, default);
                if (revalidated != default) direction = revalidated.ReciprocalNormalizedOrSelf();
            }
        }
        bool powered = missile.MotorRemainingTicks > 0;
        if (powered)
        {
            // Throttle ramps slowly until it reaches 0.7 and fast after that, capped at 1.
            float ramp = missile.Throttle >= 0.7f
                ? config.ThrottleRampFast
                : config.ThrottleRampSlow;
            missile.Throttle = MathF.Min(1f, missile.Throttle + ramp);
            missile.MotorRemainingTicks--;
        }

        // Cruise speed converted from metres per second to units per tick.
        float cruise = config.CruiseMetresPerSecond * Constants.IntegerUnitsPerMetre / Constants.IntegerTicksPerSecond;
        float magnitudeNow = missile.Velocity.Length;
        float target;
        if (powered)
        {
            float factor = missile.Throttle * (1f - config.Drag);
            // Speed closes on cruise by the fraction throttle × (1 − drag). Example: speed 10,
            // cruise 30, throttle 0.5, drag 0.9 gives 10 + 20 × 0.05 = 11.
            target = magnitudeNow + (cruise - magnitudeNow) * factor;
        }
        else
        {
            // Unpowered flight only decays. Example: speed 20 with drag 0.9 becomes 18.
            target = magnitudeNow * config.Drag;
        }
        missile.Velocity = new(direction.X * target, direction.Y * target, direction.Z * target);
    }

    /// <summary>
    /// Id and tick counters keep running.
    /// </summary>
    public void Clear()
    {
        _missiles.Clear();
        _detonations.Clear();
    }
}

/// <summary>
/// Holds one explosion: where it happened, its strength and reach, the surface it faces, the wall
/// owner and placement for wall hits, and the weapon that fired it.
/// </summary>
public readonly record struct MissileDetonation(
    Vector3d Position,
    float DamageFactor,
    float RadiusUnits,
    float FalloffUnits,
    Vector3f Normal = default,
    GameTask? DirectHitOwner = null,
    WorldPlacement? DirectHitPlacement = null,
    int SourceWeaponId = 0);

/// <summary>
/// Holds mutable per-missile state. The constructor starts PreviousPosition at the spawn point,
/// loads the motor with the config's burn ticks and leaves Throttle and Age at 0.
/// </summary>
public sealed class LiveMissile
{
    public LiveMissile(
        long id,
        Vector3d position,
        Vector3f velocity,
        Vector3d target,
        MissileConfig config,
        string modelName,
        GameTask? collisionOwner = null)
    {
        Id = id;
        Position = position;
        PreviousPosition = position;
        Velocity = velocity;
        Target = target;
        Config = config;
        ModelName = modelName;
        CollisionOwner = collisionOwner;
        MotorRemainingTicks = config.MotorBurnTicks;
    }

    public long Id { get; }
    public Vector3d Position { get; set; }
    public Vector3d PreviousPosition { get; set; }
    public Vector3f Velocity { get; set; }
    public Vector3d Target { get; }
    public MissileConfig Config { get; }
    public MissileType Type => Config.Type;
    public string ModelName { get; }
    public GameTask? CollisionOwner { get; }
    /// <summary>
    /// Copied into every detonation this missile causes.
    /// </summary>
    public int SourceWeaponId { get; init; }
    public float Throttle { get; set; }
    public int MotorRemainingTicks { get; set; }
    public int Age { get; set; }
    /// <summary>
    /// Matches the check Advance uses for thrust.
    /// </summary>
    public bool Powered => MotorRemainingTicks > 0;
    /// <summary>
    /// When set, and a car world exists, Fly drives the missile instead of Advance.
    /// </summary>
    public RetailMissileBody? Body { get; set; }
}
