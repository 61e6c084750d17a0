/*
 * Converts texture data row by row between one-, two- and four-channel formats, with four doubles
 * as the common form between them. Widen first checks the format pair with Handles. It then passes
 * each texel through Read, which decodes it into the shared four-slot buffer, and Write, which
 * encodes that buffer into the target format. Channels sets both the pairs Handles accepts and how
 * Read and Write split a texel into components.
 */
using System;
using System.Buffers.Binary;

using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Re-encodes texels between texture formats that carry one, two or four channels.
/// </summary>
public static class WebGpuTexelWidening
{
    /// <summary>
    /// Whether texels can be widened from <paramref name="from" /> to <paramref name="to" />.
    /// </summary>
    public static bool Handles( RhiTextureFormat from, RhiTextureFormat to )
    {
        return Channels( from ) > 0 && Channels( to ) > 0;
    }

    /// <summary>
    /// Re-encodes a tightly packed region of rows.
    /// </summary>
    public static byte[] Widen(
        ReadOnlySpan<byte> data,
        RhiTextureFormat from,
        RhiTextureFormat to,
        in RhiExtent3D size,
        int bytesPerRow,
        out int widenedBytesPerRow )
    {
        // The check runs before any allocation, so an unsupported pair throws without producing
        // output.
        if ( ! Handles( from, to ) )
        {
            throw new NotSupportedException( $"Texels cannot be widened from {from} to {to} here." );
        }

        int stride = from.BytesPerTexel();
        int widenedStride = to.BytesPerTexel();
        // Depth slices or array layers are handled as further rows placed one after another, so a
        // 4×2 extent with 3 layers gives 6 rows.
        int rows = size.Height * size.DepthOrArrayLayers;

        // Output rows are tightly packed with no padding. For example, a width of 3 in Rgba8Unorm
        // gives 3 × 4 = 12 bytes.
        widenedBytesPerRow = size.Width * widenedStride;

        byte[] widened = new byte[ widenedBytesPerRow * rows ];
        // One scratch texel is reused for every texel, which is possible because Read resets all
        // four slots before each decode.
        Span<double> texel = stackalloc double[ 4 ];

        for ( int row = 0; row < rows; ++row )
        {
            // Source rows start at multiples of bytesPerRow, so input rows may carry padding, but
            // only Width × stride bytes of each are read. Input that is too short makes Slice
            // throw.
            ReadOnlySpan<byte> source = data.Slice( row * bytesPerRow, size.Width * stride );
            Span<byte> target = widened.AsSpan( row * widenedBytesPerRow, widenedBytesPerRow );

            for ( int x = 0; x < size.Width; ++x )
            {
                Read( source.Slice( x * stride, stride ), from, texel );
                Write( texel, to, target.Slice( x * widenedStride, widenedStride ) );
            }
        }

        return widened;
    }

    /// <summary>
    /// Channels a format carries, or zero for one this does not handle.
    /// </summary>
    private static int Channels( RhiTextureFormat format )
    {
        return format switch
        {
            RhiTextureFormat.R8Unorm or RhiTextureFormat.R32Float or RhiTextureFormat.R32Uint => 1,
            RhiTextureFormat.Rg8Unorm or RhiTextureFormat.Rg32Float or RhiTextureFormat.Rg32Uint => 2,
            RhiTextureFormat.Rgba32Float or RhiTextureFormat.Rgba8Unorm or RhiTextureFormat.Rgba8UnormSrgb => 4,
            _ => 0
        };
    }

    /// <summary>
    /// Reads one texel into doubles, which hold every 32-bit integer exactly. Absent channels read as
    /// zero, with alpha one.
    /// </summary>
    private static void Read( ReadOnlySpan<byte> source, RhiTextureFormat format, Span<double> texel )
    {
        texel[ 0 ] = 0.0f;
        texel[ 1 ] = 0.0f;
        texel[ 2 ] = 0.0f;
        // With alpha defaulting to one, widening R8Unorm to Rgba8Unorm writes 255 into the alpha
        // byte.
        texel[ 3 ] = 1.0f;

        int channels = Channels( format );
        // The per-channel width comes from the texel size. For example, Rg32Float is 8 bytes over
        // 2 channels, which gives 4.
        int bytes = format.BytesPerTexel() / channels;

        for ( int channel = 0; channel < channels; ++channel )
        {
            ReadOnlySpan<byte> component = source.Slice( channel * bytes, bytes );

            // A unorm byte becomes a fraction, so 128 reads as about 0.502. Four-byte components
            // read as integers only for the uint formats and as floats otherwise.
            texel[ channel ] = bytes switch
            {
                1 => component[ 0 ] / 255.0f,
                2 => (float) BinaryPrimitives.ReadHalfLittleEndian( component ),
                4 when format is RhiTextureFormat.R32Uint or RhiTextureFormat.Rg32Uint => (double) BinaryPrimitives.ReadUInt32LittleEndian( component ),
                _ => BinaryPrimitives.ReadSingleLittleEndian( component )
            };
        }
    }

    /// <summary>
    /// Writes one texel, dropping any channel the target does not carry.
    /// </summary>
    private static void Write( ReadOnlySpan<double> texel, RhiTextureFormat format, Span<byte> target )
    {
        int channels = Channels( format );
        int bytes = format.BytesPerTexel() / channels;

        for ( int channel = 0; channel < channels; ++channel )
        {
            Span<byte> component = target.Slice( channel * bytes, bytes );

            switch ( bytes )
            {
                case 1:
                    // Rounding and clamping keep the byte in range. For example, 0.502 × 255
                    // rounds to 128, any value above 1 gives 255, and a negative value gives 0.
                    component[ 0 ] = (byte) Math.Clamp( Math.Round( texel[ channel ] * 255.0 ), 0.0, 255.0 );
                    break;
                case 2:
                    BinaryPrimitives.WriteHalfLittleEndian( component, (Half) texel[ channel ] );
                    break;
                case 4 when format is RhiTextureFormat.R32Uint or RhiTextureFormat.Rg32Uint:
                    // Float sources are rounded and clamped, so 7.6 becomes 8 and −3.7 becomes 0.
                    BinaryPrimitives.WriteUInt32LittleEndian( component, (uint) Math.Clamp( Math.Round( texel[ channel ] ), 0.0, uint.MaxValue ) );
                    break;
                default:
                    // Narrowing to float can lose integer precision, so uint 16777217 is stored as
                    // 16777216.
                    BinaryPrimitives.WriteSingleLittleEndian( component, (float) texel[ channel ] );
                    break;
            }
        }
    }
}
