using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Source fields behind <c>map_object* Dobject::CreateExplosion</c>
/// (<c>0x0049f860</c>).
/// </summary>
public sealed record class Igi2ExplosionRequest(
    Vector3d Position,
    int Count,
    int Period,
    float Damage,
    float FullRange,
    float FalloffRange,
    float BurnRange,
    int FragmentCount,
    int FireballCount,
    WorldIntersection Ground,
    string? FragmentModel,
    string? Sound,
    int AiEvent,
    int AiEventFlags,
    float AiEventRange,
    Vector3f Direction,
    float MaxAlpha,
    float MinSpeed,
    float MaxSpeed,
    Igi2WeaponTypeTask WeaponType,
    IIgi2WeaponOwner? Owner,
    Igi2ExplosionFalloff Falloff);
