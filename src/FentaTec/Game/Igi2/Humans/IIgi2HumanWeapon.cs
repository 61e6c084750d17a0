using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>A weapon as a simulated human sees it, narrowed to what the sequence needs.</summary>
public interface IIgi2HumanWeapon
{
    /// <summary>The extra animation clips this weapon's family plays over the body.</summary>
    IReadOnlyList<Igi2AnimationClip?> BodyClips(Igi2BoneHierarchy rig);

    /// <summary>Releases the firing sound slot.</summary>
    void StopSoundSlot();

    /// <summary>Clears the weapon's overlay.</summary>
    void ClearOverlay();

    /// <summary>Releases the weapon's triggers.</summary>
    void ReleaseTriggers();

    /// <summary>Clears every weapon.</summary>
    void ClearAllWeapons();

    /// <summary>Starts a shot, which the fire controller paces.</summary>
    /// <param name="fireType">The fire type.</param>
    void Fire(int fireType);

    /// <summary>Brings the visible status into line with the weapon.</summary>
    void UpdateStatus();

    /// <summary>Runs what the weapon has held back.</summary>
    void RunDelayed();
}
