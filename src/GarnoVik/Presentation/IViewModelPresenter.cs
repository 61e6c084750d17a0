using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// First-person hand and weapon drawing for the current mission.
/// </summary>
public interface IViewModelPresenter : IDisposable
{
    /// <summary>
    /// Seeds positions from the default-pose hands conformed to wpnA/L.PRM.
    /// </summary>
    bool Load(LoadedMission mission);

    /// <summary>
    /// Draws the view-model for a known player/camera view.
    /// </summary>
    /// <param name="view">Default first-person or placed-crouch view.</param>
    /// <param name="camera">Current world camera.</param>
    /// <param name="projection">Current world projection.</param>
    /// <param name="originUnits">
    /// Optional remote-view origin in .PRM units. Remote views are post
    /// reparented; placed views remain relative to the current camera origin.
    /// </param>
    /// <param name="previousPoseShare">Fraction to blend with the prior tick.</param>
    /// <param name="orientation">
    /// Remote exact-view orientation.
    /// </param>
    void Draw(
        HumanView view,
        in Camera3D camera,
        in Matrix4f projection,
        Vector3d? originUnits = null,
        float previousPoseShare = 0f,
        Matrix3f? orientation = null);

    /// <summary>Lets a stock weapon's light match the retail title's own.</summary>
    FixedFunctionSun? Sun { get; set; }
    /// <summary>
    /// Drops whatever the presenter has prepared, so the next Draw builds it again from current
    /// state.
    /// </summary>
    void Invalidate();
}
