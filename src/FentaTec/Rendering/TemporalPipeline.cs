namespace FentaTec.Rendering;

/// <summary>
/// The temporal state an architecture selects, handed to
/// <see cref="ITemporalDevice.RequestTemporalPipeline"/> so the device can request its resources.
/// Devices that take no part in the temporal interface ignore it.
/// </summary>
public readonly record struct TemporalPipeline;
