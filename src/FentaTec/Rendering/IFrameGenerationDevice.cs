namespace FentaTec.Rendering;

/// <summary>
/// Optional frame-generation control. A backend that cannot generate frames does not implement this
/// interface; the application may still display an explicit "no interpolated frame was supplied"
/// state by calling FrameGenerationDevice.SetFrameGeneration, which returns Unsupported.
/// </summary>
public interface IFrameGenerationDevice
{
    /// <summary>
    /// Requests generation of <paramref name="mode"/> output frames after the game's own. Returns
    /// the mode the device could apply; off is always applicable. One-shot error grammar.
    /// </summary>
    FrameGenerationStatus SetFrameGeneration(FrameGenerationMode mode, bool gameplay);

    /// <summary>
    /// Why generation is unavailable after a request, or null until one is made / while
    /// generating normally.
    /// </summary>
    string? FrameGenerationUnavailable { get; }
}
