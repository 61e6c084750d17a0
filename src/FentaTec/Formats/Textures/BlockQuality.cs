namespace FentaTec.Formats.Textures;

/// <summary>
/// How hard <c>ChunkTranscoder_Txan_Iffl</c>'s transcoder tries to find a close block match,
/// per the caller's own quality parameter.
/// </summary>
/// <remarks>
/// FOX2's default is <see cref="Balanced"/>.
/// </remarks>
public enum BlockQuality
{
    /// <summary>Best fit found by the transcoder's first stage alone, before any per-block search.</summary>
    Fast,

    /// <summary>
    /// The transcoder's default (<c>quality == 1</c>).
    /// </summary>
    Balanced,

    /// <summary>
    /// Everything <see cref="Balanced"/> does, then an exhaustive 256-code palette search.
    /// </summary>
    Best
}
