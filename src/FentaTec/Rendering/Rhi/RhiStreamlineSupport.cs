namespace FentaTec.Rendering.Rhi;

/// <summary>Whether a Streamline feature can run on this device, and why not when it cannot.</summary>
/// <param name="Supported">True when the feature is available.</param>
/// <param name="Reason">Printable reason the feature is unavailable; empty when supported.</param>
public readonly record struct RhiStreamlineSupport(bool Supported, string Reason);
