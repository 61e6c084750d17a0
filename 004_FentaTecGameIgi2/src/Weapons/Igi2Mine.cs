using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A proximity mine that can also be set up for remote detonation.
/// </summary>
public sealed partial class Igi2Mine : IDynamicTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IWeaponHitTarget, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2Notified, ISavedState
{
    private sealed class Igi2MineTaskName : Igi2Task
    {
    }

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
        // The frame is copied so later changes to the caller's list do not move the mine.
        _frame = frame.ToArray();
        Model = model ?? string.Empty;
        TimeBeforeExplode = timeBeforeExplode;
        ExplosionRadius = explodeRadius;

        _explosive = new Igi2Explosive(this, new Igi2MineTaskName()) { Models = world.Models, Explosions = world.Explosions };
        _explosive.Reset(_frame);
        _fuse = new ProximityMineFuse<X87Single>(
            ProximityMineRules.Igi2,
            armTicks,
            X87Single.ToInt32((X87Single)TimeBeforeExplode * (X87Single)30d),
            detectionRadius,
            isRemote);

        // Only a model with collision meshes gets a solid body. Otherwise Solid stays null and the
        // mine has no collision object for hits.
        if (world.Models.Invoke(Model) is { } def && Igi2CollisionWorld.Meshes(def) is { } meshes)
        {
            _solid = new Igi2RigidObject(new Igi2CollisionOwner(TypeName, -1, Model, 0), meshes, def.NativeMarkerBound, false)
            {
                Position = position, Handler = this
            };
            // The solid takes the same orientation as the mine's frame.
            _frame.CopyTo(_solid.Orientation, 0);
            _explosive.Bind(new aa<Igi2RigidObject>(_solid));
            _solid.Handler = this;
        }
    }

    public Vector3f Orientation { get; } = default;
    public IReadOnlyList<float> Frame => _frame;
    public string DestroyedModel => string.Empty;
    public float DamageScale => 1f;
    public float ExplosionFalloffRadius => 0f;
    public float ExplosionDamageScale => 1f;
    public float ExplosionDelay => 0f;
    public int ExplosionFragments => 5;
    public int ExplosionFireballs => 1;
    public string ExplosionScript => string.Empty;
    public string ExplosionSound => BlastSound;
    public float DetectionRadius => _fuse.ActivateRadiusMetres;
    public bool IsRemote => _fuse.IsRemote;
    public bool IsArmed => _fuse.IsArmed;
    public bool IsTriggered => _fuse.IsTriggered;
    public Igi2Explosive Explosive => _explosive;
    public Igi2RigidObject? Solid => _solid;

    public bool Run()
    {
        // A deleted mine stops running without exploding or arming.
        if (IsDeleted)
        {
            return false;
        }

        // The explosive is advanced before the fuse. The exploded check comes last, so a mine that
        // blows up this tick is removed and ends its task in the same tick.
        _explosive.Run(null);
        var step = _fuse.Run();
        // The arm sound plays only on the tick the fuse reports arming, not on every armed tick.
        if (step.ArmedNow)
        {
            _world.PlaySoundAt(ArmSound, Position);
        }

        if (step.Explode)
        {
            _explosive.Trigger();
        }

        // Once exploded, the mine removes itself from the world. Returning false stops further
        // runs.
        if (_explosive.IsExploded)
        {
            _world.Remove(this);
            return false;
        }

        return true;
    }

    public void Notify(Igi2Human human, Vector3d position, float radius)
    {
        _fuse.Sense(
            Position,
            new Vector3f(_frame[1], _frame[4], _frame[7]),
            position,
            radius);
    }

    /// <summary>
    /// The fuse is set off directly, bypassing proximity sensing.
    /// </summary>
    public void DetonateFromMap()
    {
        _fuse.SetOffFromMap();
    }

    public bool IsExploded => _explosive.IsExploded;

    public void WeaponHit(in Igi2WeaponHit hit) => _explosive.WeaponHit(in hit, this);
    public void ExplosionHit(in Igi2ExplosionHit hit) => _explosive.ExplosionHit(in hit);

    public bool IsSavedWithParent => true;

    /// <summary>Live and not yet exploded.</summary>
    public bool IsSaved => IsDeleted == false && _explosive.IsExploded == false;

    public void Delete()
    {
        IsDeleted = true;
    }

    /// <summary>
    /// The field order here must match Saved.Read exactly. The explosive state comes first, then
    /// the fuse fields.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _explosive.WriteState(writer);
        writer.Int(IsTriggered ? 1 : 0);
        writer.Int(_fuse.ArmTicks);
        writer.Int(_fuse.CountdownTicks);
        writer.Real(TimeBeforeExplode);
        writer.Real(DetectionRadius);
        writer.Bool(IsArmed);
        writer.Bool(!IsRemote);
        writer.Bool(IsRemote);
    }

    public void ReadState(StateReader reader)
    {
        var saved = Saved.Read(reader);
        Apply(in saved);
    }

    /// <summary>
    /// This restores the explosive and fuse state from a decoded save.
    /// </summary>
    public void Apply(in Saved saved)
    {
        _explosive.Restore(saved.IsExploded, saved.IsExplode, saved.Damage, saved.Delay);
        // Bit 0 of Flags is the triggered state that WriteState stores as an int of 1 or 0.
        _fuse.Restore(saved.ArmTicks, saved.CountdownTicks, saved.IsArmed, (saved.Flags & 1) != 0);
    }

    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);

    public readonly record struct Saved(
        Vector3d Position,
        float[] Frame,
        bool IsExploded,
        bool IsExplode,
        float Damage,
        int Delay,
        int Flags,
        int ArmTicks,
        int CountdownTicks,
        float TimeBeforeExplode,
        float DetectionRadius,
        bool IsArmed,
        bool IsRemote)
    {
        public static Saved Read(StateReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            var (position, frame, _) = Igi2ModelObjState.Read(reader);
            var exploded = reader.Bool();
            var explode = reader.Bool();
            var damage = reader.Real();
            var delay = reader.Int();
            var flags = reader.Int();
            var arm = reader.Int();
            var countdown = reader.Int();
            var timeBefore = reader.Real();
            var radius = reader.Real();
            var armed = reader.Bool();
            // This skips the inverse-remote bool that WriteState writes before IsRemote, so the
            // next read stays aligned.
            _ = reader.Bool();
            var remote = reader.Bool();
            return new Saved(position, frame, exploded, explode, damage, delay, flags, arm, countdown, timeBefore, radius, armed, remote);
        }
    }
}
