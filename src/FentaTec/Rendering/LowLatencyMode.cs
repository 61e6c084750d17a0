/*
 * Low-latency setting passed to ILatencyDevice.SetLowLatency together with a frame cap.
 */
namespace FentaTec.Rendering;

public enum LowLatencyMode
{
    Off = 0,
    On = 1,
    Boost = 2,
}
