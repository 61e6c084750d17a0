namespace FentaTec.Formats.Sound;

using System;
using System.Buffers.Binary;

/// <summary>Writes the 'ILSF' PCM format.</summary>
/// <remarks>
///   <para>A 20-byte header followed by the PCM samples.</para>
/// </remarks>
public static class IlsfWriter
{
    /// <summary>Writes PCM in an 'ILSF' envelope.</summary>
    /// <param name="pcm">The PCM, interleaved, little-endian.</param>
    /// <param name="sampleRate">The frame rate in hertz.</param>
    /// <param name="channels">The channel count.</param>
    /// <param name="bitsPerSample">8 or 16.</param>
    /// <param name="streamed">Whether the sound is marked as streamed.</param>
    /// <returns>The bytes.</returns>
    /// <exception cref="ArgumentException"><paramref name="pcm"/> is not a whole number of frames.</exception>
    public static byte[] WritePcm(ReadOnlySpan<byte> pcm, int sampleRate, int channels, int bitsPerSample, bool streamed)
    {
        // Only mono and stereo are accepted, so the channel count always fits the 16-bit field
        // written below.
        if (channels is < 1 or > 2)
        {
            throw new ArgumentException($"A sound has one or {2} channels, not {channels}.", nameof(channels));
        }

        if (bitsPerSample is not (8 or 16))
        {
            throw new ArgumentException($"A sound is 8- or 16-bit, not {bitsPerSample}.", nameof(bitsPerSample));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        // Bytes per interleaved frame; for example stereo 16-bit gives 2 * 2 = 4, so 4000 bytes of
        // PCM are 1000 frames.
        int frameBytes = channels * (bitsPerSample / 8);
        if (pcm.Length % frameBytes != 0)
        {
            throw new ArgumentException($"{pcm.Length} byte(s) are not whole {frameBytes}-byte frames.", nameof(pcm));
        }

        // The 20-byte header and the samples share one array, so the samples start at offset 20.
        byte[] data = new byte[20 + pcm.Length];
        Span<byte> span = data;

        "ILSF"u8.CopyTo(span);
        // The flag is inverted on disk: a streamed sound stores 0 and any other sound stores 1.
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)(streamed ? 0 : 1));
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)bitsPerSample);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)channels);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], 0);
        // The rate is positive after the check above, so the unsigned cast keeps its value.
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], unchecked((uint)sampleRate));
        // The header counts frames, not bytes; the whole-frame check above makes this division
        // exact.
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], (uint)(pcm.Length / frameBytes));
        pcm.CopyTo(data.AsSpan(20));
        return data;
    }
}
