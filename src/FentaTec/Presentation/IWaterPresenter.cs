using FentaTec.Core.Graphics;

namespace FentaTec.Presentation;

/// <summary>
/// Presenter for the water sheets and their splash rings.
/// </summary>
public interface IWaterPresenter : IDisposable
{
    /// <summary>Water sheets stood up on the current level</summary>
    int SheetCount { get; }

    /// <summary>One-line summary of the current frame's water state</summary>
    string Summary { get; }

    /// <summary>
    /// A null FirstPersonView marks the spectator camera in the frame.
    /// </summary>
    void Draw(in WaterFrame frame);
}
