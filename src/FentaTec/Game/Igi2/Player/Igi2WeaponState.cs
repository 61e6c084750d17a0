/*
 * Defines what the player needs from its weapon handling on top of the human weapon contract. This
 * covers the active category and precision, zoom and missile-launcher checks, animation lookup,
 * owner binding and item activation. Igi2NoWeaponControl answers every query with null, false or
 * zero and makes every command do nothing. A body without weapons can therefore run the same code
 * paths without null checks on the control itself.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>Player weapon-control seam consumed after the weapon-state slice.</summary>
public interface IIgi2PlayerWeaponControl : IIgi2HumanWeapon
{
    int? ActiveCategory { get; }

    /// <summary>
    /// The default member returns null, and Igi2NoWeaponControl does not override it, so the null
    /// comes from here.
    /// </summary>
    Igi2ZoomTask? ActiveScope => null;

    bool IsHolding { get; }

    /// <summary>The weapons and ammunition carried, null for a body with none.</summary>
    Igi2Inventory? Inventory { get; }

    Igi2WeaponAnim? GetAnim(Igi2WeaponAnimRequest request, Igi2BoneHierarchy rig, int fireType);

    bool ActiveIsZoom { get; }
    bool ActiveIsMissileLauncher { get; }
    float SummedMovementSlowDown { get; }
    Igi2WeaponPrecision? ActivePrecision { get; }
    bool IsZoomFireModeActive { get; }
    void ClearDelay();
    Igi2WeaponFiring? Firing { get; }
    void Bind(IIgi2WeaponOwner owner);
    bool Activate(Igi2WeaponItem item);
    void Zoom(bool zoomIn);
    void LeaveZoomAlternateFireMode();
}

/// <summary>Compile-time placeholder preserving the weaponless clear path.</summary>
public sealed class Igi2NoWeaponControl : IIgi2PlayerWeaponControl
{
    /// <summary>
    /// A null category means no item is active.
    /// </summary>
    public int? ActiveCategory => null;

    public bool IsHolding => false;

    public Igi2Inventory? Inventory => null;

    public Igi2WeaponAnim? GetAnim(Igi2WeaponAnimRequest request, Igi2BoneHierarchy rig, int fireType) => null;

    public bool ActiveIsZoom => false;

    public bool ActiveIsMissileLauncher => false;

    /// <summary>
    /// A slowdown of zero leaves movement speed unchanged by the weapon.
    /// </summary>
    public float SummedMovementSlowDown => 0f;

    public Igi2WeaponPrecision? ActivePrecision => null;

    public bool IsZoomFireModeActive => false;

    public void Fire(int fireType)
    {
    }

    public void ClearDelay()
    {
    }

    public Igi2WeaponFiring? Firing => null;

    /// <summary>
    /// It always returns false, because no item can become active.
    /// </summary>
    public bool Activate(Igi2WeaponItem item) => false;

    public void Bind(IIgi2WeaponOwner owner)
    {
    }

    public void UpdateStatus()
    {
    }

    public void RunDelayed()
    {
    }

    public void Zoom(bool zoomIn)
    {
    }

    public void LeaveZoomAlternateFireMode()
    {
    }

    public void StopSoundSlot()
    {
    }

    public void ClearOverlay()
    {
    }

    public void ReleaseTriggers()
    {
    }

    public IReadOnlyList<Igi2AnimationClip>? BodyClips(Igi2BoneHierarchy rig) => null;

    public void ClearAllWeapons()
    {
    }
}
