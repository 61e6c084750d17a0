namespace FentaTec.Rendering.Rhi;

/// <summary>
/// Describes a compute pass.
/// </summary>
/// <param name="Timestamps">
/// Optional GPU timestamp writes bracketing the pass; null to skip timing. See
/// <see cref="RhiTimestampWrites"/>.
/// </param>
/// <param name="Label">Optional debug label shown in profilers and debug tooling.</param>
public readonly record struct RhiComputePassDescriptor(
    RhiTimestampWrites? Timestamps = null,
    string Label = "");
