/*
 * Writes sounds in the ILSF format, either with IlsfWriter or by building a header by hand. It
 * reads them back whole through IlsfFile and in pieces through IlsfStreamReader. Both paths must
 * agree sample for sample, including for ADPCM, where the streaming reader carries decoder state
 * from one call to the next.
 */
using System.Buffers.Binary;
using FentaTec.Formats.Sound;

namespace FentaTec.Tests.Formats;

public class IlsfSoundTests
{
    [Fact]
    public void WrittenPcmSoundReadsBackWholeAndStreamed()
    {
        short[] samples = [100, -100, 2000, -2000, 32767, -32768];
        // Each 16-bit sample takes two little-endian bytes, so the six samples make 12 bytes of
        // PCM.
        byte[] pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), samples[i]);

        byte[] file = IlsfWriter.WritePcm(pcm, 22050, channels: 2, bitsPerSample: 16, streamed: true);

        IlsfFile sound = IlsfFile.Read(file);
        Assert.Equal(IlsfFormat.StreamedPcm, sound.Format);
        Assert.True(sound.IsStreamed);
        Assert.False(sound.IsAdpcm);
        // Six samples over two channels make three frames.
        Assert.Equal(3, sound.FrameCount);
        Assert.Equal(pcm, sound.DecodePcm().ToArray());

        using var reader = IlsfStreamReader.Open(new MemoryStream(file));
        short[] read = new short[samples.Length];
        // A span of 4 shorts holds two stereo frames and the remaining span of 2 holds the last
        // one, after which the reader reports the end of the sound.
        Assert.Equal(2, reader.ReadFrames(read.AsSpan(0, 4)));
        Assert.Equal(1, reader.ReadFrames(read.AsSpan(4)));
        Assert.True(reader.EndOfSound);
        Assert.Equal(samples, read);
    }

    [Fact]
    public void AdpcmDecodesKnownCodesTheSameWholeOrInPieces()
    {
        // Codes 7, 7, F, 0, 8, two to a byte, low nibble first; the last high nibble is padding.
        byte[] payload = [0x77, 0x0F, 0x08];
        short[] expected = [11, 41, -22, -13, -21];
        // Five mono codes make five frames packed into three payload bytes.
        byte[] file = AdpcmFile(frames: expected.Length, payload);

        IlsfFile sound = IlsfFile.Read(file);
        Assert.True(sound.IsAdpcm);
        byte[] pcm = sound.DecodePcm().ToArray();
        short[] whole = new short[expected.Length];
        for (int i = 0; i < whole.Length; i++)
            whole[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2));
        Assert.Equal(expected, whole);

        // Odd-sized reads leave half a byte over between calls.
        using var reader = IlsfStreamReader.Open(new MemoryStream(file));
        short[] streamed = new short[expected.Length];
        // After one frame the reader sits on the high nibble of the first byte. The next three
        // frames end on a byte boundary, and the last frame reads the low nibble of the third
        // byte.
        Assert.Equal(1, reader.ReadFrames(streamed.AsSpan(0, 1)));
        Assert.Equal(3, reader.ReadFrames(streamed.AsSpan(1, 3)));
        Assert.Equal(1, reader.ReadFrames(streamed.AsSpan(4)));
        Assert.Equal(expected, streamed);

        // A restart starts the predictor afresh.
        reader.Restart();
        Assert.Equal(2, reader.ReadFrames(streamed.AsSpan(0, 2)));
        Assert.Equal(expected[..2], streamed[..2]);
    }

    [Fact]
    public void TruncatedAdpcmPayloadIsRejected()
    {
        // Five frames need three bytes of 4-bit codes, one more than the two given.
        byte[] file = AdpcmFile(frames: 5, [0x77, 0x0F]);
        Assert.Throws<IlsfFormatException>(() => IlsfFile.Read(file));
    }

    /// <summary>A mono resident-ADPCM sound: the 20-byte header, then the codes.</summary>
    private static byte[] AdpcmFile(int frames, byte[] payload)
    {
        // Fills offsets 4 to 19 with the format, 16, 1, 22050 and the frame count, leaves bytes 10
        // and 11 zero, and puts the payload at IlsfHeader.Size.
        byte[] file = new byte[IlsfHeader.Size + payload.Length];
        "ILSF"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)IlsfFormat.ResidentAdpcm);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(6), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), 22050);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)frames);
        payload.CopyTo(file, IlsfHeader.Size);
        return file;
    }
}
