namespace FentaTec.Host.DevTools;

/// <summary>
/// The colour schemes the developer console can draw in.
/// </summary>
public enum ConsolePalette
{
    /// <summary>White sweeping down to a near-black navy background.</summary>
    Dark,
    /// <summary>A soft mid-blue sweep without the dark background.</summary>
    Dim,
    /// <summary>The OCP.pal ramp (amber).</summary>
    Amber,
}
