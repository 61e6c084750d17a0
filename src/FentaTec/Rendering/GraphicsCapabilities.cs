/*
 * Holds a device's limits and features: four are set through the constructor, the rest through
 * init-only properties.
 */
namespace FentaTec.Rendering;

public readonly record struct GraphicsCapabilities(
    int TextureUnits,
    int MaxTextureSize,
    bool SupportsNonPowerOfTwoTextures,
    string Renderer)
{
    private readonly IReadOnlyList<string> _unimplementedSettings;

    public bool SupportsSceneCapture { get; init; }

    public bool SupportsFloatRenderTargets { get; init; }

    public bool SupportsCompute { get; init; }

    public bool SupportsBlockCompression { get; init; }

    public bool SupportsRayQuery { get; init; }

    public int MaxSampleCount { get; init; }

    /// <summary>
    /// Only constructed instances start at 65535; default(GraphicsCapabilities) leaves this at 0.
    /// </summary>
    public int MaxComputeGroupsX { get; init; } = ushort.MaxValue;

    public IReadOnlyList<string> UnimplementedSettings
    {
        // A default instance leaves the field null, so readers get an empty list instead.
        get => _unimplementedSettings ?? Array.Empty<string>();
        init => _unimplementedSettings = value;
    }
}
