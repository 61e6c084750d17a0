using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Sound;

namespace FentaTec.Engine.Audio;

public sealed partial class SoundSystem
{
	/// <summary>
	/// Plays a streamed entry: a decoder over its bytes (or over the file at its origin) is
	/// handed to the device, which pulls it for the voice's lifetime and disposes it.
	/// </summary>
	private AudioVoiceHandle PlayStreamed(SoundEntry entry, in VoiceParameters parameters)
	{
		var stream = OpenStreamed(entry);
		if (stream is null)
		{
			_logger.Warning(LogCategory, $"Sound '{entry.Name}' has no stream at '{entry.Origin}'.");
			return AudioVoiceHandle.None;
		}

		ISampleSource source;
		try
		{
			// Only format errors are caught and logged, as for a resident sound.
			source = entry.Codec == SoundCodec.Mpeg ? MpegSampleSource.Open(stream) : IlsfSampleSource.Open(stream);
		}
		catch (Exception exception) when (exception is IlsfFormatException or MpegAudioFormatException)
		{
			stream.Dispose();
			_logger.Warning(LogCategory, $"Sound '{entry.Name}' would not decode: {exception.Message}");
			return AudioVoiceHandle.None;
		}

		return _device.PlayStream(source, in parameters);
	}
}
