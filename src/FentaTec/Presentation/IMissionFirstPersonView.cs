using FentaTec.Core.Graphics;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// The first-person player weapon, drawn as an overlay after the world pass.
/// </summary>
public interface IMissionFirstPersonView
{
    /// <summary>
    /// Draws the current weapon view for the given eye and frame.
    /// </summary>
    FirstPersonResult Draw(in Camera3D eye, in FirstPersonFrame frame);

    /// <summary>Couples the view to the held-weapon presenter of the loaded mission.</summary>
    void FollowHeldWeapon(IHeldWeaponPresenter held, LoadedMission loadedMission);
}
