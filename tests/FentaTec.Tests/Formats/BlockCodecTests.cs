/*
 * Encodes one 4×4 block of a single colour in BC1 and BC7 and checks the byte count against
 * BlockCompression.LevelBytes. It then decodes the block through CompressedTextureImage and checks
 * every texel.
 */
using FentaTec.Core.Graphics;
using FentaTec.Formats.Textures;

namespace FentaTec.Tests.Formats;

public class BlockCodecTests
{
    [Theory]
    [InlineData(BlockFormat.Bc1)]
    [InlineData(BlockFormat.Bc7)]
    public void SolidBlockRoundTripsWithChannelsInPlace(BlockFormat format)
    {
        // Blue, green and red all differ, so a swapped channel shows.
        var colour = new Bgra32(b: 200, g: 120, r: 40, a: 255);
        Bgra32[] pixels = Enumerable.Repeat(colour, 16).ToArray();

        byte[] blocks = BlockCodec.Encode(pixels, 4, 4, format, BlockQuality.Fast);
        Assert.Equal(BlockCompression.LevelBytes(format, 4, 4), blocks.Length);

        TextureImage decoded = new CompressedTextureImage(format, 4, 4, 1, blocks, false, null!).Decode();
        foreach (Bgra32 texel in decoded.Pixels)
        {
            // Lossy encoding may drift by up to 8 in each colour channel, but alpha must stay
            // exactly 255.
            Assert.InRange(texel.B, 192, 208);
            Assert.InRange(texel.G, 112, 128);
            Assert.InRange(texel.R, 32, 48);
            Assert.Equal(255, texel.A);
        }
    }
}
