using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

/// <summary>Owns grenades once they are thrown and bombs once they are laid, and returns explosions
/// for the player to apply when their fuse expires.</summary>
public sealed class GrenadeSimulation
{
    /// <summary>Most grenades live at once; further throws are refused.</summary>
    public const int MaximumLive = 32;
    /// <summary>
    /// Every list below is filled and drained by the methods of this class; the public views hand
    /// out the same instances, so a caller reading them must not hold them across a Tick.
    /// </summary>
    private readonly List<LiveGrenade> _grenades = [];
    private readonly List<GrenadeDetonation> _detonations = [];
    private readonly List<Vector3d> _bounces = [];
    private readonly List<Vector3d> _thrown = [];
    private readonly List<Vector3d> _mineTriggers = [];
    private readonly List<PlacedMine> _mines = [];
    private readonly List<PlacedMine> _mineBlasts = [];
    /// <summary>Simulated ticks, for the bounce latch of body-driven grenades.</summary>
    private int _tick;

    /// <summary>Live grenades, spawn order, oldest first.</summary>
    public IReadOnlyList<LiveGrenade> Grenades => _grenades;

    /// <summary>Explosions from this tick, for the player to damage what is in range.</summary>
    public IReadOnlyList<GrenadeDetonation> Detonations => _detonations;

    /// <summary>Impacts from this <see cref="Tick"/>, one entry per grenade that landed, so the game
    /// can sound each bounce. Position is the struck surface, where the thump is heard.</summary>
    public IReadOnlyList<Vector3d> Bounces => _bounces;

    /// <summary>Release positions from this side's own throws. Cleared per side by the game each
    /// simulated tick.</summary>
    public IReadOnlyList<Vector3d> Thrown => _thrown;

    /// <summary>Where this side's bombs have sensed a human this tick, for the owner's voice.
    /// Cleared per side by the game each simulated tick.</summary>
    public IReadOnlyList<Vector3d> MineTriggers => _mineTriggers;

    /// <summary>Bombs laid in the owner's container.</summary>
    public IReadOnlyList<PlacedMine> Mines => _mines;

    /// <summary>Bombs released this tick, oldest first; the game detonates each at its own position.</summary>
    public IReadOnlyList<PlacedMine> MineBlasts => _mineBlasts;

    /// <summary>The human places this tick, for a <see cref="PlacedMine"/>'s sense.</summary>
    public Func<IReadOnlyList<HumanPlace>>? MineSensors { get; set; }

    /// <summary>The solids model a thrown grenade or placed bomb registers under its owner, so a shot
    /// can meet it. <c>null</c> leaves grenades and bombs without solids.</summary>
    public Func<object, string, RetailRayModel>? Solids { get; set; }

    /// <summary>Casts a ray through every live grenade's and laid bomb's solid, reporting the nearest
    /// one struck and its distance.</summary>
    public bool TryStrike(Vector3d start, Vector3d end, out double distance, out object? struck)
    {
        // Starting the best result at the segment's end means any cast only replaces it with a
        // nearer hit; with no grenades or bombs the miss falls through with Hit false.
        RetailRayResult best = new() { Point = end };
        struck = null;
        foreach (LiveGrenade grenade in _grenades)
        {
            // A grenade's solid is re-posed before each cast because its position and orientation
            // change every tick, while a bomb's solid was posed once when laid.
            if (grenade.Solid is not { } solid) continue;
            Pose(solid, grenade.Position, grenade.Orientation);
            RetailModelRay.Cast(solid, start, end, ref best);
        }
        foreach (PlacedMine mine in _mines)
        {
            if (mine.Solid is not { } solid) continue;
            RetailModelRay.Cast(solid, start, end, ref best);
        }
        distance = best.Distance;
        struck = best.Hit ? best.Struck : null;
        return struck is not null;
    }

    /// <summary>A shot on a grenade sets its fuse to zero; a shot on a bomb passes on the damage.</summary>
    public static void Strike(object? struck, float damage)
    {
        switch (struck)
        {
            case LiveGrenade grenade:
                // A zero fuse makes the grenade go off on the next Tick, in either branch, rather
                // than at once, so the detonation lands in that tick's Detonations.
                grenade.FuseTicks = 0;
                break;
            case PlacedMine mine:
                mine.Hit(damage);
                break;
        }
    }

    /// <summary>Places a solid at the given position and orientation.</summary>
    private static void Pose(RetailRayModel solid, Vector3d position, Matrix3f m)
    {
        solid.Position[0] = position.X;
        solid.Position[1] = position.Y;
        solid.Position[2] = position.Z;
        m.CopyTo(solid.M);
    }

    /// <summary>The world a grenade bounces on, read each tick in case the session reloads.</summary>
    public Func<IRetailCarWorld?>? World { get; set; }

    /// <summary>Builds a grenade's rigid body, where the engine owns place and model. Wired only once a
    /// world is resolved: without a hull there is nothing to collide with and body-less grenades still fly.</summary>
    public Func<string, Vector3d, Vector3f, Matrix3f, RetailPhysicsObjectBody?>? Bodies { get; set; }

    /// <summary>Forgets this tick's throw record, as the game does once every side has been heard.</summary>
    public void ClearThrownEvents() => _thrown.Clear();

    /// <summary>Forgets this tick's mine-trigger record, as the game does once the voices are spent.</summary>
    public void ClearMineTriggerEvents() => _mineTriggers.Clear();

    /// <summary>Throws a grenade at a speed in metres per second; once 32 are live nothing new is fired.</summary>
    public bool Spawn(Vector3d origin, Vector3f direction, float speedMetresPerSecond, GrenadeExplosionType type, int fuseTicks = 120, float? radiusMetres = null, float? falloffMetres = null, float? damageFactor = null)
    {
        // Metres per second become units per tick at 4096 units a metre and 30 ticks a second: 15
        // m/s gives 15 * 4096 / 30 = 2048 units per tick.
        float speed = speedMetresPerSecond * 4096f / 30f;
        return SpawnWithVelocity(origin, direction * speed, type, fuseTicks, radiusMetres, falloffMetres, damageFactor, null);
    }

    public bool SpawnWithVelocity(Vector3d origin, Vector3f velocityUnitsPerTick, GrenadeExplosionType type, int fuseTicks = 120, float? radiusMetres = null, float? falloffMetres = null, float? damageFactor = null, Matrix3f? orientation = null)
    {
        // Past the cap the throw is refused before anything is built, so no body, solid or Thrown
        // entry exists for it.
        if (_grenades.Count >= MaximumLive)
        {
            return false;
        }
        // A negative fuse is clamped to 0, which detonates on the first Tick.
        LiveGrenade grenade = new(origin, velocityUnitsPerTick, type, Math.Max(0, fuseTicks), radiusMetres, falloffMetres, damageFactor)
        {
            Body = Bodies?.Invoke(GrenadePhysics.ModelOf(type), origin, velocityUnitsPerTick,
                orientation ?? GrenadePhysics.PlacementOrientation(velocityUnitsPerTick)),
        };
        // The solid is built after the grenade exists because the grenade itself is the owner key
        // handed to Solids.
        grenade.Solid = Solids?.Invoke(grenade, GrenadePhysics.ModelOf(type));
        _grenades.Add(grenade);
        _thrown.Add(origin);
        return true;
    }

    /// <summary>Places a bomb in the owner's container, where its first step takes up pose and the next
    /// tick's sensing reaches it.</summary>
    public void Lay(PlacedMine mine)
    {
        ArgumentNullException.ThrowIfNull(mine);
        // A bomb that already carries a solid keeps it; only a bare one is given one and posed
        // here.
        if (mine.Solid is null)
        {
            RetailRayModel? solid = Solids?.Invoke(mine, mine.Model);
            if (solid is not null)
            {
                Pose(solid, mine.Position, mine.Orientation);
                mine.Solid = solid;
            }
        }
        _mines.Add(mine);
    }

    // Runs the bombs, then every grenade: body-driven ones step through the world, the rest fly a
    // swept gravity ray against the walls.
    public void Tick(WorldRayCast? walls)
    {
        // Per-tick outputs are cleared before mines run, since TickMines fills MineBlasts and the
        // loop fills Detonations and Bounces.
        _detonations.Clear();
        _bounces.Clear();
        _mineBlasts.Clear();
        TickMines();
        // The counter moves before any Fly call, so bounce latches compare against this tick's
        // number.
        _tick++;
        IRetailCarWorld? world = World?.Invoke();
        // Walking backwards lets RemoveAt drop a detonated grenade without skipping the next one.
        for (int i = _grenades.Count - 1; i >= 0; --i)
        {
            LiveGrenade grenade = _grenades[i];
            if (grenade.Body is not null && world is not null)
            {
                // A body-driven grenade checks the fuse before decrementing, so it lives one tick
                // longer than a ray-driven one with the same fuse; a fuse of 1 flies once then
                // detonates.
                if (grenade.FuseTicks <= 0)
                {
                    _detonations.Add(new(grenade.Position, grenade.Type, grenade.DamageFactor, grenade.RadiusUnits, grenade.FalloffUnits));
                    _grenades.RemoveAt(i);
                }
                else
                {
                    --grenade.FuseTicks;
                    Fly(grenade, grenade.Body, world);
                }
                // With no world resolved a grenade that has a body falls through to the ray path
                // below.
                continue;
            }
            // Ray-driven grenades decrement first: a fuse of 120 detonates on the 120th Tick.
            if (--grenade.FuseTicks <= 0)
            {
                _detonations.Add(new(grenade.Position, grenade.Type, grenade.DamageFactor, grenade.RadiusUnits, grenade.FalloffUnits));
                _grenades.RemoveAt(i);
            }
            else if (grenade.Resting)
            {
                grenade.PreviousPosition = grenade.Position;
                grenade.SurfaceContact = true;
            }
            else
            {
                grenade.PreviousPosition = grenade.Position;
                grenade.TumbleTicks++;
                bool contactBefore = grenade.SurfaceContact;
                // Gravity subtracts 44.600887 units from the vertical velocity each tick before
                // the step, so the step already includes this tick's pull.
                FentaTec.Core.Numerics.Vector3f accelerated = new(
                    grenade.Velocity.X,
                    grenade.Velocity.Y,
                    grenade.Velocity.Z - 44.600887f);
                var displaced = new Vector3d(grenade.Position.X + accelerated.X, grenade.Position.Y + accelerated.Y, grenade.Position.Z + accelerated.Z);
                if (walls is not null && walls(grenade.Position, displaced, out WorldRayHit hit))
                {
                    // Into is the velocity's component along the surface normal, negative when
                    // moving into the surface.
                    float into = accelerated.X * hit.Normal.X + accelerated.Y * hit.Normal.Y + accelerated.Z * hit.Normal.Z;
                    // Removing 1.3 times the normal component reflects it at 0.3 of its speed, and
                    // the whole result is then scaled by 0.75; e.g. straight down at -100 becomes
                    // +30 * 0.75 = 22.5.
                    FentaTec.Core.Numerics.Vector3f veered = new(
                        (accelerated.X - 1.3f * into * hit.Normal.X) * 0.75f,
                        (accelerated.Y - 1.3f * into * hit.Normal.Y) * 0.75f,
                        (accelerated.Z - 1.3f * into * hit.Normal.Z) * 0.75f);
                    // The grenade is lifted off the hit point along the normal by its support
                    // extent so it rests on the surface instead of inside it.
                    float contactY = GrenadePhysics.SupportExtentUnits(hit.Normal);
                    grenade.Position = new(hit.Position.X + hit.Normal.X * contactY,
                                           hit.Position.Y + hit.Normal.Y * contactY,
                                           hit.Position.Z + hit.Normal.Z * contactY);
                    grenade.SurfaceContact = true;
                    // The first contact after flight captures the tumbling pose it lands in.
                    if (!contactBefore)
                    {
                        grenade.Orientation = GrenadePhysics.FlightOrientation(grenade.TumbleTicks);
                        grenade.LandedPoseCaptured = true;
                    }
                    // The latch sounds one bounce per landing; it is only released after more than
                    // 10 ticks airborne, so rapid re-bounces stay quiet.
                    if (!grenade.BounceSounded)
                    {
                        _bounces.Add(hit.Position);
                        grenade.BounceSounded = true;
                    }
                    grenade.TicksSinceContact = 0;
                    float restSpeed = MathF.Sqrt(veered.X * veered.X + veered.Y * veered.Y + veered.Z * veered.Z);
                    // A grenade settles only when slow, under 40.96 units per tick, which is 1% of
                    // a metre per second scale, and on a surface facing up (normal Z above 0.7);
                    // slow hits on walls keep sliding.
                    if (restSpeed < 40.96f && hit.Normal.Z > 0.7f)
                    {
                        grenade.Resting = true;
                        grenade.Velocity = default;
                    }
                    else grenade.Velocity = veered;
                }
                else
                {
                    grenade.Position = displaced;
                    grenade.Velocity = accelerated;
                    grenade.SurfaceContact = false;
                    // Counting ticks in the air releases the bounce latch on the 11th airborne
                    // tick.
                    if (++grenade.TicksSinceContact > 10) grenade.BounceSounded = false;
                }
            }
        }
    }

    /// <summary>Clears every grenade, bomb and buffered event; no detonation, mine trigger, or audible
    /// bounce survives the transition.</summary>
    public void Clear()
    {
        _grenades.Clear();
        _detonations.Clear();
        _bounces.Clear();
        _thrown.Clear();
        _mineTriggers.Clear();
        _mines.Clear();
        _mineBlasts.Clear();
    }

    /// <summary>Saves each live grenade's world state in spawn order: position, velocity, fuse, blast
    /// figures, pose and settle flags; then the laid bombs.</summary>
    public void Exchange(StateExchange exchange)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        if (exchange.IsReading)
        {
            Clear();
        }
        // The list is copied before reading because Clear and SpawnWithVelocity change _grenades
        // during the loop.
        LiveGrenade?[] live = [.. _grenades];
        // When writing, count is the live total; when reading, it is the saved total and live is
        // empty, so each entry reads against defaults.
        int count = exchange.Int(live.Length);
        for (int i = 0; i < count; i++)
        {
            LiveGrenade? grenade = i < live.Length ? live[i] : null;
            var position = exchange.Position(grenade?.Position ?? default);
            var velocity = exchange.Vector(grenade?.Velocity ?? default);
            var type = (GrenadeExplosionType)exchange.Int((int)(grenade?.Type ?? GrenadeExplosionType.Normal));
            int fuse = exchange.Int(grenade?.FuseTicks ?? 0);
            // Radius and falloff are saved in metres and passed back as metres to
            // SpawnWithVelocity, which expects metres.
            float radius = exchange.Real((grenade?.RadiusUnits ?? 0) / 4096f);
            float falloff = exchange.Real((grenade?.FalloffUnits ?? 0) / 4096f);
            float damage = exchange.Real(grenade?.DamageFactor ?? 0);
            var orientation = exchange.Frame(grenade?.Orientation ?? Matrix3f.Identity);
            bool resting = exchange.Bool(grenade?.Resting ?? false);
            bool contact = exchange.Bool(grenade?.SurfaceContact ?? false);
            bool landed = exchange.Bool(grenade?.LandedPoseCaptured ?? false);
            int tumble = exchange.Int(grenade?.TumbleTicks ?? 0);
            bool sounded = exchange.Bool(grenade?.BounceSounded ?? false);
            int since = exchange.Int(grenade?.TicksSinceContact ?? 0);
            // A restore can fail when the cap is reached; that grenade's fields are still read so
            // the stream stays aligned, but it is dropped.
            if (exchange.IsReading && SpawnWithVelocity(position, velocity, type, fuse, radius, falloff, damage, orientation))
            {
                // Spawning recorded a throw; removing it keeps a load from voicing throws.
                _thrown.RemoveAt(_thrown.Count - 1); // a load restores flight, not a throw
                var restored = _grenades[^1];
                restored.Orientation = orientation;
                restored.Resting = resting;
                restored.SurfaceContact = contact;
                restored.LandedPoseCaptured = landed;
                restored.TumbleTicks = tumble;
                restored.BounceSounded = sounded;
                restored.TicksSinceContact = since;
            }
        }
        // Bombs are exchanged after all grenades, so both write and read must keep this order.
        PlacedMine[] mines = exchange.Run<PlacedMine>([.. _mines], PlacedMine.Exchange);
        if (exchange.IsReading)
        {
            // Re-lay each restored bomb so its solid is rebuilt.
            foreach (var mine in mines)
            {
                Lay(mine);
            }
        }
    }

    /// <summary>Lets every bomb sense every human place, then runs each one; a bomb that goes off
    /// moves to <see cref="MineBlasts"/>.</summary>
    private void TickMines()
    {
        // With no bombs the sensor callback is not invoked at all.
        if (_mines.Count == 0)
        {
            return;
        }
        IReadOnlyList<HumanPlace>? avatars = MineSensors?.Invoke();
        if (avatars is not null)
        {
            foreach (var avatar in avatars)
            {
                foreach (var mine in _mines)
                {
                    // Each bomb senses every human; one bomb may add several trigger entries in a
                    // tick, one per human it senses.
                    if (mine.Sense(avatar.Origin, avatar.Radius))
                    {
                        _mineTriggers.Add(mine.Position);
                    }
                }
            }
        }
        // The index only advances when no bomb was removed, so the one shifted into slot i is
        // still run.
        for (int i = 0; i < _mines.Count; )
        {
            var mine = _mines[i];
            if (mine.Run())
            {
                _mineBlasts.Add(mine);
                _mines.RemoveAt(i);
            }
            else
            {
                ++i;
            }
        }
    }

    /// <summary>A dynamics step through the world in place of the swept gravity ray, copying the
    /// body's place, velocity and pose back onto the grenade.</summary>
    private void Fly(LiveGrenade grenade, RetailPhysicsObjectBody body, IRetailCarWorld world)
    {
        // The previous position is kept before stepping so a ray from old to new place can be
        // traced afterwards.
        grenade.PreviousPosition = grenade.Position;
        body.StepGrenade(world);
        grenade.Position = new(body.Position[0], body.Position[1], body.Position[2]);
        grenade.Velocity = new(body.Velocity[0], body.Velocity[1], body.Velocity[2]);
        grenade.Orientation = body.Orientation();
        grenade.SurfaceContact = body.ContactCount != 0;
        // A body never reports resting; settling is left to the physics body.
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
}
