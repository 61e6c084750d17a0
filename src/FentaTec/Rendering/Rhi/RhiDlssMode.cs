/*
 * Modes for the DLSS calls on IRhiStreamline, from Off (the 0 default) to UltraPerformance.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiDlssMode
{
    Off,
    Dlaa,
    Quality,
    Balanced,
    Performance,
    UltraPerformance
}
