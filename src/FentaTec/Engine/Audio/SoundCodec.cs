namespace FentaTec.Engine.Audio;

/// <summary>
/// Which codec a banked sound's bytes are in.
/// </summary>
public enum SoundCodec
{
	/// <summary>The ILSF sound format.</summary>
	Ilsf,
	/// <summary>An MPEG audio stream.</summary>
	Mpeg
}
