/*
 * Settings for SetLatencyOptions; Off is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiLowLatencyMode
{
    Off,

    On,

    Boost
}
