using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// Hand and weapon drawing for non-gameplay receivers that do not own a
/// mission-retained <see cref="IViewModelPresenter"/>.
/// </summary>
public interface ITitleViewModelPresenter : IDisposable
{
    /// <summary>Owner-tracked object ambient applied before Level.wlt.</summary>
    ObjectShading Shading { get; set; }

    /// <summary>
    /// Returns whether the hands and weapon could be prepared from this mission's resources.
    /// </summary>
    bool Load(LoadedMission mission);

    /// <summary>
    /// Draws for a title-side view rather than a HumanView, so no mission-retained presenter is
    /// needed.
    /// </summary>
    void Draw(
        TitleFirstPersonView view,
        in Camera3D camera,
        in Matrix4f projection);
}
