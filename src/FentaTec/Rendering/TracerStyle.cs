namespace FentaTec.Rendering;

/// <summary>The machine-gun/minigun tracer look.</summary>
public enum TracerStyle
{
    /// <summary>
    /// Selects the tracer look; Retail is the default zero value.
    /// </summary>
    Retail = 0,

    Remastered = 1,
}
