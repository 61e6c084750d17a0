namespace FentaTec.Formats.Sound;

/// <summary>The generation of an MPEG audio stream.</summary>
/// <remarks>
///   MPEG-2.5 is an unofficial extension that adds half, quarter and one eighth of the MPEG-1
///   sample rates for low-bit-rate speech.
/// </remarks>
public enum MpegAudioVersion
{
    /// <summary>MPEG-2.5, the unofficial low-sample-frequency extension.</summary>
    Version25 = 0,

    /// <summary>MPEG-1, ISO/IEC 11172-3.</summary>
    Version1 = 1,

    /// <summary>MPEG-2 with low sample frequencies, ISO/IEC 13818-3.</summary>
    Version2 = 2,
}
