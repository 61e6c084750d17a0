namespace FentaTec.Formats.Textures;

/// <summary>
/// The subset of GLEXT's <c>iFTX::IATexture::FormatCode_e</c> this library handles.
/// </summary>
/// <remarks>
/// <c>QueryImageFormatCode</c> at factory index <c>7</c> switches over these five values
/// (<c>0x473634</c>) and builds a distinct image type per branch; three more FOX2 built-ins
/// extend the set.
/// </remarks>
public enum TextureFormatCode
{
    /// <summary>Indexed, with a prelude mapping each 8-bit index to its own A1R5G5B5 word.</summary>
    Palette8 = 1,

    /// <summary>16-bit A1R5G5B5, five bits per colour and one alpha bit.</summary>
    A1R5G5B5 = 2,

    /// <summary>32-bit BGRA, the first <c>TargaLegacy</c> pixel encoding.</summary>
    Bgra8 = 3,

    /// <summary>32-bit BGRA, the second <c>TargaLegacy</c> pixel encoding.</summary>
    Bgra8Alternate = 4,

    /// <summary>16-bit R5G6B5, no alpha at all.</summary>
    R5G6B5 = 5
}
