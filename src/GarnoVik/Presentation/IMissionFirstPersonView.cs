using GarnoVik.Core.Graphics;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// Everything <see cref="MissionScreen"/> draws <i>from the player's point of
/// view</i>: the hands and weapon, and the melee arm's M16.MRF punch. All of
/// it belongs to whichever camera is looking down the barrel, which in turn
/// decides which of it there is worth drawing at all – wrong-view and ADS
/// suppress exactly this block, and nothing drawn here should be seen anywhere
/// else or survive those switches.
/// </summary>
/// <remarks>
/// The same value backs the presenter and the test host, so the two stay
/// locked to one camera, one tick clock, and one punch animation by
/// construction rather than by keeping two call sites aligned by hand.
/// </remarks>
public interface IMissionFirstPersonView
{
    /// <summary>
    /// Draws the view-model for this frame.
    /// </summary>
    /// <param name="eye">Eye the player is looking down the barrel from.</param>
    /// <param name="frame">
    /// How far through the tick to draw, and the crouch depth at the instant of
    /// the visible frame: see <see cref="FirstPersonFrame"/>.
    /// </param>
    /// <returns>
    /// What was rendered this frame – the draw extents and the sprite set, so a
    /// test can check coverage. <see cref="FirstPersonResult.None"/> when the
    /// counterpart does not exist in this mission or nothing qualified to draw.
    /// </returns>
    FirstPersonResult Draw(in Camera3D eye, in FirstPersonFrame frame);

    /// <summary>
    /// Couples the arm's OMAD clip to the held weapon.
    /// </summary>
    /// <param name="held">The melee presenter holding the weapon MRF and timeline.</param>
    /// <param name="loadedMission">Mission that owns the RESOURCE.RFH animation catalogue.</param>
    void FollowHeldWeapon(
        IHeldWeaponPresenter held,
        LoadedMission loadedMission);
}
