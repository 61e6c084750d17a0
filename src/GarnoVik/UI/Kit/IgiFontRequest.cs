using GarnoVik.UI.Text;

namespace GarnoVik.UI.Kit;

/// <summary>A glyph-atlas family the §6.1 ramp needs — bundled file plus raster size and sampling posture.</summary>
/// <param name="FileName">The bundled font file name.</param>
/// <param name="PixelHeight">Atlas raster height in px.</param>
/// <param name="Kind">Coverage (text) or signed distance (headline).</param>
public readonly record struct IgiFontRequest(string FileName, float PixelHeight, FontAtlasKind Kind);
