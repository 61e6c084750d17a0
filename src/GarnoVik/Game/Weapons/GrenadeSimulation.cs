using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// The live grenade / mine arena: a pool of <see cref="LiveGrenade"/>s, ticked each frame — a
/// fused round flies a parabola until its fuse expires and detonates, while an armed mine sits
/// inert until a player strays within the trigger range. This class is the arena alone;
/// <see cref="GrenadePhysics"/> supplies the shared motion helpers, this class owns the collections.
/// </summary>
public sealed class GrenadeSimulation
{
    /// <summary>
    /// The arena's hard cap: with 32 alive nothing more is created, so the 33rd round is a silent
    /// no-op.
    /// </summary>
    public const int MaximumLive = 32;

    /// <summary>
    /// Both spawn paths and PlaceMine test the count against MaximumLive before adding, so this
    /// list never holds more than 32 rounds.
    /// </summary>
    private readonly List<LiveGrenade> _grenades = new();
    private readonly List<GrenadeDetonation> _detonations = new();
    private readonly List<Vector3d> _bounces = new();
    private readonly List<Vector3d> _thrown = new();
    private readonly List<Vector3d> _mineTriggers = new();
    /// <summary>
    /// Counts calls to Tick; Fly compares it against each round's LastBounceTick to re-arm the
    /// deflection cue.
    /// </summary>
    private int _tick;

    /// <summary>Every round still flying or resting, in arena order.</summary>
    public IReadOnlyList<LiveGrenade> Grenades => _grenades;

    /// <summary>
    /// Detonations produced by the most recent <see cref="Tick"/> — read them before the next
    /// tick, which clears the list.
    /// </summary>
    public IReadOnlyList<GrenadeDetonation> Detonations => _detonations;

    /// <summary>
    /// A deflection sound per round that struck a surface during the last tick, for the host to
    /// play against where the round hit.
    /// </summary>
    public IReadOnlyList<Vector3d> Bounces => _bounces;

    /// <summary>
    /// The throw sound's events: where each round started. Spawning a flying round only — a
    /// planted mine lights none — so the host drains this into its sound queue each fixed tick.
    /// Cleared by <see cref="ClearThrownEvents"/> rather than by the simulation's own tick.
    /// </summary>
    public IReadOnlyList<Vector3d> Thrown => _thrown;

    /// <summary>
    /// The mine trigger sound's events: the frame a proximity mine's trigger window opens — one
    /// cue, never repeated while it stands open. Drained by the host alongside <see cref="Thrown"/>.
    /// </summary>
    public IReadOnlyList<Vector3d> MineTriggers => _mineTriggers;

    /// <summary>Hands the host's <see cref="Thrown"/> batch back to the simulation as consumed.</summary>
    public void ClearThrownEvents() => _thrown.Clear();

    /// <summary>
    /// Hands the host's <see cref="MineTriggers"/> batch back to the simulation as consumed.
    /// </summary>
    public void ClearMineTriggerEvents() => _mineTriggers.Clear();

    /// <summary>
    /// The body resolver: the body a ballistic round flies with, shaped by what it is. Null is the
    /// point simulation — the deterministic default and the test surface.
    /// </summary>
    public Func<string, Vector3d, Vector3f, RetailPhysicsObjectBody?>? Bodies { get; set; }

    /// <summary>
    /// The static world the rigid bodies collide with. Null disables the colliding path outright.
    /// </summary>
    public Func<IRetailCarWorld?>? World { get; set; }

    /// <summary>
    /// Queues a grenade from a launch direction: <paramref name="speedMetresPerSecond"/> converted
    /// to units per tick (4096 units a metre, 30 ticks a second) and applied to the unit
    /// <paramref name="direction"/>.
    /// </summary>
    /// <returns>False when the arena is full and the round is simply not created.</returns>
    public bool Spawn(
        Vector3d origin,
        Vector3f direction,
        float speedMetresPerSecond,
        GrenadeExplosionType type,
        int fuseTicks = 120,
        float? radiusMetres = null,
        float? falloffMetres = null,
        float? damageFactor = null)
        => SpawnWithVelocity(
            origin,
            direction * (speedMetresPerSecond * 4096f / 30f),
            type,
            fuseTicks,
            radiusMetres,
            falloffMetres,
            damageFactor);

    /// <summary>
    /// Queues a grenade with an explicit launch velocity (units / tick) — used for a dropped
    /// round and anywhere a caller has already composed the velocity itself.
    /// </summary>
    public bool SpawnWithVelocity(
        Vector3d origin,
        Vector3f velocityUnitsPerTick,
        GrenadeExplosionType type,
        int fuseTicks = 120,
        float? radiusMetres = null,
        float? falloffMetres = null,
        float? damageFactor = null)
    {
        // A full arena returns false and records no throw event, so a refused spawn plays no throw
        // sound.
        if (_grenades.Count >= MaximumLive)
        {
            return false;
        }

        // A negative fuse is clamped to zero, which still detonates on the first tick since the
        // fuse is decremented before it is tested.
        _grenades.Add(new LiveGrenade(
            origin,
            velocityUnitsPerTick,
            type,
            Math.Max(0, fuseTicks),
            radiusMetres: radiusMetres,
            falloffMetres: falloffMetres,
            damageFactor: damageFactor)
        {
            Body = Bodies?.Invoke(
                GrenadePhysics.ModelOf(type), origin, velocityUnitsPerTick),
        });
        // Only flying spawns feed Thrown; SpawnMine and PlaceMine add nothing here.
        _thrown.Add(origin);

        return true;
    }

    /// <summary>
    /// Places a proximity floor mine a short step (409.6 units) along
    /// <paramref name="direction"/> from <paramref name="origin"/>, at rest in the air rather than
    /// launched. It counts its arming ticks down, then watches for a human within the trigger
    /// range; once one is inside it counts a fixed trigger timer down before detonating.
    /// </summary>
    /// <returns>False when the arena is full.</returns>
    public bool SpawnMine(Vector3d origin, Vector3d ownerPosition, Vector3f direction)
    {
        if (_grenades.Count >= MaximumLive)
        {
            return false;
        }

        // The offset is 0.1 m at 4096 units a metre, scaled by direction, so a non-unit direction
        // places the mine proportionally nearer or further.
        Vector3d spawn = new(
            origin.X + (direction.X * 409.6f),
            origin.Y + (direction.Y * 409.6f),
            origin.Z + (direction.Z * 409.6f));

        // An int.MaxValue fuse keeps the mine from ever reaching the fuse detonation in practice;
        // only TickMine ends it.
        _grenades.Add(new LiveGrenade(
            spawn,
            new Vector3f(0f, 0f, 0f),
            GrenadeExplosionType.Normal,
            int.MaxValue,
            true,
            ownerPosition)
        {
            Orientation = GrenadePhysics.PlacementOrientation(-direction),
        });

        return true;
    }

    /// <summary>
    /// Traces <paramref name="rangeInUnits"/> along <paramref name="direction"/> for a surface to
    /// plant a mine on. A hit plants the mine at rest at its contact position off the struck
    /// point, attached when the surface is an object; a miss refuses the placement.
    /// </summary>
    public bool PlaceMine(
        Vector3d origin,
        Vector3d ownerPosition,
        Vector3f direction,
        float rangeInUnits,
        WorldTraceCast trace)
    {
        // A null trace or a non-positive range refuses the placement in the same way as a full
        // arena.
        if (_grenades.Count >= MaximumLive || trace is null || rangeInUnits <= 0f)
        {
            return false;
        }

        Vector3d target = new(
            origin.X + direction.X * rangeInUnits,
            origin.Y + direction.Y * rangeInUnits,
            origin.Z + direction.Z * rangeInUnits);
        if (!trace(new WorldTraceRequest(origin, target, WorldTraceMask.World), out WorldTraceHit detection))
        {
            return false;
        }

        // The mine sits off the struck point along the surface normal rather than on the exact hit
        // position.
        Vector3d contact = GrenadePhysics.MineContactPosition(detection.Position, detection.Normal);
        _grenades.Add(new LiveGrenade(
            contact,
            new Vector3f(0f, 0f, 0f),
            GrenadeExplosionType.Normal,
            int.MaxValue,
            true,
            ownerPosition)
        {
            Resting = true,
            SurfaceContact = true,
            AttachedToObject = detection.Kind is WorldTraceHitKind.Static or WorldTraceHitKind.Dynamic,
            AttachedOwner = detection.Owner,
            Orientation = GrenadePhysics.PlacementOrientation(-direction),
            TumbleTicks = 0,
            TicksSinceContact = 0,
        });
        return true;
    }

    /// <summary>
    /// Advances every grenade. Clears <see cref="Detonations"/> and <see cref="Bounces"/> first,
    /// so read them once per tick before the next. <paramref name="humans"/> feeds the
    /// proximity-mine trigger; <paramref name="richWalls"/>, when given, replaces
    /// <paramref name="walls"/> for the point simulation and lets a flying mine stick to an object.
    /// </summary>
    public void Tick(WorldRayCast? walls, HumanProximityCast? humans = null, WorldTraceCast? richWalls = null)
    {
        // Per-tick outputs are cleared here, while Thrown and MineTriggers persist until the host
        // clears them.
        _detonations.Clear();
        _bounces.Clear();
        _tick++;
        IRetailCarWorld? world = World?.Invoke();

        // Iterating backwards lets RemoveAt drop the current round without skipping the next one.
        for (int index = _grenades.Count - 1; index >= 0; index--)
        {
            LiveGrenade grenade = _grenades[index];

            // The rigid-body simulation, where this grenade has a body and there is a world to hit.
            if (grenade.Body is { } body && world is not null)
            {
                // On the rigid-body path the fuse is tested before it is decremented, so a round
                // spawned with fuse N lives one tick longer than on the point path. This
                // detonation also omits the proximity-mine flag.
                if (grenade.FuseTicks <= 0)
                {
                    _detonations.Add(new GrenadeDetonation(
                        grenade.Position,
                        grenade.Type,
                        grenade.DamageFactor,
                        grenade.RadiusUnits,
                        grenade.FalloffUnits));
                    _grenades.RemoveAt(index);
                    continue;
                }

                grenade.FuseTicks--;
                Fly(grenade, body, world);
                continue;
            }

            // On the point path the fuse is decremented first, so a fuse of 120 detonates on the
            // 120th tick.
            grenade.FuseTicks--;
            if (grenade.FuseTicks <= 0)
            {
                _detonations.Add(new GrenadeDetonation(
                    grenade.Position,
                    grenade.Type,
                    grenade.DamageFactor,
                    grenade.RadiusUnits,
                    grenade.FalloffUnits,
                    grenade.IsProximityMine));
                _grenades.RemoveAt(index);
                continue;
            }

            // A resting round stops moving but still ticks its fuse, and a resting mine keeps
            // polling for humans.
            if (grenade.Resting)
            {
                grenade.PreviousPosition = grenade.Position;
                grenade.SurfaceContact = true;
                if (grenade.IsProximityMine && TickMine(grenade, humans))
                {
                    _detonations.Add(new GrenadeDetonation(
                        grenade.Position,
                        grenade.Type,
                        grenade.DamageFactor,
                        grenade.RadiusUnits,
                        grenade.FalloffUnits,
                        triggered: true));
                    _grenades.RemoveAt(index);
                }
                continue;
            }

            grenade.PreviousPosition = grenade.Position;
            grenade.TumbleTicks++;
            bool wasInContact = grenade.SurfaceContact;
            // Gravity is applied to the vertical velocity before the move is traced, so the traced
            // segment already includes this tick's fall.
            Vector3f velocity = new(
                grenade.Velocity.X,
                grenade.Velocity.Y,
                grenade.Velocity.Z - 44.600887f);
            Vector3d next = new(
                grenade.Position.X + velocity.X,
                grenade.Position.Y + velocity.Y,
                grenade.Position.Z + velocity.Z);

            WorldRayHit rayHit = default;
            WorldTraceHit traceHit = default;
            // When both casts are given the rich trace wins, and with neither cast the round never
            // collides.
            bool blocked = richWalls is not null
                ? richWalls(new WorldTraceRequest(grenade.Position, next, WorldTraceMask.World), out traceHit)
                : walls?.Invoke(grenade.Position, next, out rayHit) == true;
            if (blocked)
            {
                if (richWalls is not null)
                {
                    rayHit = traceHit.RayHit;
                }

                Vector3f normal = rayHit.Normal;
                // Only the rich trace reports the hit kind, so a flying mine sticks to an object
                // only when richWalls is supplied; otherwise it bounces like a grenade.
                if (grenade.IsProximityMine && richWalls is not null
                    && traceHit.Kind is WorldTraceHitKind.Static or WorldTraceHitKind.Dynamic)
                {
                    grenade.Position = GrenadePhysics.MineContactPosition(rayHit.Position, normal);
                    grenade.Velocity = new Vector3f();
                    grenade.Resting = true;
                    grenade.SurfaceContact = true;
                    grenade.AttachedToObject = true;
                    grenade.AttachedOwner = traceHit.Owner;
                    grenade.BounceSounded = false;
                    grenade.TicksSinceContact = 0;
                    if (TickMine(grenade, humans))
                    {
                        _detonations.Add(new GrenadeDetonation(
                            grenade.Position,
                            grenade.Type,
                            grenade.DamageFactor,
                            grenade.RadiusUnits,
                            grenade.FalloffUnits,
                            triggered: true));
                        _grenades.RemoveAt(index);
                    }
                    continue;
                }
                else
                {
                    // This is the velocity component along the normal. The reflection removes 1.3
                    // times it, not 2, then scales the result by 0.75. For example, a
                    // straight-down 100 units/tick onto a flat floor leaves as 30 × 0.75 = 22.5
                    // upward.
                    float inwardSpeed = (velocity.X * normal.X) + (velocity.Y * normal.Y) + (velocity.Z * normal.Z);
                    Vector3f reflected = new(
                    (velocity.X - 2f * 0.65f * inwardSpeed * normal.X) * 0.75f,
                    (velocity.Y - 2f * 0.65f * inwardSpeed * normal.Y) * 0.75f,
                    (velocity.Z - 2f * 0.65f * inwardSpeed * normal.Z) * 0.75f);
                    // The round is set off the surface by its support extent so the next trace
                    // does not start inside the struck surface.
                    float support = GrenadePhysics.SupportExtentUnits(normal);
                    grenade.Position = new Vector3d(
                        rayHit.Position.X + (normal.X * support),
                        rayHit.Position.Y + (normal.Y * support),
                        rayHit.Position.Z + (normal.Z * support));
                    grenade.SurfaceContact = true;
                    // The landed pose is captured only on the first contact after free flight, not
                    // on every bounce during contact.
                    if (!wasInContact)
                    {
                        grenade.Orientation = GrenadePhysics.FlightOrientation(grenade.TumbleTicks);
                        grenade.LandedPoseCaptured = true;
                    }

                    if (!grenade.BounceSounded)
                    {
                        _bounces.Add(rayHit.Position);
                        grenade.BounceSounded = true;
                    }

                    grenade.TicksSinceContact = 0;
                    // The round comes to rest only if it is slow (under 40.96 units/tick, 1 cm)
                    // and the surface is floor-like, with the normal more than 0.7 upward. Slow
                    // hits on walls keep bouncing.
                    if (MathF.Sqrt((reflected.X * reflected.X) + (reflected.Y * reflected.Y) + (reflected.Z * reflected.Z)) < 40.96f
                        && normal.Z > 0.7f)
                    {
                        grenade.Resting = true;
                        grenade.Velocity = new Vector3f();
                    }
                    else
                    {
                        grenade.Velocity = reflected;
                    }
                }
            }
            else
            {
                grenade.Position = next;
                grenade.Velocity = velocity;
                grenade.SurfaceContact = false;
                // The bounce cue re-arms only after more than ten consecutive airborne ticks, so
                // rapid rebounds sound once.
                if (++grenade.TicksSinceContact > 10)
                {
                    grenade.BounceSounded = false;
                }
            }

            // A flying mine is also ticked, so its arming countdown runs during flight.
            if (grenade.IsProximityMine && TickMine(grenade, humans))
            {
                _detonations.Add(new GrenadeDetonation(
                    grenade.Position,
                    grenade.Type,
                    grenade.DamageFactor,
                    grenade.RadiusUnits,
                    grenade.FalloffUnits,
                    triggered: true));
                _grenades.RemoveAt(index);
            }
        }
    }

    /// <summary>Clears the whole arena with no detonation (a map or recording restart).</summary>
    public void Clear()
    {
        // Pending events are dropped without being reported, so the host hears no sound for the
        // cleared rounds.
        _grenades.Clear();
        _detonations.Clear();
        _bounces.Clear();
        _thrown.Clear();
        _mineTriggers.Clear();
    }

    /// <summary>
    /// One rigid-body flight tick: steps the body against the world and copies its position,
    /// velocity, orientation and contact back onto the grenade. A new contact raises one
    /// deflection cue; the cue re-arms once the round has been clear of contact for over ten ticks.
    /// </summary>
    private void Fly(LiveGrenade grenade, RetailPhysicsObjectBody body, IRetailCarWorld world)
    {
        grenade.PreviousPosition = grenade.Position;
        body.StepGrenade(world);
        grenade.Position = new Vector3d(body.Position[0], body.Position[1], body.Position[2]);
        grenade.Velocity = new Vector3f(body.Velocity[0], body.Velocity[1], body.Velocity[2]);
        grenade.Orientation = body.Orientation();
        // The grenade's Resting flag is forced false because the body path never rests; the body
        // handles settling itself.
        grenade.SurfaceContact = body.ContactCount != 0;
        grenade.Resting = false;

        if (grenade.SurfaceContact)
        {
            if (!grenade.BounceSounded)
            {
                _bounces.Add(grenade.Position);
                grenade.BounceSounded = true;
                grenade.LastBounceTick = _tick;
            }
        }
        else if (_tick - grenade.LastBounceTick > 10)
        {
            grenade.BounceSounded = false;
        }
    }

    /// <summary>
    /// One proximity-mine tick: inert while the arming ticks run down, then a human inside the
    /// trigger range opens the detonation window, which counts fifteen ticks down to the blast.
    /// </summary>
    private bool TickMine(LiveGrenade mine, HumanProximityCast? humans)
    {
        // While arming, a mine ignores humans entirely.
        if (mine.ArmingTicksRemaining > 0)
        {
            mine.ArmingTicksRemaining--;
            return false;
        }

        if (!mine.Triggered)
        {
            // With no proximity cast supplied, an armed mine never triggers.
            if (humans is null
                || !humans(mine.Position, 6144f, out _))
            {
                return false;
            }

            // Triggered latches, so the cue is added once and later ticks only count the timer
            // down, even if the human leaves.
            mine.Triggered = true;
            mine.TriggerTicksRemaining = 15;
            _mineTriggers.Add(mine.Position);
        }

        // The timer is decremented on the trigger tick itself, so detonation comes 15 calls after
        // the window opens.
        return --mine.TriggerTicksRemaining <= 0;
    }
}
