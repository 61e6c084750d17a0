using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Weapons.Ballistics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// Everything the player can see that is not the world or a character:
/// placed scenery at its live pose, the VQ turret art, running animations, and
/// the projectiles and their burst and smoke chains.
/// </summary>
/// <remarks>
/// One value backs both <c>MissionScreen</c> and the test host, so a prop
/// knocked flat or a weapon fired is simulated and drawn once, not twice.
/// </remarks>
public interface IMissionWorldView
{
    /// <summary>
    /// The simulation the hitscan weapons fire into. Exposed because weapon
    /// animation owns the fire decision, and the gun only fires if that
    /// decision survives the simulation's seven-round-burst lockout.
    /// </summary>
    BallisticSimulation Ballistics { get; }

    /// <summary>Whether a melee swing's weapon is up, and which counter names the swing.</summary>
    /// <remarks>
    /// Which weapon is a melee decision for the animation owner, not for the
    /// simulation, so the test host can ask it without a weapon presenter of
    /// its own.
    /// </remarks>
    bool TryHeldWeapon(out int shotSequence);

    /// <summary>
    /// Draws thrown projectiles.
    /// </summary>
    void DrawProjectiles(
        IGrenadePresenter grenades,
        IMissilePresenter missiles,
        in Camera3D eye,
        in Matrix4f projection,
        float tickBlend);

    /// <summary>Draws the bullet marks, both worlds' and the title's standing one.</summary>
    void DrawMarks(
        IBulletMarkPresenter marks,
        in Camera3D eye,
        in Matrix4f projection,
        PlacementPose poses);
}
