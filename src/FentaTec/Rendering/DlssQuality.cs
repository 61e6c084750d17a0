namespace FentaTec.Rendering;

/// <summary>DLSS quality preset; Dlaa renders at native resolution.</summary>
public enum DlssQuality
{
    /// <summary>
    /// Off disables DLSS, and Dlaa renders at native resolution.
    /// </summary>
    Off = 0,
    Dlaa = 1,
    Quality = 2,
    Balanced = 3,
    Performance = 4,
    UltraPerformance = 5,
}
