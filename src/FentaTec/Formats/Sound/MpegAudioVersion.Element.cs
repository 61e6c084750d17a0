namespace FentaTec.Formats.Sound;

/// <summary>
/// The MPEG Audio version an <c>iMpa</c> element declares.
/// </summary>
public enum MpegAudioVersion
{
    /// <summary>MPEG-2.5, the low-sample-rate extension of MPEG-2.</summary>
    Version25 = 0,

    /// <summary>MPEG-1.</summary>
    Version1 = 1,

    /// <summary>MPEG-2.</summary>
    Version2 = 2
}
