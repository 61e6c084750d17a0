using FentaTec.Core.Graphics;

namespace FentaTec.Presentation;

/// <summary>One tick's camera-facing context for the level's water sheets</summary>
public readonly struct WaterFrame
{
    /// <summary>The level's pinned milepostTime00</summary>
    public required float MilepostTime00 { get; init; }

    /// <summary>The player view's own pose; null on the spectator camera</summary>
    public FentaTec.Game.Player.HumanView? FirstPersonView { get; init; }

    /// <summary>The render-interpolation fraction</summary>
    public required float RenderFraction { get; init; }
}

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
