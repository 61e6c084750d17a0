/*
 * Declares a human's weapon flag word and states, the recoil rules, and the delegates for shots,
 * ray casts and proximity casts.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// Bits 0 to 19 are used, with 3, 4 and 18 unnamed. OnGround, MoveLeft, MoveRight and Crouch sit at
/// the same bits as in HumanMotionState, as do Dead and Dying with Death46 and Death47.
/// </summary>
[Flags]
public enum HumanWeaponFlagWord : uint
{
    None = 0,
    ClipEnded = 1 << 0,
    Blending = 1 << 1,
    OnGround = 1 << 2,
    MoveLeft = 1 << 5,
    MoveRight = 1 << 6,
    MoveUp = 1 << 7,
    MoveDown = 1 << 8,
    Fire = 1 << 9,
    AlternateFire = 1 << 10,
    Reload = 1 << 11,
    Activate = 1 << 12,
    Crouch = 1 << 13,
    Jump = 1 << 14,
    Peek = 1 << 15,
    Dead = 1 << 16,
    Dying = 1 << 17,
    NextWeapon = 1 << 19
}

public enum HumanWeaponState
{
    Suspended = 0,
    Ready = 1,
    Firing = 2,
    Reloading = 3,
    ChangingWeapon = 4,
    Peeking = 5,
    AlternateFire = 6,
    Throwing = 7,
    Placing = 8,
    Striking = 9,
    Medipack = 10,
    MapComputer = 11,
    DryFire = 12,
}

public enum HumanRecoilRule
{
    Threshold,
    ThresholdWithoutFlinch,
    EveryHit
}

/// <summary>
/// All three delegates return bool and pass their result out, so any implementation must assign the
/// out value on every path.
/// </summary>
public delegate bool HumanShot(Vector3d origin, Vector3d end, float damageFactor,
    Weapons.WeaponCategory category, double stopDistance, bool alreadyHeard,
    out HumanHit hit);

public delegate bool HumanRayCast(Vector3d origin, Vector3d end, out HumanHit hit);

public delegate bool HumanProximityCast(Vector3d center, float radiusUnits,
    out HumanProximityTarget target);
