namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A mission's weapon-task type constants &#8212; the <c>TASKTYPE_*</c> integers the combat
/// script masks tasks by, resolved from the registry rather than the compiled table.
/// </summary>
/// <param name="Gun">A pistol-class shooting task.</param>
/// <param name="Zoom">The scoped-sight variant of a rifle shooting task.</param>
/// <param name="Missile">A launched projectile.</param>
/// <param name="GunShot">A rifle shooting task.</param>
/// <param name="Grenade">A thrown grenade; the <c>NOBITS</c> sentinel 512 when the
/// registry lacks the constant.</param>
/// <param name="ImpactGrenade">An impact-detonating projectile; the <c>NOBITS</c> sentinel
/// 512 when the registry lacks the constant.</param>
/// <remarks>
/// The runtime resolves each constant from the registry instead of assuming its value.
/// </remarks>
public readonly record struct Igi2FireTaskTypes(
    int Gun,
    int Zoom,
    int Missile,
    int GunShot,
    int Grenade = 512,
    int ImpactGrenade = 512);
