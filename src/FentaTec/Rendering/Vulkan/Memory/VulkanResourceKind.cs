namespace FentaTec.Rendering.Vulkan.Memory;

/// <summary>Whether a pooled Vulkan resource wraps a buffer or an image.</summary>
internal enum VulkanResourceKind
{
    /// <summary>
    /// The members are stored as Buffer = 0 and Image = 1, so inserting a member earlier would
    /// renumber any persisted or switched-on values.
    /// </summary>
    Buffer,
    Image,
}
