namespace FentaTec.Rendering;

/// <summary>Which wind is the cullable face.</summary>
public enum CullMode
{
    /// <summary>
    /// None disables culling, so both windings are drawn.
    /// </summary>
    None = 0,
    Clockwise = 1,
    CounterClockwise = 2,
}
