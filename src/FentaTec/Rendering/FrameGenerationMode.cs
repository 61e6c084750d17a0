namespace FentaTec.Rendering;

/// <summary>How many presented frames are produced per rendered frame.</summary>
public enum FrameGenerationMode
{
    /// <summary>
    /// Each value is one less than the multiplier it names; Off is zero.
    /// </summary>
    Off = 0,
    X2 = 1,
    X3 = 2,
    X4 = 3,
    X5 = 4,
    X6 = 5,
}
