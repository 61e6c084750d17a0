using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Rhi.Push;

namespace FentaTec.Tests.Rhi;

/// <summary>
/// Checks RhiPushRing and RhiInstancePushRing over FakeRhiDevice. Blocks are rounded up to aligned
/// slices, each chunk holds a fixed number of slices in one buffer with one bind group, and a write
/// to a full chunk starts a new chunk.
/// </summary>
public class RhiPushRingTests
{
    [Fact]
    public void Slices_are_aligned_and_a_full_chunk_grows_one_with_its_own_group()
    {
        var device = new FakeRhiDevice();
        using var ring = new RhiPushRing(device, (buffer, _) => new FakeBindGroup(buffer), largestBlock: 72, slices: 2);

        RhiPushSlice first = ring.Write(new byte[72]);
        RhiPushSlice second = ring.Write(new byte[72]);
        RhiPushSlice third = ring.Write(new byte[72]);

        // 72 bytes round up to a 256-byte slice, so two slices make a 512-byte chunk.
        Assert.Equal(256, ring.SliceBytes);
        Assert.Equal(new[] { 0u, 256u, 0u }, new[] { first.Offset, second.Offset, third.Offset });
        Assert.Same(first.Group, second.Group);
        // The third write finds the first chunk full, so it starts at offset 0 of a second buffer
        // with its own group.
        Assert.NotSame(first.Group, third.Group);
        Assert.Equal(2, ring.Chunks);
        Assert.Equal(512ul, device.Buffers[1].SizeInBytes);
    }

    [Fact]
    public void Flush_uploads_the_dirty_range_once_with_short_pushes_zero_padded()
    {
        var device = new FakeRhiDevice();
        using var ring = new RhiPushRing(device, (buffer, _) => new FakeBindGroup(buffer), largestBlock: 16, slices: 4);
        ring.Write([1, 2, 3]);
        ring.Write([4]);

        ring.Flush();
        // The second Flush has nothing new to send, so a single upload covers both pushes.
        ring.Flush();

        var (buffer, offset, data) = Assert.Single(device.Writes);
        Assert.Same(ring.Buffer, buffer);
        Assert.Equal(0ul, offset);
        // Two slices were written, so the upload spans 512 bytes from offset 0, with the
        // three-byte and one-byte pushes each padded with zeros to fill their slices.
        Assert.Equal(512, data.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 0 }, data[..4]);
        Assert.Equal(4, data[256]);
    }

    [Fact]
    public void A_push_larger_than_a_slice_is_refused()
    {
        using var ring = new RhiPushRing(new FakeRhiDevice(), (buffer, _) => new FakeBindGroup(buffer), largestBlock: 16,
            alignment: 64);

        // With 64-byte alignment, the 16-byte block gets a 64-byte slice, one byte short of this
        // push.
        Assert.Throws<InvalidOperationException>(() => ring.Write(new byte[65]));
    }

    [Fact]
    public void Dispose_releases_every_chunks_group_and_buffer()
    {
        var device = new FakeRhiDevice();
        var groups = new List<FakeBindGroup>();
        var ring = new RhiPushRing(device, (buffer, _) => { var group = new FakeBindGroup(buffer); groups.Add(group); return group; },
            largestBlock: 16, slices: 1);
        ring.Write([1]);
        ring.Write([2]);

        ring.Dispose();

        Assert.All(groups, group => Assert.True(group.Disposed));
        Assert.All(device.Buffers, buffer => Assert.True(buffer.Disposed));
    }

    [Fact]
    public void Instance_ring_strides_blocks_by_16_and_numbers_slots_within_each_chunk()
    {
        var device = new FakeRhiDevice();
        using var ring = new RhiInstancePushRing(device, buffer => new FakeBindGroup(buffer), blockBytes: 20, slots: 2);

        RhiInstancePush first = ring.Write(new byte[20]);
        ring.Write(new byte[20]);
        RhiInstancePush third = ring.Write(new byte[20]);

        // 20 bytes round up to a 32-byte stride; two slots make a 64-byte buffer, and the third
        // write becomes slot 0 of a new chunk.
        Assert.Equal(32, ring.Stride);
        Assert.Equal((0u, 0u), (first.Slot, third.Slot));
        Assert.NotSame(first.Group, third.Group);
        Assert.Equal(64ul, device.Buffers[0].SizeInBytes);
    }
}
