using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Tests.Rhi;

/// <summary>
/// Checks RhiAccelerationInstance byte for byte against the 64-byte instance record laid out as in
/// Vulkan's acceleration-structure instance: a 3 by 4 row-major transform, then two 32-bit words
/// that each pack a 24-bit field under an 8-bit one, then a 64-bit structure reference. Repointing
/// may change only the reference and the low 24 bits of the first word.
/// </summary>
public class RhiAccelerationInstanceTests
{
    [Fact]
    public void An_instance_is_the_64_byte_record_the_ray_tracing_apis_read()
    {
        Matrix4f transform = Matrix4f.CreateTranslation(5, 6, 7);

        RhiAccelerationInstance instance = RhiAccelerationInstance.Create(transform, instanceCustomIndex: 0x1000005,
            mask: 0x7F, RhiAccelerationInstanceOptions.TriangleCullDisable, 0xABCD_0000_1234);
        byte[] bytes = Bytes(instance);

        Assert.Equal(RhiAccelerationInstance.Size, Unsafe.SizeOf<RhiAccelerationInstance>());
        Assert.Equal(new[] { 1f, 0f, 0f, 5f, 0f, 1f, 0f, 6f, 0f, 0f, 1f, 7f },
            MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, 48)).ToArray());
        // The custom index keeps only its low 24 bits, so 0x1000005 becomes 5, and the mask 0x7F
        // fills the top byte.
        Assert.Equal(0x7F00_0005u, BitConverter.ToUInt32(bytes, 48));
        // The low 24 bits hold a zero offset, and the cull-disable flag is bit 0 of the top byte.
        Assert.Equal(0x0100_0000u, BitConverter.ToUInt32(bytes, 52));
        Assert.Equal(0xABCD_0000_1234ul, BitConverter.ToUInt64(bytes, 56));
    }

    [Fact]
    public void Repointing_keeps_placement_mask_and_options()
    {
        RhiAccelerationInstance instance = RhiAccelerationInstance.Create(Matrix4f.CreateTranslation(1, 2, 3), 4, 0xFF,
            RhiAccelerationInstanceOptions.ForceOpaque, 100);

        RhiAccelerationInstance moved = instance.Repointed(200, 0x0200_0009);
        byte[] before = Bytes(instance), after = Bytes(moved);

        Assert.Equal(200ul, moved.StructureReference);
        Assert.Equal(before[..48], after[..48]);
        // The new index 0x0200_0009 is cut to 9, while the original mask 0xFF stays above it.
        Assert.Equal(0xFF00_0009u, BitConverter.ToUInt32(after, 48));
        Assert.Equal(BitConverter.ToUInt32(before, 52), BitConverter.ToUInt32(after, 52));
    }

    /// <summary>
    /// Views the one struct as its raw bytes through a single-element span and copies them out.
    /// </summary>
    private static byte[] Bytes(RhiAccelerationInstance instance) =>
        MemoryMarshal.AsBytes(new ReadOnlySpan<RhiAccelerationInstance>(in instance)).ToArray();
}
