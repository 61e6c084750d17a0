namespace FentaTec.Formats.Sound;

/// <summary>
/// The PCM or IMA ADPCM layout an ILSF declares, from FOX2.EXE's <c>AudioFlags::DecodeFormat</c>.
/// </summary>
public enum IlsfFormat
{
    /// <summary>PCM decoded section by section from a looping block.</summary>
    StreamedPcm,

    /// <summary>PCM data held fully in one section, including mmap2 ILSFs without loop data.</summary>
    ResidentPcm,

    /// <summary>IMA ADPCM streamed through a predictor-state section every 256 samples.</summary>
    StreamedAdpcm,

    /// <summary>IMA ADPCM held in one fully-loaded ADPCM section.</summary>
    ResidentAdpcm
}
