/*
 * Opens and closes debug-utils label regions on a command buffer. Both calls do nothing when the
 * extension object is null.
 */
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// The EXT-debug-utils sequence for a pass marker.
/// </summary>
internal static class VulkanPassLabels
{
    public static unsafe void Begin(ExtDebugUtils? labels, CommandBuffer command, string label)
    {
        if (labels is null)
        {
            return;
        }

        // The marker name is encoded as UTF-8 with a trailing NUL, because PLabelName is read as a
        // C string. Pinning keeps the bytes in place until the begin call returns.
        fixed (byte* name = System.Text.Encoding.UTF8.GetBytes(RhiPassMarkers.NameOf(label) + "\0"))
        {
            DebugUtilsLabelEXT debugLabel = new()
            {
                SType = StructureType.DebugUtilsLabelExt,
                PLabelName = name,
            };

            labels.CmdBeginDebugUtilsLabel(command, &debugLabel);
        }
    }

    /// <summary>
    /// With a null extension this is a no-op, the same as Begin, so paired calls stay balanced.
    /// </summary>
    public static void End(ExtDebugUtils? labels, CommandBuffer command) => labels?.CmdEndDebugUtilsLabel(command);
}
