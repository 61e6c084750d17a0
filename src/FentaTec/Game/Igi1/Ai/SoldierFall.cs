using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>A finished collapse, as the soldier's combat behavior sees it: who fell, the origin and
/// bone of the hit that ended the man, how far he travelled (<see cref="Travel"/>), the kind of weapon
/// he was holding, how fast the fall was still carrying him (<see cref="Velocity"/>) and
/// <see cref="DroppedWeapon">whether he had let go of his weapon</see>.</summary>
public readonly record struct SoldierFall(SoldierView View, Vector3d Origin, int Bone, Vector3d Travel,
    FentaTec.Game.Weapons.WeaponCategory Category, Vector3d Velocity, bool DroppedWeapon, Matrix3f? Heading = null, Vector3d? Struck = null);
