using FentaTec.Editor.Viewport;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Host.Editor;

namespace FentaTec.Editor.Panels;

/// <summary>
/// Reads a model part's diffuse texture through its level's material table: how both the Models panel's preview and the Level
/// panel's model library dress a model whose records a level draws.
/// </summary>
internal static class ModelTextures
{
    /// <summary>
    /// The part's texture decoded to pixels, or <c>null</c> on any miss: a record names no material, the host has no texture for
    /// its slot, or the texture does not decode.
    /// </summary>
    /// <param name="largestEdge">
    /// The most an edge is wanted to be; smaller mips are read when they still reach it. Defaults to the whole base level.
    /// </param>
    public static RasterTexture? Read(IEditorHost host, string model, MefDrawRecord record, int largestEdge = int.MaxValue)
    {
        // 0xFFFF in the slot means the record names no material.
        if (record.MaterialSlot == 0xFFFF || !host.TryReadModelTexture(model, record.MaterialSlot, out var data)) return null;

        try
        {
            if (!ImageSniffer.TryDecode(data.Span, out var image) || image is null) return null;

            // The smallest mip whose longer edge still reaches the wanted one.
            var level = 0;
            // For example, with a 1024 base and 256 wanted, levels of 512 and 256 still reach it
            // and 128 does not, so level 2 is read.
            while (level + 1 < image.MipLevels && Math.Max(image.GetLevelSize(level + 1).Width, image.GetLevelSize(level + 1).Height) >= largestEdge)
                level++;

            var (width, height) = image.GetLevelSize(level);
            // The record's transparency goes with the pixels, so the raster can draw transparent
            // parts as such.
            return new(width, height, image.GetLevel(level).ToArray(), record.IsTransparent);
        }
        catch (TextureFormatException)
        {
            // An unreadable texture leaves the record untextured.
            return null;
        }
    }
}
