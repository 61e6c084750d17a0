namespace FentaTec.Rendering.Vulkan.Interop;

internal static class VulkanAlign
{
    public static ulong Up(ulong value, ulong alignment)
    {
        // The mask assumes a power-of-two alignment. For example, 13 aligned to 8 gives (13+7)&~7
        // = 16.
        return alignment > 1
            ? (value + alignment - 1) & ~(alignment - 1)
            : value;
    }
}
