using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Vulkan.Capabilities;

/// <summary>
/// A heap-stable builder for a Vulkan struct query/create-info chain. Each node is
/// <c>NativeMemory</c>-allocated and zero-initialized, so the chain's plain-pointer
/// <c>pNext</c> links keep valid addresses for the chain's whole lifetime — unlike
/// placing a struct in a C# struct's <c>fixed</c> buffer, whose address changes every
/// time the owning struct value is copied.
///
/// Usage:
/// <code>
/// using var chain = new VulkanStructChain();
/// var features = chain.Add(new PhysicalDeviceVulkan13Features { SType = ... });
/// var dev = chain.Add(new PhysicalDeviceFeatures2 { SType = ... });
/// vk.GetPhysicalDeviceFeatures2(physicalDevice, dev);
/// Console.WriteLine(features->DynamicRendering); // read results straight off the node
/// </code>
///
/// <b>Layout assumption:</b> every Vulkan structure added here begins with
/// <c>VkStructureType sType; void* pNext;</c> in that order. The <c>pNext</c> pointer is
/// therefore always at byte offset <c>sizeof(nint)</c>, which this class relies on via
/// <see cref="PNextSlot"/>.
/// </summary>
internal sealed class VulkanStructChain : IDisposable
{
    /// <summary>
    /// This is an index in pointer-sized units: sType is padded to eight bytes on 64-bit targets,
    /// so pNext begins at offset sizeof(void*).
    /// </summary>
    private const int PNextSlot = 1;

    /// <summary>
    /// Records every allocation so that Dispose can free each node, including ones that are no
    /// longer reachable from Head.
    /// </summary>
    private readonly List<nint> _blocks = new();
    private bool _disposed;

    /// <summary>
    /// The most recently added node; pass this pointer to the query so that the driver walks the
    /// whole chain.
    /// </summary>
    public unsafe void* Head { get; private set; }

    /// <summary>
    /// Allocates a zero-initialized node, links its <c>pNext</c> to the previous
    /// <see cref="Head"/>, makes it the new <see cref="Head"/>, and returns a typed pointer
    /// to it.
    /// </summary>
    public unsafe T* Add<T>(in T value) where T : unmanaged
    {
        // Each node is prepended, so the chain runs in reverse order of adding and the last
        // structure added must be the root, such as PhysicalDeviceFeatures2.
        var ptr = NativeMemory.AllocZeroed((nuint)sizeof(T));
        *(T*)ptr = value;
        *(nint*)((byte*)ptr + PNextSlot * sizeof(void*)) = (nint)Head;
        // The pNext value from the copied struct has just been overwritten, so any link set by the
        // caller is replaced.
        Head = ptr;
        _blocks.Add((nint)ptr);
        return (T*)ptr;
    }

    public unsafe void Dispose()
    {
        // Guards against freeing the same memory twice when Dispose is called more than once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cleared before freeing so that Head never points at released memory; pointers returned
        // by Add are invalid after this.
        Head = null;
        foreach (var block in _blocks)
        {
            NativeMemory.Free((void*)block);
        }

        _blocks.Clear();
    }
}
