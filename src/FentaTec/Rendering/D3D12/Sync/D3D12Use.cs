/*
 * Lists sixteen resource uses with explicit values from 0 through 15, ending with Present and
 * External.
 */
namespace FentaTec.Rendering.D3D12.Sync;

/// <summary>The ways a resource is used between barriers.</summary>
internal enum D3D12Use
{
    RenderTarget = 0,
    DepthWrite = 1,
    DepthRead = 2,
    Sampled = 3,
    StorageRead = 4,
    StorageWrite = 5,
    Constant = 6,
    Vertex = 7,
    Index = 8,
    Indirect = 9,
    CopySource = 10,
    CopyDest = 11,
    ResolveSource = 12,
    ResolveDest = 13,
    Present = 14,
    External = 15,
}
