namespace FentaTec.Rendering.D3D12;

/// <summary>The DXR tiers <see cref="D3D12Capabilities.RaytracingTier"/> is compared against, as the headers number them.</summary>
internal static class D3D12RaytracingTier
{
    /// <summary>DXR 1.1: inline ray queries as well.</summary>
    public const int Tier1_1 = 11;
}
