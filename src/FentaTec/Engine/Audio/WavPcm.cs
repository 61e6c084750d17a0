using System.Buffers.Binary;
using FentaTec.Audio;

namespace FentaTec.Engine.Audio;

/// <summary>
/// The RIFF/WAVE reading behind an external sound: the unwrap hands the device
/// the PCM bytes with their sample format.
/// </summary>
public static class WavPcm
{
	/// <summary>
	/// Reads a canonical WAVE: the sample format and the PCM chunk's bytes, or false
	/// for anything that is not 8- or 16-bit uncompressed PCM.
	/// </summary>
	public static bool TryRead(ReadOnlySpan<byte> bytes, out AudioFormat format, out byte[] pcm)
	{
		format = default;
		pcm = Array.Empty<byte>();
		// 44 bytes is the smallest canonical header: RIFF, WAVE, a 16-byte fmt chunk and the data
		// chunk header.
		if (bytes.Length < 44 || !bytes[..4].SequenceEqual("RIFF"u8) ||
			!bytes[8..12].SequenceEqual("WAVE"u8)) return false;
		var channels = 0;
		var sampleRate = 0;
		var bitsPerSample = 0;
		var formatSupported = false;
		var offset = 12;
		while (offset + 8 <= bytes.Length)
		{
			var chunk = bytes.Slice(offset, 4);
			var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset + 4, 4));
			offset += 8;
			// A negative size or one running past the end rejects the whole file rather than
			// reading out of bounds.
			if (size < 0 || size > bytes.Length - offset) return false;
			if (chunk.SequenceEqual("fmt "u8) && size >= 16)
			{
				var tag = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
				channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 2, 2));
				sampleRate = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset + 4, 4));
				bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 14, 2));
				// A later fmt chunk overwrites these values; the data chunk is checked against
				// whichever came last.
				formatSupported = tag == 1 || tag == 0xFFFE;  // PCM, or its extensible wrapper
			}
			else if (chunk.SequenceEqual("data"u8))
			{
				// A data chunk ahead of any fmt chunk fails here, since the format is still
				// unsupported.
				if (!formatSupported || channels <= 0 || sampleRate <= 0 ||
					bitsPerSample is not (8 or 16)) return false;
				format = new AudioFormat(sampleRate, channels, bitsPerSample);
				pcm = bytes.Slice(offset, size).ToArray();
				// An empty data chunk counts as failure.
				return pcm.Length > 0;
			}
			// Chunks are padded to even sizes: a 9-byte chunk advances the offset by 10.
			offset += size + (size & 1);
		}
		return false;
	}
}
