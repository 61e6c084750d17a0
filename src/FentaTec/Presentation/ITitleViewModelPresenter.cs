using FentaTec.Core.Graphics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// The title screen's standalone viewmodel arms.
/// </summary>
public interface ITitleViewModelPresenter : IDisposable
{
    /// <summary>The arms' own lighting; null leaves each pass on its own default.</summary>
    ObjectShading? Shading { get; set; }

    /// <summary>Decodes the title model and its body material.</summary>
    bool Load(LoadedMission mission);

    /// <summary>
    /// Load should succeed first; Shading is read when the arms are drawn.
    /// </summary>
    void Draw(
        TitleFirstPersonView view,
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection);
}
