using FentaTec.Core.Graphics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Sprites;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// One frame's rect inside a <see cref="SpriteStrip"/> texture, in texture-space UVs.
/// </summary>
public readonly record struct SpriteStripFrame(float U0, float V0, float U1, float V1)
{
    /// <summary>The "whole atlas" rect.</summary>
    public static SpriteStripFrame Full => new(0, 0, 1, 1);
}

/// <summary>
/// A horizontal "strip" atlas over a sprite's frames: <see cref="Load"/> crops each frame to its
/// rect in its source texture and packs every crop side by side, top-aligned, on the height of the
/// tallest crop. <see cref="Empty"/> (a <see cref="TextureHandle.None"/> texture) means the
/// sprite's archive, entry, or frames are missing or undecodable.
/// </summary>
public readonly record struct SpriteStrip(TextureHandle Texture, SpriteStripFrame[] Frames)
{
    public static SpriteStrip Empty => new(TextureHandle.None, Array.Empty<SpriteStripFrame>());

    /// <summary>
    /// Loads <paramref name="spriteName"/> from <paramref name="archive"/> and packs its non-empty
    /// frames into one strip texture. Returns <see cref="Empty"/> when the archive, entry or frames
    /// are missing or fail to decode or upload.
    /// </summary>
    public static SpriteStrip Load(IGraphicsDevice device, VirtualFileSystem fileSystem,
        string archive, string spriteName)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(archive);
        try
        {
            if (fileSystem is null || !fileSystem.Exists(archive)) return Empty;
            IresEntry? entry = fileSystem.ReadArchive(archive).FindBody(spriteName);
            if (entry is null) return Empty;
            SpriteAsset sprite = SpriteLoader.Load(entry.Data, spriteName);
            if (sprite.Frames.Count == 0 || sprite.Textures.Count == 0) return Empty;

            var crops = new List<(Bgra32[] Pixels, int Width, int Height)>();
            foreach (SpriteFrame frame in sprite.Frames)
            {
                // Frames that are empty or whose texture index falls outside the texture list are
                // dropped, so the strip can hold fewer frames than the sprite and indices into
                // Frames need not match the sprite's frame indices.
                if (frame.IsEmpty || (uint)frame.TextureIndex >= (uint)sprite.Textures.Count) continue;
                TextureImage texture = sprite.GetTexture(frame);
                ReadOnlySpan<Bgra32> source = texture.GetLevel(0);
                // Floor for the start and ceiling for the end widen the crop to every texel the UV
                // rect touches; the clamps keep each crop at least one texel wide and tall and
                // inside the texture.
                int x0 = Math.Clamp((int)MathF.Floor(frame.U0 * texture.Width), 0, texture.Width - 1);
                int y0 = Math.Clamp((int)MathF.Floor(frame.V0 * texture.Height), 0, texture.Height - 1);
                // Example: U0 = 0.25, U1 = 0.5 on a 64-wide texture gives x0 = 16, x1 = 32, a
                // 16-texel crop.
                int x1 = Math.Clamp((int)MathF.Ceiling(frame.U1 * texture.Width), x0 + 1, texture.Width);
                int y1 = Math.Clamp((int)MathF.Ceiling(frame.V1 * texture.Height), y0 + 1, texture.Height);
                int cw = x1 - x0;
                int ch = y1 - y0;
                var crop = new Bgra32[cw * ch];
                for (int row = 0; row < ch; row++)
                    source.Slice((y0 + row) * texture.Width + x0, cw).CopyTo(crop.AsSpan(row * cw, cw));
                crops.Add((crop, cw, ch));
            }
            if (crops.Count == 0) return Empty;

            int stripWidth = crops.Sum(crop => crop.Width);
            int stripHeight = crops.Max(crop => crop.Height);
            // checked makes an overflowing width times height throw OverflowException instead of
            // allocating a wrong-sized buffer.
            var strip = new Bgra32[checked(stripWidth * stripHeight)];
            var frames = new SpriteStripFrame[crops.Count];
            int x = 0;
            for (int i = 0; i < crops.Count; i++)
            {
                var (pixels, width, height) = crops[i];
                for (int row = 0; row < height; row++)
                    pixels.AsSpan(row * width, width).CopyTo(strip.AsSpan(row * stripWidth + x, width));
                // V1 is the crop's share of the strip height, so a 10-high crop in a 20-high strip
                // gets V1 = 0.5 and never samples the padding below it.
                frames[i] = new SpriteStripFrame((float)x / stripWidth, 0f,
                    (float)(x + width) / stripWidth, (float)height / stripHeight);
                x += width;
            }

            // One mip level only, since the strip is built from level 0.
            var description = new TextureDescription(stripWidth, stripHeight, 1,
                TextureFilter.Linear, TextureAddressMode.Clamp);
            return new SpriteStrip(device.CreateTexture(description, strip), frames);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or PackFormatException or GraphicsDeviceException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// Loads the named texture resource into <paramref name="device"/>, or returns
    /// <see cref="TextureHandle.None"/> when it is missing or fails to decode or upload.
    /// </summary>
    public static TextureHandle LoadTexture(IGraphicsDevice device, ResourceRegistry resources, string name)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (resources is null || !resources.TryLoad(LoadedPack.TextureResourceName(name), out ReadOnlyMemory<byte> data))
            return TextureHandle.None;
        try
        {
            // Unlike Load, the whole mip chain is uploaded.
            TextureImage image = TexFile.Load(data.Span, default);
            var description = new TextureDescription(image.Width, image.Height, image.MipLevels,
                TextureFilter.Linear, TextureAddressMode.Clamp);
            return device.CreateTexture(description, image.Pixels);
        }
        catch (Exception ex) when (ex is TextureFormatException or ArgumentException or GraphicsDeviceException)
        {
            return TextureHandle.None;
        }
    }
}
