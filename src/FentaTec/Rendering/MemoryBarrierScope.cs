namespace FentaTec.Rendering;

/// <summary>What kinds of resource a memory barrier makes visible across.</summary>
[Flags]
public enum MemoryBarrierScope
{
    /// <summary>
    /// Flags combine; All sets every resource kind, and None makes no resource visible.
    /// </summary>
    None = 0,
    StorageBuffer = 1 << 0,
    Image = 1 << 1,
    IndirectArguments = 1 << 2,
    TextureFetch = 1 << 3,
    TextureUpdate = 1 << 4,
    All = StorageBuffer | Image | IndirectArguments | TextureFetch | TextureUpdate,
}
