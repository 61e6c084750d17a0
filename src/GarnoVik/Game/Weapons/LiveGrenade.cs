using GarnoVik.Engine.Tasks;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Weapons;

using Core.Numerics;

using Engine.Tasks;

/// <summary>
/// Mutable state of one thrown grenade or proximity mine, advanced by the per-tick simulation.
/// </summary>
public sealed class LiveGrenade
{
    /// <summary>The grenade's current orientation.</summary>
    public Matrix3f Orientation { get; set; } = Matrix3f.Identity;

    public LiveGrenade(
        Vector3d position,
        Vector3f velocity,
        GrenadeExplosionType type,
        int fuseTicks,
        bool isProximityMine = false,
        Vector3d ownerPosition = default,
        float? radiusMetres = null,
        float? falloffMetres = null,
        float? damageFactor = null)
    {
        Position = position;
        // Starting both positions equal means the first interpolation frame does not sweep from
        // the origin.
        PreviousPosition = position;
        Velocity = velocity;
        Type = type;
        FuseTicks = fuseTicks;
        IsProximityMine = isProximityMine;
        OwnerPosition = ownerPosition;
        // Only mines wait to arm, 60 ticks, or 2 seconds at 30 Hz.
        ArmingTicksRemaining = isProximityMine ? 60 : 0;
        TriggerTicksRemaining = 15;

        float defaultRadiusMetres = type == GrenadeExplosionType.Flashbang
            ? ExplosionDamage.DefaultFlashbangRadiusMetres
            : ExplosionDamage.DefaultGrenadeRadiusMetres;
        float defaultFalloffMetres = type == GrenadeExplosionType.Flashbang
            ? ExplosionDamage.DefaultFlashbangFalloffMetres
            : ExplosionDamage.DefaultGrenadeFalloffMetres;
        float defaultDamageFactor = type == GrenadeExplosionType.Flashbang
            ? ExplosionDamage.DefaultFlashbangDamageFactor
            : ExplosionDamage.DefaultGrenadeDamageFactor;

        // Mines ignore the caller's overrides and always use a 3 m radius, i.e. 12288 units.
        RadiusUnits = isProximityMine ? 3.0f * ExplosionDamage.UnitsPerMetre : ExplosionDamage.ToUnits(radiusMetres ?? defaultRadiusMetres);
        // A mine's zero falloff makes Dose return full strength inside reach and zero beyond it,
        // with no linear band.
        FalloffUnits = isProximityMine ? 0f : ExplosionDamage.ToUnits(falloffMetres ?? defaultFalloffMetres);
        // Mines always use the grenade damage factor even when the type is Flashbang.
        DamageFactor = isProximityMine ? ExplosionDamage.DefaultGrenadeDamageFactor : damageFactor ?? defaultDamageFactor;
    }

    public Vector3d Position { get; set; }
    public Vector3d PreviousPosition { get; set; }
    public Vector3f Velocity { get; set; }
    public GrenadeExplosionType Type { get; }
    public bool IsProximityMine { get; }
    public Vector3d OwnerPosition { get; }
    public int ArmingTicksRemaining { get; set; }
    public int TriggerTicksRemaining { get; set; }
    public bool Triggered { get; set; }
    public float DamageFactor { get; }
    public float RadiusUnits { get; }
    public float FalloffUnits { get; }

    /// <summary>
    /// Ticks until detonation.
    /// </summary>
    public int FuseTicks { get; set; }

    /// <summary>Body has come to rest.</summary>
    public bool Resting { get; set; }

    /// <summary>
    /// Set once the grenade's landed pose has been captured; the pose is then held.
    /// </summary>
    public bool LandedPoseCaptured { get; set; }

    /// <summary>
    /// True once the body is against a surface (contact or rest).
    /// </summary>
    public bool SurfaceContact { get; set; }

    /// <summary>
    /// True when the grenade is attached to the object it landed on, whose movement
    /// then carries it.
    /// </summary>
    public bool AttachedToObject { get; set; }

    /// <summary>The resolved attachment owner.</summary>
    public GameTask? AttachedOwner { get; set; }

    /// <summary>In-flight spin clock in ticks.</summary>
    public int TumbleTicks { get; set; }

    /// <summary>Latched once a contact has played the bounce sound.</summary>
    public bool BounceSounded { get; set; }

    /// <summary>
    /// Ticks since the last contact.
    /// </summary>
    public int TicksSinceContact { get; set; }

    /// <summary>Tick of the last bounce.</summary>
    public int LastBounceTick { get; set; }

    /// <summary>
    /// The grenade's rigid body; null until the caller that owns the rigid-body container
    /// creates and binds it.
    /// </summary>
    public RetailPhysicsObjectBody? Body { get; set; }
}
