using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>Holds a pipeline's specialization constants in native memory: Vulkan reads them when
/// the pipeline is created, so the map must not be freed before then.</summary>
internal sealed class VulkanSpecialization : IDisposable
{
    /// <summary>
    /// Each constant occupies 4 bytes in this block, in the order the dictionary enumerates them.
    /// </summary>
    private readonly nint _data;
    /// <summary>
    /// One map entry per constant, in the same order as the data block, each pointing at its own
    /// 4-byte slot.
    /// </summary>
    private readonly nint _entries;
    /// <summary>
    /// Zero means nothing was allocated, and Describe and Dispose both depend on that.
    /// </summary>
    private readonly int _count;
    /// <summary>
    /// Set on the first Dispose so a second call does not free the blocks again.
    /// </summary>
    private bool _disposed;

    /// <summary>Marshals the constants.</summary>
    /// <param name="constants">The constants.</param>
    public unsafe VulkanSpecialization(IReadOnlyDictionary<int, RhiConstant>? constants)
    {
        // With no constants, both pointers stay zero and the count stays 0, so nothing is
        // allocated and nothing needs freeing.
        if (constants is null || constants.Count <= 0) return;

        _count = constants.Count;
        // 4 bytes per constant: three constants take 12 bytes here.
        _data = Marshal.AllocHGlobal(4 * _count);
        _entries = Marshal.AllocHGlobal(sizeof(SpecializationMapEntry) * _count);

        uint* data = (uint*)_data;
        SpecializationMapEntry* entries = (SpecializationMapEntry*)_entries;
        int index = 0;

        // Enumeration order only sets layout. The entries carry each constant ID, so the order
        // need not match the IDs.
        foreach (var (id, constant) in constants)
        {
            // The constant is stored as its raw 32-bit pattern, and the shader's declared type
            // decides how the bits are read.
            data[index]   = constant.Bits;
            // With three constants the offsets are 0, 4 and 8, and DataSize in Describe is 12, so
            // every entry lies inside the data block.
            entries[index] = new SpecializationMapEntry
            {
                ConstantID = (uint)id,
                Offset     = (uint)(4 * index),
                Size       = 4,
            };
            // The index is kept separately because a dictionary has no position to enumerate by.
            index++;
        }
    }

    /// <summary>Whether there are constants to specialise.</summary>
    public bool HasConstants => _count > 0;

    /// <summary>Describes the constants into a stack-held <see cref="SpecializationInfo"/>.</summary>
    /// <param name="info">The structure to fill.</param>
    /// <returns>A pointer to it, or null when there are no constants.</returns>
    public unsafe SpecializationInfo* Describe(SpecializationInfo* info)
    {
        // Returning null lets the caller leave pSpecializationInfo empty when the pipeline has no
        // constants.
        if (!HasConstants) return null;
        *info = new SpecializationInfo
        {
            MapEntryCount = (uint)_count,
            PMapEntries   = (SpecializationMapEntry*)_entries,
            DataSize      = (nuint)(4 * _count),
            PData         = (void*)_data,
        };
        // The returned pointer refers to the caller's struct and this object's blocks, so both
        // must stay alive until the pipeline is created.
        return info;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // When there are no constants, nothing was allocated, so the object is only marked
        // disposed.
        if (_disposed || !HasConstants) { _disposed = true; return; }
        // The flag is set before freeing so a repeat call returns early and does not free the same
        // block twice.
        _disposed = true;
        Marshal.FreeHGlobal(_data);
        Marshal.FreeHGlobal(_entries);
    }
}
