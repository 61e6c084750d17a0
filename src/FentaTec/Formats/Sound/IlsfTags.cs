using FentaTec.Core;

namespace FentaTec.Formats.Sound;

/// <summary>
/// The four-character tags of the ILSF sound container.
/// </summary>
public static class IlsfTags
{
    /// <summary>
    /// The ILSF sound tag stored at offset zero.
    /// </summary>
    public static FourCc Ilsf { get; } = FourCc.FromString("ILSF");
}
