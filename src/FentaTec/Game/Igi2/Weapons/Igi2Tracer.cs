using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A tracer drawn along one bullet's path: from the muzzle to where the shot ended, who fired it,
/// the texture it is drawn with and the speed it travels at.
/// </summary>
public readonly record struct Igi2Tracer(
    Vector3d Start,
    Vector3d End,
    IIgi2WeaponOwner Shooter,
    string Texture,
    float VelocityMps);
