using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>
/// Presenter for the reactive forest.
/// </summary>
public interface IForestPresenter : IDisposable
{
    /// <summary>Trees currently visible</summary>
    int VisibleTreeCount { get; }

    /// <summary>One-line summary of the current frame's forest state</summary>
    string Summary { get; }

    /// <summary>
    /// The frame carries the wind and the camera context for one tick; the optional lists may be
    /// null.
    /// </summary>
    void Draw(in ForestFrame frame);
}
