using System;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Rhi;

/// <summary>Typed convenience overload for <see cref="IRhiDevice.WriteBuffer"/>.</summary>
public static class RhiDeviceWrites
{
    /// <summary>
    /// Writes a typed span into a buffer. The element type must be blittable.
    /// </summary>
    public static void WriteBuffer<T>(
        this IRhiDevice device, IRhiBuffer buffer, ulong offset, ReadOnlySpan<T> data)
        where T : unmanaged
    {
        // Only the device is checked here; the other arguments pass straight through.
        ArgumentNullException.ThrowIfNull(device);
        // Reinterprets the elements as bytes without copying, so three 16-byte structs become 48
        // bytes.
        device.WriteBuffer(buffer, offset, MemoryMarshal.AsBytes(data));
    }
}
