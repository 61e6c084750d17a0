using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The grenade effects of the 3D scene: the sounds, the AI events, the flash bang, the smoke
/// screen and the explosion visuals a grenade produces. They exist beyond the simulation only;
/// a grenade world is built without them.
/// </summary>
/// <remarks>
/// Source: IGI 2: Covert Strike v1.3 retail binary,
/// <c>player.dll</c>, RVA <c>0x100233B0</c> (<c>AddMissileFire</c>) and <c>0x10023970</c>
/// (<c>AddGrenadeFire</c>). The grenade kinds are <c>0</c> explosive, <c>1</c> stun and
/// <c>2</c> gas.
/// </remarks>
public interface IIgi2GrenadeEffects
{
    /// <summary>Perform the detonation of a finished grenade.</summary>
    void Explode(in Igi2GrenadeExplosion explosion);

    /// <summary>Play a keyed sound at a translation.</summary>
    void Sound(string sound, Vector3d position);

    /// <summary>
    /// Report an audible or visual sign to the artificial intelligence.
    /// </summary>
    void AiEvent(int aiEvent, int flags, Vector3d position, float range);

    /// <summary>
    /// Detonate a flash bang grenade on the ground: one flash actor touches and drives every
    /// character currently in range.
    /// </summary>
    /// <remarks>
    /// The default does nothing.
    /// </remarks>
    public void FlashBang(Vector3d position, WorldIntersection ground, int team)
    {
    }

    /// <summary>
    /// Start the smoke screen of a smoke grenade.
    /// </summary>
    /// <remarks>
    /// The default returns <see langword="null"/>, no smoke screen; the stand-in effects of
    /// the grenade tests do the same.
    /// </remarks>
    public Igi2SmokeTask? Smoke(Vector3d position)
        => null;

    /// <summary>
    /// Dim the characters in range of a smoke screen.
    /// </summary>
    /// <remarks>
    /// The default does nothing.
    /// </remarks>
    public void SmokeArea(Vector3d position, float range)
    {
    }
}

/// <summary>
/// The stand-in grenade effects: no sound, no artificial intelligence warner. The grenade tests
/// parent a grenade world on it.
/// </summary>
public sealed class Igi2NoGrenadeEffects : IIgi2GrenadeEffects
{
    public void Explode(in Igi2GrenadeExplosion explosion)
    {
    }

    public void Sound(string sound, Vector3d position)
    {
    }

    public void AiEvent(int aiEvent, int flags, Vector3d position, float range)
    {
    }
}

/// <summary>
/// A flying grenade: the ammo countdown, the rigid body ruled by gravity, the air resistance,
/// the bounce sound and the detonation, as one task of the dynamic entity pool.
/// </summary>
/// <remarks>
/// Source: IGI 2: Covert Strike v1.3 retail binary, <c>player.dll</c>, functions
/// <c>0x1000CB10</c> (<c>Grenade::UpdateEntityAI</c>) and <c>0x1000C310</c> (<c>Grenade::Continue</c>).
/// A smoke grenade keeps flying with its smoke screen once the countdown ends; the other kinds
/// probe the ground under them and detonate.
/// </remarks>
public sealed class Igi2Grenade : IDynamicTask
{
    /// <summary>The acceleration applied to the body while it flies, in world units per second.</summary>
    public const float Gravity = 44.600887f;

    /// <summary>The air resistance factor of the flight.</summary>
    public const float AirResistance = 1f;

    /// <summary>The spin resistance factor of the flight.</summary>
    public const float SpinResistance = 0.92f;

    /// <summary>The ground probe of the grenades, in world units.</summary>
    public const double GroundProbe = -4096.0;

    /// <summary>The key of the bounce sound.</summary>
    public const string BounceSound = "grenade_bnc_1";

    /// <summary>The AI event pushed while flying, an explosive grenade on its watchpoints.</summary>
    /// <remarks>
    /// Source: IGI 2: Covert Strike v1.3 retail binary, <c>player.dll</c>, function <c>0x1000CB10</c>.
    /// </remarks>
    public const int FlightEvent = 16;

    /// <summary>The AI event pushed on each bounce.</summary>
    public const int BounceEvent = 17;

    /// <summary>The range of the bounce signal on the watchpoints, in world units.</summary>
    public const float BounceRange = 20480f;

    /// <summary>The rest, in ticks, after which a grenade may bounce again.</summary>
    public const int BounceRest = 10;

    public Igi2Grenade(in Igi2GrenadeThrow thrown, string model, Igi2PhysicsObject? body, int kind, Igi2Grenades? owner = null)
    {
        _owner = owner;
        Throw = thrown;
        Model = model ?? throw new ArgumentNullException(nameof(model));
        Body = body;
        Kind = kind;
        ExplodeTimer = thrown.ExplodeTime < 0 ? 0 : thrown.ExplodeTime;
    }

    /// <summary>The family instance the grenade group pool owns; <see langword="null"/> when the grenade is stepped without one.</summary>
    private readonly Igi2Grenades? _owner;

    /// <summary>The smoke screen of a smoke grenade; <see langword="null"/> before it starts or when the effects give none.</summary>
    private Igi2SmokeTask? _smoke;

    /// <summary>Whether the smoke of a smoke grenade has started.</summary>
    private bool _smokeStarted;

    /// <summary>The ground trace under a detonating grenade.</summary>
    private readonly WorldLineTrace _ground = new WorldLineTrace(1);

    /// <summary>The ticks the smoke screen has been burning.</summary>
    public int SmokeTicks { get; private set; }

    /// <summary>The throw that created the grenade.</summary>
    public Igi2GrenadeThrow Throw { get; }

    /// <summary>The model of the grenade, a weapon relative map path.</summary>
    public string Model { get; }

    /// <summary>The rigid body of the flying grenade.</summary>
    public Igi2PhysicsObject? Body { get; }

    /// <summary>The grenade kind, <c>0</c> explosive, <c>1</c> stun, <c>2</c> gas.</summary>
    public int Kind { get; }

    /// <summary>The ammo countdown, in ticks; the grenade detonates when it reaches zero.</summary>
    public int ExplodeTimer { get; private set; }

    /// <summary>Whether the body has bounced off the ground.</summary>
    public bool HasBounced { get; private set; }

    /// <summary>The tick counter of the flight.</summary>
    public int Ticks { get; private set; }

    /// <summary>The tick of the last detected bounce.</summary>
    public int BounceTick { get; private set; }

    /// <summary>The translation of the grenade.</summary>
    public Vector3d Position => Body?.Position ?? Throw.Position;

    /// <summary>The orientation matrix of the grenade, nine floats.</summary>
    public float[] Orientation => Body?.Orientation ?? Throw.Orientation;

    /// <summary>
    /// Step the flying grenade against the physics world and the game effects of its
    /// <see cref="Igi2Grenades"/> world.
    /// </summary>
    /// <returns><see langword="false"/> when the grenade detonated and leaves the pool.</returns>
    /// <exception cref="InvalidOperationException">The grenade belongs to no grenade world.</exception>
    public bool Run()
    {
        var owner = _owner;
        if (owner is null)
        {
            throw new InvalidOperationException("The grenade belongs to no grenade world.");
        }

        return Run(owner.World, owner.Effects);
    }

    /// <summary>
    /// Step the flying grenade against a physics world and a set of game effects. The grenade
    /// tests drive the flight through this method with a stand-in effects instance.
    /// </summary>
    /// <returns><see langword="false"/> when the grenade detonated and leaves the pool.</returns>
    public bool Run(Igi2PhysicsWorld world, IIgi2GrenadeEffects effects)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(effects);

        // The tick before the increment is the one handed to the bounce check, so the first step
        // passes zero.
        var tick = Ticks++;

        // A timer of zero means the countdown is over; a throw with a negative explode time starts
        // at zero and detonates or smokes on its first step.
        if (ExplodeTimer != 0)
        {
            // Still counting down: every fifth tick an explosive grenade warns the watchpoints.
            if (--ExplodeTimer % 5 == 0 && Kind == 0)
            {
                effects.AiEvent(FlightEvent, 1, Position, -1f);
            }

            ControlSound(effects, tick);
            if (Body is { } body && !body.IsIdle())
            {
                // An idle body is not stepped, so a grenade resting on the floor costs no physics
                // while it counts down.
                body.Update(Gravity, AirResistance, SpinResistance, world);
            }

            return true;
        }

        // A gas grenade does not leave the pool at the end of its countdown; it keeps flying and
        // emitting until its smoke has burned out.
        if (Kind == 2)
        {
            // The first step after the countdown only starts the smoke; the burn counter begins on
            // the next step.
            if (!_smokeStarted)
            {
                effects.Sound("explo_smoke", Position);
                _smoke = effects.Smoke(Position);
                _smokeStarted = true;
            }
            else
            {
                SmokeTicks++;
                // Every thirtieth burning tick the characters within 12288 world units are dimmed
                // again, so a character walking into the cloud is caught within thirty ticks.
                if (SmokeTicks % 30 == 0)
                {
                    effects.SmokeArea(Position, 12288f);
                }

                // After 900 ticks the screen stops generating new smoke but stays in the pool, so
                // the cloud thins out over the remaining 180 ticks.
                if (SmokeTicks > 900 && _smoke is { } fading)
                {
                    fading.GenerateFactor = 0d;
                }

                // After 1080 ticks the grenade leaves the pool and the particle system is left to
                // destroy itself.
                if (SmokeTicks > 1080)
                {
                    // The effects may give no smoke screen, in which case the timings still run
                    // and the grenade leaves the pool all the same.
                    if (_smoke?.System is { } system)
                    {
                        system.IsSelfDestruct = true;
                    }

                    return false;
                }
            }

            ControlSound(effects, tick);
            if (Body is { } smoking && !smoking.IsIdle())
            {
                smoking.Update(Gravity, AirResistance, SpinResistance, world);
            }

            if (_smoke is { } smoke)
            {
                // The screen follows the body, so smoke from a grenade still rolling is emitted
                // where it now lies.
                smoke.Position = Position;
                smoke.Emit();
            }

            return true;
        }

        // The ground trace starts at the grenade and probes down by GroundProbe, so the flash bang
        // and the explosion get the floor under the detonation point.
        _ground.Starts[0] = Position;
        _ground.Includes = world.Includes;
        world.Query.NextZ(_ground, new[] { GroundProbe }, uint.MaxValue);

        if (Kind == 1)
        {
            // A thrower that is not a human gives team -1.
            effects.FlashBang(Position, _ground.Intersections[0], Throw.Thrower is Igi2Human human ? human.Team : -1);
        }

        if (Kind == 0)
        {
            // Only the explosive kind builds an explosion; any kind other than 0, 1 or 2 probes
            // the ground and leaves the pool with no effect.
            var parameters = Throw.Parameters;

            // The ranges of the parameters are in meters, the explosion takes world units.
            var explosion = new Igi2GrenadeExplosion(Position, _ground.Intersections[0], parameters.ExplosionDamageFactor,
                ((X87Single)parameters.ExplosionRadiusMeters * (X87Single)4096f).F,
                ((X87Single)parameters.ExplosionFalloffMeters * (X87Single)4096f).F,
                Throw.Thrower);
            effects.Explode(in explosion);
        }

        // Every kind but smoke detonates once and leaves the pool on this step.
        return false;
    }

    /// <summary>
    /// Contact reaction on the floor: the bounce sound and the AI bounce event on the first
    /// contact, then a rest window of ten ticks.
    /// </summary>
    private void ControlSound(IIgi2GrenadeEffects effects, int tick)
    {
        // While the body touches something, only the first contact of a window plays the sound;
        // staying in contact keeps HasBounced set, so a grenade resting on the floor never repeats
        // the sound.
        if (Body is { ContactCount: not 0 })
        {
            if (!HasBounced)
            {
                effects.Sound(BounceSound, Position);

                if (Kind == 0)
                {
                    effects.AiEvent(BounceEvent, 2, Position, BounceRange);
                }

                HasBounced = true;
                BounceTick = tick;
            }

            return;
        }

        // A new bounce is allowed only after more than BounceRest ticks without contact since the
        // last one, so a grenade skittering across the floor does not play the sound every tick.
        if (tick - BounceTick > BounceRest)
        {
            HasBounced = false;
        }
    }
}

/// <summary>
/// A grenade world of the framework layer: the dynamic entity pool of the flying grenades, the
/// grenade effects of the scene and the missile firing of the fire type pool.
/// </summary>
/// <remarks>
/// <para>
/// Source: IGI 2: Covert Strike v1.3 retail binary, <c>player.dll</c>, game library
/// <c>gamelib.dll</c>, grenade table <c>0x100291A0/0x100291B0</c>, exports
/// <c>?GetGrenadeType@@YAHVString_I_T1@Z</c>, <c>?GetTempFireType@@YAPAVGameTask_I@Z</c>,
/// <c>?ProcessApplyTempFireType@@YAXHHAAVGameTask_I@@@Z</c>,
/// <c>?AddMissileFire@Weapon@@SAXHHHPAVVary_I@@VString_II0PAVGameTask_I@@1000_N22@Z</c>, and the
/// impact projectile notes of <c>child_3.cpp:</c>[209, 374].
/// </para>
/// <para>
/// The throw kind and the physics object of a grenade; the flight ruled by gravity, the air
/// resistance and the ground detection, the bounce sound, the detonation by kind and the cleanup
/// of the exhausted grenades. The missiles are launched from the fire type world through the
/// physics type registry and the missile model loader; a missile that fails to launch is dropped
/// with a warn-tagged log.
/// </para>
/// </remarks>
public sealed class Igi2Grenades : IIgi2GrenadeWorld
{
    public Igi2Grenades(PhysicsObjectTypes types, Func<string, MefModel> models, Igi2PhysicsWorld world,
        DynamicTasks dynamic, IFentaTecLogger? logger = null)
    {
        _types = types;
        _models = models;
        _logger = logger ?? NullLogger.Instance;
        World = world;
        Dynamic = dynamic;
        // Until the shell assigns real effects the world is silent and detonations do nothing.
        Effects = new Igi2NoGrenadeEffects();
        MissileStream = new MissileRandom().Random;
        // Until a level tick source is assigned, missiles read the level tick as zero.
        LevelTick = static () => 0;
    }

    /// <summary>The projectile model variable of a thrown grenade.</summary>
    public const string ProjectileModelTag = "ProjectileModel";

    /// <summary>The missile model variable of a fired missile.</summary>
    public const string MissileModelTag = "Missile - Model";

    /// <summary>The missile model when the fire type names none.</summary>
    public const string DefaultMissileModel = "110_02_1";

    private readonly PhysicsObjectTypes _types;
    private readonly Func<string, MefModel> _models;
    private readonly IFentaTecLogger _logger;

    /// <summary>The physics world of the grenade motion and the collision query.</summary>
    public Igi2PhysicsWorld World { get; }

    /// <summary>The dynamic entity pool of the grenades and the missiles.</summary>
    public DynamicTasks Dynamic { get; }

    /// <summary>The grenades of the dynamic pool.</summary>
    public IEnumerable<Igi2Grenade> Flying => Dynamic.Tasks.OfType<Igi2Grenade>();

    /// <summary>
    /// The game effects of the grenades: the bounce and detonation sounds, the AI events and the
    /// explosion visuals. The framework world plays no sound and warns no artificial intelligence;
    /// the framework shell assigns the game effects it builds: the explosion damage, the flash
    /// bang and the smoke screen of the grenades.
    /// </summary>
    public IIgi2GrenadeEffects Effects { get; set; }

    /// <summary>
    /// The explosion world of the missiles and the impact grenades; the missiles and the impact
    /// grenades launch nothing while it is unset. The framework shell assigns it when it builds
    /// the grenade world.
    /// </summary>
    public Igi2ExplosionWorld? Explosions { get; set; }

    /// <summary>
    /// The missile sound table of a missile engine and flight noise; the missiles launch silent
    /// while it is unset. The framework shell assigns the engine registry of a live level.
    /// </summary>
    public Igi2Sounds? MissileSounds { get; set; }

    /// <summary>The random stream of the warhead.</summary>
    public IgiRandom MissileStream { get; set; }

    /// <summary>The level tick counter the missile charging check reads.</summary>
    public Func<int> LevelTick { get; set; }

    /// <summary>
    /// Fire a missile fire type: the projectile model and the warhead of the fire type as a
    /// flying dynamic entity.
    /// </summary>
    /// <remarks>
    /// Identified in IGI 2: Covert Strike v1.3 retail binary, <c>gamelib.dll</c>
    /// <c>Weapon::AddMissileFire</c> <c>0x1007F270</c>.
    /// </remarks>
    public void LaunchMissile(in Igi2ProjectileLaunch launch, GameTask fireType)
    {
        ArgumentNullException.ThrowIfNull(fireType);

        var name = DefaultMissileModel;
        // The first child carrying the missile model tag wins; without one the default model is
        // used.
        foreach (var child in fireType.Children)
        {
            if (child is Igi2TagItemString16Task { TagName: MissileModelTag } model)
            {
                name = model.Value;
                break;
            }
        }

        // Drop the missile rather than launch one the world could not build and the frame could
        // not draw.
        if (Explosions is not { } explosions
            || !_types.TryFind(name, out var type)
            || !_types.IsMovedBy(type, "Missile")
            || MissileTypeDefinition.Of<X87Single>(type) is not { } definition)
        {
            // The missile is dropped before any model is loaded, so an unknown name never reaches
            // the model loader.
            _logger.Warning("Missile", $"No missile physics type for {name}: the missile is not fired.");
            return;
        }

        var missile = new Igi2Missile(in launch, name, type, definition, _models(name), World,
            explosions, MissileStream, LevelTick);
        // With no sound table assigned the missile is passed null and flies silent.
        missile.StartSound(MissileSounds);
        Dynamic.Add(missile);
    }

    /// <summary>
    /// Launch an impact grenade fire type as a flying dynamic entity.
    /// </summary>
    public void LaunchImpact(in Igi2ProjectileLaunch launch, GameTask fireType)
    {
        ArgumentNullException.ThrowIfNull(fireType);

        // Drop the projectile when no explosion world is wired yet, the impact family shares it
        // with the missiles.
        if (Explosions is not { } explosions)
        {
            // The launch is dropped with no log, unlike a missile that fails to launch.
            return;
        }

        Dynamic.Add(new Igi2ImpactGrenade(in launch, Igi2ImpactGrenadeParameters.Of(fireType), explosions, World.Query));
    }

    /// <summary>The kind of a grenade weapon type, its physics object type parameter.</summary>
    /// <returns>The kind, <c>null</c> when the physics object type is not found.</returns>
    public int? KindOf(Igi2WeaponTypeTask weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        // A physics object type with fewer than two parameters gives kind 0, the explosive kind;
        // only an unknown type gives null.
        return _types.TryFind(weapon.FixedModel, out var type)
            ? type.Parameters.Count > 1 ? type.Parameters[1].ToInt32() : 0
            : null;
    }

    /// <summary>
    /// Launch a grenade fire type: a thrown dynamic entity with its physics body on the throw
    /// translation and orientation, the velocity, and the physics object type kind.
    /// </summary>
    /// <remarks>
    /// A grenade weapon type without its physics object type gets no body: the grenade is added
    /// without flying and a warn-tagged log is written.
    /// </remarks>
    public void Launch(in Igi2GrenadeThrow grenade)
    {
        var weapon = grenade.WeaponType;
        // A weapon type without a projectile model tag passes the empty model to the loader.
        var model = string.Empty;
        foreach (var child in weapon.Children)
        {
            if (child is Igi2TagItemString16Task { TagName: ProjectileModelTag } projectile)
            {
                model = projectile.Value;
                break;
            }
        }

        Igi2PhysicsObject? body = null;
        // An unknown weapon type falls back to kind 0, so a grenade without a body still counts
        // down and explodes where it was thrown.
        var kind = KindOf(weapon) ?? 0;
        if (_types.TryFind(weapon.FixedModel, out var type))
        {
            body = new Igi2PhysicsObject(type, _models(model), grenade.Position, Vector3f.One,
                _models(weapon.FixedModel));
            body.Body.Velocity = grenade.Speed;
            // The speed approximation is refreshed after the velocity is set directly, so the
            // first physics step sees the thrown speed.
            body.Body.UpdateSpeedApproximation();
            // Only the first nine floats of the throw orientation are copied; a shorter array
            // throws here.
            grenade.Orientation.AsSpan(0, 9).CopyTo(body.Orientation);
        }
        else
        {
            _logger.Warning("Grenade", $"No physics object type for {weapon.FixedModel}: the grenade does not fly.");
        }

        // The grenade is pooled even without a body, so its countdown and detonation still happen.
        Dynamic.Add(new Igi2Grenade(in grenade, model, body, kind, this));
    }

    void IIgi2GrenadeWorld.Launch(in Igi2GrenadeThrow grenade) => Launch(in grenade);

    void IIgi2GrenadeWorld.LaunchImpact(in Igi2ProjectileLaunch launch, GameTask fireType)
        => LaunchImpact(in launch, fireType);

    void IIgi2GrenadeWorld.LaunchMissile(in Igi2ProjectileLaunch launch, GameTask fireType)
        => LaunchMissile(in launch, fireType);
}
