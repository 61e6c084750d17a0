using FentaTec.Rendering.Rhi;

namespace FentaTec.Tests.Rhi;

/// <summary>
/// Checks the small value helpers of the render interface: texture format sizes, row alignment for
/// buffer-to-texture copies, limit comparison, raw constant bits and bind group entries.
/// </summary>
public class RhiValueTests
{
    [Theory]
    [InlineData(RhiTextureFormat.R8Unorm, 1, 0)]
    [InlineData(RhiTextureFormat.Rgba8UnormSrgb, 4, 0)]
    [InlineData(RhiTextureFormat.Rgba16Float, 8, 0)]
    [InlineData(RhiTextureFormat.Rgba32Float, 16, 0)]
    [InlineData(RhiTextureFormat.Depth24PlusStencil8, 4, 0)]
    [InlineData(RhiTextureFormat.Bc1RgbaUnorm, 0, 8)]
    [InlineData(RhiTextureFormat.Bc7RgbaUnormSrgb, 0, 16)]
    public void Formats_size_by_texel_or_by_block(RhiTextureFormat format, int bytesPerTexel, int blockBytes)
    {
        Assert.Equal(bytesPerTexel, format.BytesPerTexel());
        Assert.Equal(blockBytes, format.BlockBytes());
        // Block-compressed formats report no per-texel size and give their 4 by 4 block size
        // instead; any format with a block size counts as compressed.
        Assert.Equal(blockBytes > 0, format.IsBlockCompressed());
    }

    [Theory]
    [InlineData(1, 256)]
    [InlineData(256, 256)]
    [InlineData(257, 512)]
    public void Copy_rows_pad_to_256_bytes(int bytesPerRow, int aligned) =>
        Assert.Equal(aligned, RhiBufferTextureCopy.AlignRow(bytesPerRow));

    [Fact]
    public void Limits_meet_a_floor_only_when_every_field_reaches_it()
    {
        RhiLimits floor = RhiLimits.WebGpuDefaults;

        Assert.True(floor.Meets(floor));
        // The WebGPU default allows 8 colour attachments, so a limit of 4 falls below the floor.
        Assert.False((floor with { MaxColorAttachments = 4 }).Meets(floor));
    }

    [Fact]
    public void Constants_keep_the_raw_bits_of_their_kind()
    {
        Assert.Equal(0x3F800000u, RhiConstant.Of(1.0f).Bits);
        // 1.0f keeps its IEEE-754 single-precision bits, and -1 keeps its two's-complement bits.
        Assert.Equal(0xFFFFFFFFu, RhiConstant.Of(-1).Bits);
        Assert.Equal((RhiConstantKind.Bool, 1u), (RhiConstant.Of(true).Kind, RhiConstant.Of(true).Bits));
    }

    [Fact]
    public void A_buffer_entry_binds_its_range_and_other_entries_none()
    {
        var buffer = new FakeBuffer(1024, RhiBufferUsage.Uniform, "uniforms");

        RhiBindGroupEntry range = RhiBindGroupEntry.Of(3, buffer, 256, 512);
        RhiBindGroupEntry whole = RhiBindGroupEntry.Of(0, buffer);

        Assert.Equal((3, 256ul, 512ul), (range.Binding, range.Offset, range.Size));
        Assert.Same(buffer, range.Buffer);
        // An entry made without a range has both offset and size set to zero.
        Assert.Equal((0ul, 0ul), (whole.Offset, whole.Size));
        // Entries compare by value, so one built again from the same arguments equals the first.
        Assert.Equal(RhiBindGroupEntry.Of(3, buffer, 256, 512), range);
    }
}
