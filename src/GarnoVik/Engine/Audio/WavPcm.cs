/*
 * Parses a RIFF/WAVE buffer and returns its format together with a copy of the first data chunk.
 * Only uncompressed PCM (codec 1 or the extensible tag 0xFFFE) at 8 or 16 bits is accepted.
 */
using System.Buffers.Binary;
using GarnoVik.Audio;

namespace GarnoVik.Engine.Audio;

public static class WavPcm
{
    public static bool TryRead(ReadOnlySpan<byte> bytes, out AudioFormat format, out byte[] pcm)
    {
        format = default;
        pcm = Array.Empty<byte>();
        // 44 bytes covers the 12-byte RIFF header plus a 24-byte fmt chunk and an 8-byte data
        // chunk header.
        if (bytes.Length < 44 || !bytes[..4].SequenceEqual("RIFF"u8) || !bytes.Slice(8, 4).SequenceEqual("WAVE"u8))
        {
            return false;
        }

        int channels = 0, sampleRate = 0, bitsPerSample = 0;
        bool isPcm = false;
        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            ReadOnlySpan<byte> tag = bytes.Slice(offset, 4);
            // A size above int.MaxValue turns negative in the cast and is rejected, as is any
            // chunk running past the end of the buffer.
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 4, 4));
            offset += 8;
            if (size < 0 || size > bytes.Length - offset)
            {
                return false;
            }

            // If several fmt chunks appear, the last one read before data sets the values.
            if (tag.SequenceEqual("fmt "u8) && size >= 16)
            {
                ushort codec = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 2, 2));
                sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 14, 2));
                isPcm = codec is 1 or 0xFFFE;
            }
            else if (tag.SequenceEqual("data"u8))
            {
                // The data chunk must follow a usable fmt chunk; if data comes first, isPcm is
                // still false and parsing fails.
                if (!isPcm || channels <= 0 || sampleRate <= 0 || bitsPerSample is not (8 or 16))
                {
                    return false;
                }

                format = new AudioFormat(sampleRate, channels, bitsPerSample);
                pcm = bytes.Slice(offset, size).ToArray();
                // An empty data chunk counts as failure.
                return pcm.Length != 0;
            }

            // Odd-sized chunks carry one pad byte, so a 17-byte chunk advances the offset by 18.
            offset += size + (size & 1);
        }

        return false;
    }
}
