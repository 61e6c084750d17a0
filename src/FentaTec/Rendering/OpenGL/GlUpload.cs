/*
 * Copies caller memory into a texture region. Upload first sets unpack alignment to one. For
 * uncompressed data it describes the source pitch through unpack row length and image height,
 * issues a 2D or 3D sub-image call, and then resets those two values. Compressed data goes to
 * UploadBlocks, which counts 4x4 blocks and calls Write once per layer, or once per block row when
 * the pitch is padded. All of this pixel-store state is global to the current GL context.
 */
using FentaTec.Rendering.Rhi;
using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

// Texture writes through glTexSubImage.
internal static class GlUpload
{
    /// <summary>
    /// The edge length in texels of one compressed block.
    /// </summary>
    private const int BlockSize = 4;

    public static unsafe void Upload(GL gl, GlTexture texture, in RhiTextureRegion region,
        int bytesPerRow, int rowsPerImage, in RhiExtent3D size, void* data)
    {
        // Rows are not always a multiple of four bytes, and the default unpack alignment would skew
        // every row after the first.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);

        if (texture.Gl.Compressed)
        {
            UploadBlocks(gl, texture, region, bytesPerRow, rowsPerImage, size, (byte*)data);
            return;
        }

        int texel = texture.Format.BytesPerTexel();
        // Row length is measured in texels, not bytes. A 256-byte pitch with 4-byte texels gives
        // 64. A zero texel size gives 0, which GL reads as tightly packed rows.
        gl.PixelStore(PixelStoreParameter.UnpackRowLength, texel > 0 ? bytesPerRow / texel : 0);
        gl.PixelStore(PixelStoreParameter.UnpackImageHeight, rowsPerImage);

        var format = texture.Gl;
        if (texture.Target == GLEnum.Texture2D)
        {
            gl.TexSubImage2D(texture.Target, region.MipLevel, region.Origin.X, region.Origin.Y,
                (uint)size.Width, (uint)size.Height, format.Format, format.Type, data);
        }
        else
        {
            gl.TexSubImage3D(texture.Target, region.MipLevel, region.Origin.X, region.Origin.Y,
                region.Origin.Z, (uint)size.Width, (uint)size.Height, (uint)size.DepthOrArrayLayers,
                format.Format, format.Type, data);
        }

        // Setting these back to 0 restores tight packing for later unpack calls on this context.
        gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
        gl.PixelStore(PixelStoreParameter.UnpackImageHeight, 0);
    }

    // Compressed formats count 4x4 blocks rather than texels. When the source pitch is not tight,
    // each row of blocks is written on its own.
    private static unsafe void UploadBlocks(GL gl, GlTexture texture, in RhiTextureRegion region,
        int bytesPerRow, int rowsPerImage, in RhiExtent3D size, byte* data)
    {
        int block = texture.Format.BlockBytes();
        int blocksWide = (size.Width + BlockSize - 1) / BlockSize;
        int blocksHigh = (size.Height + BlockSize - 1) / BlockSize;
        int tightRow = blocksWide * block;
        // Sizes round up to whole blocks. With width 10, height 6 and 16-byte blocks, blocksWide
        // is 3, blocksHigh is 2 and tightRow is 48. rowsPerImage counts texel rows, so it is
        // converted to block rows, and 0 falls back to blocksHigh.
        int rows = rowsPerImage > 0 ? (rowsPerImage + BlockSize - 1) / BlockSize : blocksHigh;

        for (int layer = 0; layer < size.DepthOrArrayLayers; layer++)
        {
            // Layers are rows × bytesPerRow apart. With 2 rows and a 64-byte pitch, layer 1 starts
            // at byte 128. The long cast keeps large offsets from overflowing int.
            byte* slice = data + (long)layer * rows * bytesPerRow;

            // With no padding, a whole layer is one contiguous run of tightRow × blocksHigh bytes
            // and needs only one call.
            if (bytesPerRow == tightRow)
            {
                Write(gl, texture, region, region.Origin.Y, size.Width, size.Height,
                    region.Origin.Z + layer, tightRow * blocksHigh, slice);
                continue;
            }

            for (int blockRow = 0; blockRow < blocksHigh; blockRow++)
            {
                int top = blockRow * BlockSize;
                // The last block row may be partial. With height 6, the second row has top 4 and
                // height 2.
                int height = Math.Min(BlockSize, size.Height - top);
                Write(gl, texture, region, region.Origin.Y + top, size.Width, height,
                    region.Origin.Z + layer, tightRow, slice + (long)blockRow * bytesPerRow);
            }
        }
    }

    /// <summary>
    /// Each call covers exactly one layer, because the 3D path passes depth 1. The Texture2D path
    /// ignores layer.
    /// </summary>
    private static unsafe void Write(GL gl, GlTexture texture, in RhiTextureRegion region, int y,
        int width, int height, int layer, int bytes, byte* data)
    {
        if (texture.Target == GLEnum.Texture2D)
        {
            gl.CompressedTexSubImage2D(texture.Target, region.MipLevel, region.Origin.X, y,
                (uint)width, (uint)height, texture.Gl.Internal, (uint)bytes, data);
        }
        else
        {
            gl.CompressedTexSubImage3D(texture.Target, region.MipLevel, region.Origin.X, y, layer,
                (uint)width, (uint)height, 1, texture.Gl.Internal, (uint)bytes, data);
        }
    }
}
