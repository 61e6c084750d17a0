using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi2.Collision;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.Interaction;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi2.Collectables;

/// <summary>
/// IGI 2 mine (<c>igi2sp.exe</c> <c>0x4859F0</c>): arms after a fixed tick count, detects humans in front of it within
/// range, and explodes after a timer once triggered by proximity or by remote detonation.
/// </summary>
public sealed class Igi2Mine : IDynamicTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IIgi2ExplosionTarget, IIgi2Notified
{
    /// <summary>The "Mine" scenario class name; matching spawn records build this behavior in place of the generic collectable.</summary>
    public const string TypeName = "Mine";
    /// <summary>The spawn behavior's own blast sound; every other spawned explosive uses the preloaded "grenade_ex01" set.</summary>
    public const string BlastSound = "explo_proxy";   // exe 0x4AE92E, button 0x4AB9B4, +0x2C sound slot
    /// <summary>The exe's arming-beep sound (button 0x4AB994, +0x30), played once when the mine arms.</summary>
    public const string ArmSound = "proxy_arm";
    /// <summary>The detonation countdown set by a remote detonation from the map, in ticks.</summary>
    public const int MapDetonationTicks = 9;

    private readonly IIgi2MineWorld _world;
    private readonly Igi2Explosive _explosive;
    private readonly float[] _frame;
    private readonly Igi2RigidObject? _solid;
    private int _armTimer;
    private int _explodeTimer;
    private bool _isNear;

    /// <summary>Builds a mine over its solid, owner-stamped with the "Mine" collision graph and bound to the explosive.</summary>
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
        _armTimer = armTicks;
        TimeBeforeExplode = timeBeforeExplode;
        DetectionRadius = detectionRadius;
        ExplosionRadius = explodeRadius;
        IsRemote = isRemote;

        _explosive = new Igi2Explosive(this, new Igi2MineTaskName())
        {
            Models = world.Models,
            Explosions = world.Explosions,
        };
        _explosive.Reset(_frame);
        // Countdown in 30 Hz ticks: 1.5 seconds gives 45 ticks.
        _explodeTimer = X87Single.ToInt32((X87Single)TimeBeforeExplode * 30d);   // (0x4A9BC4) ticks at 30 Hz

        // Without a model or collision graph the mine has no solid and the explosive is not bound
        // to one.
        MefModel? mesh = world.Models(Model);
        if (mesh is null)
            return;
        Igi2CollisionMesh[]? graph = Igi2CollisionWorld.Meshes(mesh);
        if (graph is null)
            return;
        _solid = new Igi2RigidObject(
            new Igi2CollisionOwner(TypeName, -1, Model),
            graph, mesh.NativeMarkerBound)
        {
            Position = position,
            Handler = this,
        };
        _frame.CopyTo(_solid.Orientation, 0);
        _explosive.Bind([_solid]);
        // The handler is set again after Bind, so the mine stays the solid's handler even if Bind
        // changed it.
        _solid.Handler = this;
    }

    public Vector3d Position { get; }

    public Vector3f Orientation => default;

    /// <summary>The 3x4 spawn basis the transform and state runtimes read alongside.</summary>
    public IReadOnlyList<float> Frame => _frame;

    public string Model { get; }

    /// <summary>Unused by the explode-only mine; kept for the shared <see cref="IIgi2ExplosiveParameters"/> contract.</summary>
    public string DestroyedModel => string.Empty;

    /// <summary>Whole-hit damage multiplier.</summary>
    public float DamageScale => 1f;

    /// <summary>The blast sphere radius for human and vehicle damage, in game units.</summary>
    public float ExplosionRadius { get; }

    /// <summary>The inner protected radius before ramping damage resumes; zero for the mine.</summary>
    public float ExplosionFalloffRadius => 0f;

    /// <summary>The explosion damage multiplier.</summary>
    public float ExplosionDamageScale => 1f;

    /// <summary>Explode-only mines explode without an extra delay; the countdown is the mine's own timer.</summary>
    public float ExplosionDelay => 0f;

    public int ExplosionFragments => 5;

    public int ExplosionFireballs => 1;

    /// <summary>The XAG class name for the fireball debris; empty when the config omits it.</summary>
    public string ExplosionScript => string.Empty;

    /// <summary>The own detonation sound (0x4AE92E); the explosion pass skips its grenade-only loud branch for it, as for flashbangs.</summary>
    public string ExplosionSound => BlastSound;

    /// <summary>Seconds after arming before the timer detonation, read unscaled (the exe applies no difficulty factor).</summary>
    public float TimeBeforeExplode { get; }
    /// <summary>The detection radius for the human-proximity check, in 4096-unit cells.</summary>
    public float DetectionRadius { get; }
    /// <summary>True for a remote mine, which ignores proximity and only explodes on a remote detonation.</summary>
    public bool IsRemote { get; }

    /// <summary>True once the arming countdown has elapsed with no human near. Arming emits the arming beep once, on
    /// the transition (exe 0x4AB994 play-once flag, +0x35).</summary>
    public bool IsArmed { get; private set; }

    /// <summary>Latched by proximity once armed or by <see cref="DetonateFromMap"/>; starts the detonation countdown.</summary>
    public bool IsTriggered { get; private set; }

    /// <summary>The mine's explosive state, stamped with its solid so bounded damage attributes the explosion to it.</summary>
    public Igi2Explosive Explosive => _explosive;

    /// <summary>The mine's owner-stamped solid once the model loaded, null otherwise; tagged with the mine as its notify
    /// handler on construction.</summary>
    public Igi2RigidObject? Solid => _solid;

    /// <summary>One tick of the mine's own state: explosive mechanics, arming countdown, detection, then detonation.</summary>
    public bool Run()
    {
        // The explosive runs first each tick, so a Trigger issued later in this tick is seen by
        // the IsExploded check below.
        _explosive.Run(null);

        // Arming counts down to zero and then waits until a tick where no human was flagged near
        // in the previous frame.
        if (_armTimer != 0)
            _armTimer--;
        else if (!_isNear)
        {
            // exe 0x4859F0: the arming beep fires on the transition, and only when no human is within the detection range
            if (!IsArmed)
                _world.PlaySoundAt(ArmSound, Position);   // exe playSound(this.saved.position, 0, 2)
            IsArmed = true;
        }

        // The explosion follows the countdown plus one tick: a countdown of 9 triggers on the
        // tenth triggered tick.
        if (IsTriggered)
        {
            if (_explodeTimer != 0)
                _explodeTimer--;
            else
                _explosive.Trigger();
        }

        // Once exploded, the mine removes itself from the world and returns false.
        if (_explosive.IsExploded)
        {
            _world.Remove(this);
            return false;
        }

        // Near is cleared after use, so only notifications arriving between two Run calls count
        // for the next arming check.
        _isNear = false; // cleared each frame; the next Notify with a close-enough human re-sets it
        return true;
    }

    /// <summary>
    /// Oracle <c>0x4859F0</c>: a human notifier within <see cref="DetectionRadius"/> plus the target's own radius and in
    /// front of a non-remote mine (dot product &gt; 0) marks it near; an armed mine then triggers.
    /// </summary>
    public void Notify(Igi2Human human, Vector3d position, float radius)
    {
        // Remote mines never sense proximity, so they neither block arming nor trigger; only
        // DetonateFromMap sets them off.
        if (IsRemote)
            return;

        X87Single dx = (X87Single)position.X - (X87Single)Position.X;
        X87Single dy = (X87Single)position.Y - (X87Single)Position.Y;
        X87Single dz = (X87Single)position.Z - (X87Single)Position.Z;
        // exe: disR * (1 << 12) = DetectionRadius cells * 4096 units/cell, +0x88 target radius
        X87Single range = (X87Single)DetectionRadius * 4096d + (X87Single)radius;
        X87Single distance = X87Single.Sqrt(((dy * dy) + (dz * dz)) + (dx * dx));
        // Frame entries 1, 4 and 7 form the mine's forward axis; a positive dot means the human is
        // in front.
        X87Single dot = ((X87Single)_frame[7] * dz) + (_frame[4] * dy) + (_frame[1] * dx);

        // Humans behind the mine or out of range leave it untouched, and the strict comparisons
        // exclude the exact boundary.
        if (!(range.Value > distance.Value) || !(dot.Value > 0d))
            return;
        // Near is set even before arming, which holds the mine unarmed while a human stays in
        // front.
        _isNear = true;
        // exe 0x4859F0: arm-then-proximity starts the detonation countdown
        if (IsArmed && _armTimer == 0 && !IsTriggered)
            IsTriggered = true;
    }

    /// <summary>
    /// Remote detonation from the map UI: triggers the mine and sets the countdown to 9 ticks.
    /// </summary>
    public void DetonateFromMap()
    {
        IsTriggered = true;
        // Calling this again restarts the countdown at 9 ticks, even during a running proximity
        // countdown.
        _explodeTimer = 9;
    }

    public bool IsExploded => _explosive.IsExploded;

    /// <summary>Names the weapon through the explosive's feedback bookkeeping (object-name helper 0x48BED0 analogue).</summary>
    public void WeaponHit(in Igi2WeaponHit hit) => _explosive.WeaponHit(in hit, this);

    /// <summary>The action-heap hit (carried for exe-faithful accounting; the explosive's impulse pass is the single applier).</summary>
    public void ExplosionHit(in Igi2ExplosionHit hit) => _explosive.ExplosionHit(in hit);

    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit)
    {
        WeaponHit(in hit);
    }

    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit)
    {
        ExplosionHit(in hit);
    }

    /// <summary>The mine's own task identity; the explosive only compares it.</summary>
    private sealed class Igi2MineTaskName : Igi2Task;
}
