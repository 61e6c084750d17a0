namespace FentaTec.Rendering;

/// <summary>Depth test and write policy, read and written independently.</summary>
public enum DepthState
{
    /// <summary>No depth read, no depth write. Geometry that does not interact with depth at all.</summary>
    Disabled = 0,

    /// <summary>Test against existing depth and write the new depth on pass. The common case.</summary>
    TestAndWrite = 1,

    /// <summary>Test only - reject behind existing geometry without updating the depth buffer.</summary>
    TestOnly = 2,
}
