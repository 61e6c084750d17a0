using FentaTec.Core.Numerics;
using FentaTec.Net;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Per-fire-type state that persists across fire-tick evaluations — mirrors
/// <c>CInternetBlaster::UpdateInfo</c> (<c>0x004d16b0</c>) embedded state:
/// <list type="bullet">
///   <item><c>aFireInfo[N]+0x8</c>: is_first_fire flag — <c>true</c> only for the
///         very first shot of a burst sequence.</item>
///   <item><c>aFireInfo[N]+0xc</c>: last tick at which the network message was sent.</item>
///   <item><c>aFireInfo[N]+0x10</c>: accumulated time (<c>fire_status_tick</c>) for
///         burst timing between bullets within a burst.</item>
///   <item><c>aFireInfo[N]+0x2a</c>: is_release_fire flag — <c>true</c> when this
///         message comes from a release path (push-based, not polled).</item>
/// </list>
/// </summary>
public sealed class Igi2FireTypeState
{
    /// <summary>
    /// Mirrors <c>aFireInfo[N]+0x8</c> = <c>is_first_fire</c>; reset to <c>false</c>
    /// after the first shot fires.
    /// </summary>
    public bool IsFirstFire { get; set; }

    /// <summary>
    /// Carries no offset mapping, unlike the other flags here. It is kept per fire type alongside
    /// FireStatusTick and LastStatusTick, so it must be reset together with them when the fire
    /// type's state is cleared.
    /// </summary>
    public bool IsFireStatus { get; set; }

    /// <summary>
    /// Mirrors <c>aFireInfo[N]+0x2a</c> = <c>is_release_fire</c>.
    /// </summary>
    public bool IsReleaseFire { get; set; }

    /// <summary>
    /// Mirrors <c>aFireInfo[N]+0x10</c> = <c>fire_status_tick</c>; accumulated
    /// milliseconds elapsed for between-burst timing.
    /// </summary>
    public int FireStatusTick { get; set; }

    /// <summary>
    /// Mirrors <c>aFireInfo[N]+0xc</c> = <c>last_status_tick</c>; last tick at
    /// which a network message was sent.
    /// </summary>
    public int LastStatusTick { get; set; }

    /// <summary>
    /// Mirrors <c>aFireInfo[N]+0x1c</c> = <c>rounds_fired</c>; number of rounds
    /// fired in the current burst.
    /// </summary>
    public int RoundsFired { get; set; }
}

/// <summary>Weapon-fire wire message.</summary>
public readonly record struct Igi2FireMessage(
    byte WeaponId,            // +0x4
    byte FireType,            // +0x5
    byte HeldTime,            // +0x6
    (int X, int Y, int Z) Position,
    (float Alpha, float Beta, float Gamma) Direction);

/// <summary>Projectile-release message.</summary>
public readonly record struct Igi2ReleaseMessage(
    int WeaponId,             // +0x4 (int32 here; -1 for soldier weapon)
    int FireType,             // +0x8
    int HeldTime,             // +0xc
    Vector3d Position,        // +0x14 / 0x18 / 0x1c
    (float Alpha, float Beta, float Gamma) Direction);

/// <summary>
/// Inputs for a single fire decision — camera framing, muzzle transform, remaining ammo,
/// and the weapon type metadata. Ammo checks and muzzle-position computation are
/// deliberately kept outside the domain type, following the same pattern as Igi1.
/// </summary>
public readonly record struct Igi2FireRequest(
    Igi2WeaponFiring Weapon,
    IIgi2WeaponOwner Operator,
    Vector3d Position,
    float[] Orientation,              // 3×3 row-major; matches IIgi2WeaponOwner.Orientation
    Vector3f ParentSpeed,
    int HeldTime,
    object? FireTypeParameters,       // Igi2BulletFireTypeParameters etc.
    Igi2WeaponTypeTask WeaponType,
    int RoundsFired);

/// <summary>Result of a successful fire decision.</summary>
public readonly record struct Igi2FireResult(
    int BulletsFired,                 // aFireInfo[N]+0x14
    int Delay,                        // aFireInfo[N]+0x20
    float KickbackDamping,            // 1 - 0.008 * fire_index
    float CrossHairDamping,           // 1 - 0.03  * fire_index
    float AlphaKickback,              // 0.05 * fire_index
    float GammaKickback)              // 0.03 * fire_index
{
    /// <summary>
    /// The sentinel for "did not fire": no bullets and no delay. CrossHairDamping is 1 while
    /// KickbackDamping is 0, so both must not be assumed to share a neutral value. A caller that
    /// multiplies crosshair spread by it leaves the spread unchanged.
    /// </summary>
    public static Igi2FireResult Nothing => new(0, 0, 0f, 1f, 0f, 0f);
}

/// <summary>Zoom-in/out request bundle — keeps the IGI 2 zoom surface fully typed.</summary>
public readonly record struct Igi2ZoomRequest(
    Igi2WeaponFiring Weapon,
    IIgi2WeaponOwner Operator,
    bool ZoomIn,
    object? FireTypeParameters);
