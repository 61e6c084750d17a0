using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The proximity mine (sceneMine.cc): a static mine model at its settle point. Once armed it
/// detonates when a sensed human reaches its detection radius — or when the remote trigger or
/// the map sets it off — after its countdown.
/// </summary>
public sealed partial class Igi2Mine : IDynamicTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IWeaponHitTarget,
    IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2Notified
{
    /// <summary>The editor task type (sceneMine.cc: taskCreate).</summary>
    public const string TypeName = "Mine";

    /// <summary>The blast sound every mine's destroy plays.</summary>
    public const string BlastSound = "explo_proxy";

    /// <summary>The arming beep played at arming time.</summary>
    public const string ArmSound = "proxy_arm";

    private readonly IIgi2MineWorld _world;
    private readonly Igi2Explosive _explosive;
    private readonly float[] _frame;

    private readonly Igi2RigidObject? _solid;
    private readonly ProximityMineFuse<X87Single> _fuse;

    /// <summary>The map detonation window, in ticks.</summary>
    public const int MapDetonationTicks = 9;

    /// <summary>
    /// Opens the mine at its settle point, with its collision and model resolved through the
    /// world's resolvers.
    /// </summary>
    /// <param name="world">The mine's view of the level world.</param>
    /// <param name="position">The settle point (the C pos).</param>
    /// <param name="frame">The settled 3 x 3 orientation (the C frame).</param>
    /// <param name="model">The 3df model ("model").</param>
    /// <param name="armTicks">The arming window in ticks ("fuseTime").</param>
    /// <param name="timeBeforeExplode">The detonation countdown in seconds ("timeBeforeExplode").</param>
    /// <param name="detectionRadius">The proximity radius, zero none ("detectionRadius").</param>
    /// <param name="explodeRadius">The damage radius ("explodeRadius").</param>
    /// <param name="isRemote">True when the remote trigger detonates it.</param>
    public Igi2Mine(
        IIgi2MineWorld world,
        Vector3d position,
        IReadOnlyList<float> frame,
        string model,
        int armTicks,
        float timeBeforeExplode,
        float detectionRadius,
        float explodeRadius,
        bool isRemote)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        ArgumentNullException.ThrowIfNull(frame);

        Position = position;
        // The frame is copied, so later changes to the caller's list do not move the mine.
        _frame = frame.ToArray();
        Model = model ?? string.Empty;
        TimeBeforeExplode = timeBeforeExplode;
        ExplosionRadius = explodeRadius;

        _explosive = new Igi2Explosive(this, new Igi2MineTaskName())
        {
            Models = world.Models,
            Explosions = world.Explosions,
        };
        // The explosive is reset with the settled frame before the fuse and solid exist, so its
        // state starts from this orientation.
        _explosive.Reset(_frame);

        // The countdown becomes 30 Hz ticks, truncated after multiplying at x87 precision; for
        // example, 1.5 s gives 45 ticks.
        _fuse = new ProximityMineFuse<X87Single>(ProximityMineRules.Igi2, armTicks,
            X87Single.ToInt32((X87Single)TimeBeforeExplode * (X87Single)30d),
            detectionRadius, isRemote);

        // A solid is created only when the model resolves and has collision meshes; without one,
        // Solid stays null and no solid is bound to the explosive.
        if (world.Models(Model) is { } mefModel
            && Igi2CollisionWorld.Meshes(mefModel) is { } meshes)
        {
            _solid = new Igi2RigidObject(
                new Igi2CollisionOwner(TypeName, -1, Model, 0),
                meshes,
                mefModel.NativeMarkerBound,
                false)
            {
                Position = position,
                Handler = this,
            };
            // The solid gets its own copy of the frame.
            _frame.CopyTo(_solid.Orientation, 0);
            _explosive.Bind([_solid]);
            _solid.Handler = this;
        }
    }

    /// <summary>The settle point (the C pos).</summary>
    public Vector3d Position { get; }

    /// <summary>The Euler angles behind the frame — always zero.</summary>
    public Vector3f Orientation => default;

    /// <summary>
    /// The settled 3 x 3 orientation matrix (the C frame).
    /// </summary>
    public IReadOnlyList<float> Frame => _frame;

    /// <summary>The model ("model").</summary>
    public string Model { get; }

    /// <summary>
    /// The destroyed-state model — none, so the mine keeps its own model.
    /// </summary>
    public string DestroyedModel => string.Empty;

    /// <summary>The damage scale — always one.</summary>
    public float DamageScale => 1f;

    /// <summary>The damage radius (the C explodeRadius).</summary>
    public float ExplosionRadius { get; }

    /// <summary>The falloff radius — always zero.</summary>
    public float ExplosionFalloffRadius => 0f;

    /// <summary>The explosion damage scale — always one.</summary>
    public float ExplosionDamageScale => 1f;

    /// <summary>The explosion delay — always zero.</summary>
    public float ExplosionDelay => 0f;

    /// <summary>Always five.</summary>
    public int ExplosionFragments => 5;

    /// <summary>Always one.</summary>
    public int ExplosionFireballs => 1;

    /// <summary>Always none (the C destroyScript).</summary>
    public string ExplosionScript => string.Empty;

    /// <summary>The destroy sound.</summary>
    public string ExplosionSound => BlastSound;

    /// <summary>The countdown in seconds ("timeBeforeExplode").</summary>
    public float TimeBeforeExplode { get; }

    /// <summary>The proximity radius in metres ("detectionRadius").</summary>
    public float DetectionRadius => _fuse.ActivateRadiusMetres;

    /// <summary>True when the remote trigger detonates it.</summary>
    public bool IsRemote => _fuse.IsRemote;

    /// <summary>True once the arming window has passed.</summary>
    public bool IsArmed => _fuse.IsArmed;

    /// <summary>True once detonation has been requested — proximity, remote or map.</summary>
    public bool IsTriggered => _fuse.IsTriggered;

    /// <summary>The mine's explosive state.</summary>
    public Igi2Explosive Explosive => _explosive;

    /// <summary>The mine's solid, <see langword="null"/> when its model has no collision.</summary>
    public Igi2RigidObject? Solid => _solid;

    /// <summary>
    /// The proximity notify: the sensed position and radius feed the fuse, with the frame's
    /// second column as the mine's axis.
    /// </summary>
    public void Notify(Igi2Human human, Vector3d position, float radius)
        => _fuse.Sense(Position, new Vector3f(_frame[1], _frame[4], _frame[7]), position, radius);

    /// <summary>The map-trigger entry (the C trigger).</summary>
    public void DetonateFromMap() => _fuse.SetOffFromMap();

    /// <summary>True once the mine has exploded.</summary>
    public bool IsExploded => _explosive.IsExploded;

    /// <summary>The weapon-fire damage entry (the C onWeaponHit).</summary>
    public void WeaponHit(in Igi2WeaponHit hit) => _explosive.WeaponHit(in hit, this);

    /// <summary>The explosion-shock entry (the C onExplosionHit).</summary>
    public void ExplosionHit(in Igi2ExplosionHit hit) => _explosive.ExplosionHit(in hit);

    /// <summary>The explicit <see cref="IIgi2WeaponHitTarget"/> adapter over <see cref="WeaponHit"/>.</summary>
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);

    /// <summary>The explicit <see cref="IIgi2ExplosionTarget"/> adapter over <see cref="ExplosionHit"/>.</summary>
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);

    /// <summary>The explosive's owner identity.</summary>
    private sealed class Igi2MineTaskName : Igi2Task
    {
    }
}
