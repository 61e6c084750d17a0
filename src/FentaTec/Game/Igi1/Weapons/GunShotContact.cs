using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// One boundary of one cast — <c>CxGunShotContact</c>. The position is held
/// in double precision, the normal in single.
/// </summary>
public readonly record struct GunShotContact(
    Vector3d Position,
    Vector3f Normal,
    double Distance,
    GameMaterial? Entry,
    GameMaterial? Exit,
    bool HasObject,
    bool StruckHuman,
    object? Payload);
