using FentaTec.Core.Graphics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Main-menu demo shell: the title world and its characters.</summary>
public interface ITitlePresentation
{
    /// <summary>
    /// The title shell reuses the ordinary world and character presenters.
    /// </summary>
    IWorldPresenter World { get; }
    ICharacterPresenter Characters { get; }
}
