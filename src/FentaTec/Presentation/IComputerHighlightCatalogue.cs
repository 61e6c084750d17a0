using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// The source the computer overlays read named map highlights from.
/// </summary>
public interface IComputerHighlightCatalogue
{
    /// <summary>
    /// Every highlight that may currently be shown.
    /// </summary>
    IEnumerable<ComputerMapHighlight> Visible();
}
