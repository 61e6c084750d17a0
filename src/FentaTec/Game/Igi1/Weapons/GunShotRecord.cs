using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// One effect to file for a round's segment — <c>CxGunShotRecord</c>.
/// <see cref="Effect"/> null where the contact had no medium there;
/// <see cref="ExitCrossing"/> true where the segment crossed a boundary <i>out</i>
/// of the material rather than in; <see cref="Vector"/> the segment just
/// travelled.
/// </summary>
public readonly record struct GunShotRecord(
    GunShotContact Contact,
    GunShotEffect? Effect,
    bool ExitCrossing,
    Vector3f Vector,
    bool IsEntry);
