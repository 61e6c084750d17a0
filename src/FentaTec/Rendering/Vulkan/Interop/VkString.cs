/*
 * Converts a null-terminated byte pointer into a managed string, mapping null to empty.
 */
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Vulkan.Interop;

internal static class VkString
{
    public static unsafe string Read(byte* utf8)
    {
        return utf8 is null
            ? string.Empty
            : Marshal.PtrToStringAnsi((nint)utf8) ?? string.Empty;
    }
}
