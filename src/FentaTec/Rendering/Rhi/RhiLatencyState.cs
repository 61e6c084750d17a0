namespace FentaTec.Rendering.Rhi;

/// <summary>What latency tracking reports back about the device.</summary>
/// <param name="LowLatencyAvailable">Whether low-latency mode can be turned on.</param>
/// <param name="LatencyReportAvailable">Whether per-frame latency reports are available.</param>
/// <param name="FlashIndicatorDriverControlled">Whether the driver draws the latency flash indicator.</param>
public readonly record struct RhiLatencyState(
    bool LowLatencyAvailable,
    bool LatencyReportAvailable,
    bool FlashIndicatorDriverControlled);
