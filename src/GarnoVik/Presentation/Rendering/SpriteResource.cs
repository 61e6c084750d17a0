using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarnoVik.Core.Graphics;
using GarnoVik.Formats.Sprites;
using GarnoVik.Formats.Textures;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// GPU-ready form of a <see cref="SpriteAsset"/>: every page texture uploaded through the
/// <see cref="IGraphicsDevice"/>, plus a draw helper for a single authored frame. A load-time
/// object — one per menu sprite or HUD font, reused every frame, disposed once with the screen.
/// </summary>
public sealed class SpriteResource : IDisposable
{
    static int _diagUploads;

    readonly IGraphicsDevice _device;
    readonly TextureHandle[] _textures;
    bool _disposed;

    SpriteResource(IGraphicsDevice device, SpriteAsset asset, TextureHandle[] textures)
    {
        _device = device;
        Asset = asset;
        _textures = textures;
    }

    /// <summary>The source asset — frame rects, offsets, font glyph maps; the textures themselves
    /// are handles here, not re-exposed as pixel buffers.</summary>
    public SpriteAsset Asset { get; }

    /// <summary>The uploaded page textures, indexed by <see cref="SpriteFrame.TextureIndex"/>.</summary>
    public IReadOnlyList<TextureHandle> Textures => _textures;

    /// <summary>True for a SCF HUD font — address it through <see cref="SpriteAsset.GlyphMap"/>
    /// (or the presentation <c>Font</c>) rather than by named frame.</summary>
    public bool IsFont => Asset.IsFont;

    /// <summary>
    /// Uploads each of <paramref name="asset"/>'s pages as its own texture at its natural size.
    /// If a later upload fails, the ones already created are destroyed before the failure
    /// propagates, so a partial resource is never leaked.
    /// </summary>
    public static SpriteResource Upload(IGraphicsDevice device, SpriteAsset asset, TextureFilter filter = TextureFilter.Linear)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(asset);

        var textures = new TextureHandle[asset.Textures.Count];
        int uploaded = 0;
        try
        {
            // uploaded counts the handles that were created successfully, so on failure the catch
            // destroys exactly those and no more.
            for (; uploaded < textures.Length; uploaded++)
            {
                TextureImage image = asset.Textures[uploaded];
                // DIAGNOSTIC — logs the average colour of the first few uploads and of any
                // upload that is nearly black or nearly transparent.
                var (sAr, sAg, sAb, sAa, sN) = SampleAverage(image);
                _diagUploads++;
                // The counter is shared by all instances and never resets, so only the first three
                // uploads in the whole process are always logged. It is not synchronized.
                if (_diagUploads <= 3 || (sAr < 4 && sAg < 4 && sAb < 4) || sAa < 4)
                {
                    Console.WriteLine(
                        $"[Diag] Texture upload: asset='{asset.Name}' {image.Width}x{image.Height} " +
                        $"avg=({sAr},{sAg},{sAb},{sAa}) samples={sN}");
                }
                var description = new TextureDescription(image.Width, image.Height, image.MipLevels, filter, TextureAddressMode.Clamp);
                textures[uploaded] = device.CreateTexture(description, image.Pixels);
            }
        }
        catch
        {
            // Textures created before the failing one are released here, and the original
            // exception is then rethrown unchanged.
            for (int i = 0; i < uploaded; i++)
                device.DestroyTexture(textures[i]);
            throw;
        }

        return new SpriteResource(device, asset, textures);
    }

    static (long R, long G, long B, long A, int N) SampleAverage(TextureImage image)
    {
        ReadOnlySpan<Bgra32> pixels = image.Pixels;
        if (pixels.IsEmpty) return (0, 0, 0, 0, 0);
        // The stride keeps the sample count near 4096 whatever the size. A 256×256 page of 65536
        // pixels gives step 16 and exactly 4096 samples, and pages smaller than 4096 pixels are
        // read pixel by pixel.
        int step = Math.Max(1, pixels.Length / 4096);   // ~4096 samples per upload, cheap
        long ar = 0, ag = 0, ab = 0, aa = 0;
        int n = 0;
        for (int i = 0; i < pixels.Length; i += step)
        {
            Bgra32 p = pixels[i];
            ar += p.R; ag += p.G; ab += p.B; aa += p.A;
            n++;
        }
        // n is at least 1 here because the empty case has already returned, so the divisions are
        // safe.
        return (ar / n, ag / n, ab / n, aa / n, n);
    }

    /// <summary>
    /// Draws frame <paramref name="frameIndex"/> at its natural size with its SCF offset applied:
    /// the frame's top-left is <c>(<paramref name="x"/>+OffsetX, <paramref name="y"/>+OffsetY)</c>.
    /// An empty frame draws nothing.
    /// </summary>
    public void Draw(SpriteBatch batch, int frameIndex, float x, float y, Bgra32 color,
                     BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frameIndex, Asset.Frames.Count);

        DrawFrame(batch, Asset.Frames[frameIndex], x, y, 1f, 1f, color, blend);
    }

    /// <summary>
    /// Draws frame <paramref name="frameIndex"/> stretched to fill <paramref name="destination"/> —
    /// used for strips that must span arbitrary bar widths.
    /// An empty frame draws nothing.
    /// </summary>
    public void DrawStretched(SpriteBatch batch, int frameIndex, in RectF destination, Bgra32 color,
                              BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frameIndex, Asset.Frames.Count);

        SpriteFrame frame = Asset.Frames[frameIndex];
        // Unlike Draw and DrawFrame, this method does not check disposal, so after Dispose it
        // passes a destroyed handle to the batch.
        if (frame.IsEmpty) return;
        batch.Draw(_textures[frame.TextureIndex], destination, SourceRect(in frame), color, blend);
    }

    /// <summary>
    /// Draws the asset's <see cref="SpriteAsset.TileLayout"/> grid scaled to fill
    /// <paramref name="destination"/>. Each grid cell is <c>DefaultWidth</c>×<c>DefaultHeight</c>
    /// units and each tile covers its own frame size from its cell's corner; every tile edge is
    /// rounded to a whole pixel, so neighbouring tiles share an edge without gaps. Tiles whose
    /// frame index is out of range are skipped.
    /// </summary>
    /// <exception cref="InvalidOperationException">The asset has no tile layout.</exception>
    public void DrawTiled(SpriteBatch batch, in RectF destination, Bgra32 color,
                          BlendMode blend = BlendMode.Additive)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ThrowIfDisposed();

        SpriteTileLayout layout = Asset.TileLayout ?? throw new InvalidOperationException($"Sprite '{Asset.Name}' has no tile grid.");
        int tileWidth = Asset.DefaultWidth;
        int tileHeight = Asset.DefaultHeight;

        // Scale from grid units to destination pixels on each axis.
        float tileW = destination.Width / (layout.Columns * (float)tileWidth);
        float tileH = destination.Height / (layout.Rows * (float)tileHeight);
        for (int ty = 0; ty < layout.Rows; ty++)
        {
            for (int tx = 0; tx < layout.Columns; tx++)
            {
                int frameIndex = layout.GetFrameIndex(tx, ty);
                // Negative or out-of-range indices mark cells that are left blank.
                if (frameIndex < 0 || frameIndex >= Asset.Frames.Count) continue;
                SpriteFrame frame = Asset.Frames[frameIndex];

                // This tile's footprint, each edge snapped to a whole pixel so neighbouring
                // tiles share exactly one edge.
                float left = MathF.Round(destination.X + tx * tileWidth * tileW);
                float top = MathF.Round(destination.Y + ty * tileHeight * tileH);
                // The far edge uses the frame's own size, not the cell size, so a frame smaller
                // than its cell leaves the remainder of that cell uncovered.
                float right = MathF.Round(destination.X + (tx * tileWidth + frame.Width) * tileW);
                float bottom = MathF.Round(destination.Y + (ty * tileHeight + frame.Height) * tileH);
                batch.Draw(_textures[frame.TextureIndex], RectF.FromEdges(left, top, right, bottom),
                    SourceRect(in frame), color, blend);
            }
        }
    }

    /// <summary>
    /// Draws an already-resolved <paramref name="frame"/> (e.g. a glyph from
    /// <see cref="SpriteAsset.GlyphMap"/>) at natural size scaled by (<paramref name="scaleX"/>,
    /// <paramref name="scaleY"/>), SCF offset applied. <paramref name="frame"/> must belong to
    /// this resource's asset. An empty frame draws nothing.
    /// </summary>
    public void DrawFrame(SpriteBatch batch, in SpriteFrame frame, float x, float y,
                          float scaleX, float scaleY, Bgra32 color,
                          BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ThrowIfDisposed();

        // Frames with a zero-width or zero-height source rect are skipped as well as empty ones,
        // so nothing is drawn from a degenerate UV area.
        if (frame.IsEmpty || frame.U0 == frame.U1 || frame.V0 == frame.V1) return;

        // The SCF offset is scaled along with the size, so glyphs keep their relative placement at
        // any scale.
        var destination = new RectF(x + frame.OffsetX * scaleX, y + frame.OffsetY * scaleY,
            frame.Width * scaleX, frame.Height * scaleY);
        batch.Draw(_textures[frame.TextureIndex], destination, SourceRect(in frame), color, blend);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before textures are destroyed, so a second Dispose call, or one reached
        // during the loop, never destroys the same handle twice.
        _disposed = true;
        foreach (TextureHandle t in _textures)
            _device.DestroyTexture(t);
    }

    static RectF SourceRect(in SpriteFrame frame) =>
        RectF.FromEdges(frame.U0, frame.V0, frame.U1, frame.V1);

    void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}

/// <summary>One frame of a strip's atlas page, as normalized (0..1) texture coordinates.</summary>
public readonly record struct SpriteStripFrame(float U0, float V0, float U1, float V1)
{
    /// <summary>The whole atlas page as one frame.</summary>
    public static SpriteStripFrame Full => new(0f, 0f, 1f, 1f);
}

/// <summary>
/// A run of UI art packed side-by-side into one wide single-row strip, uploaded as a single
/// texture with a normalized (0..1) rect per packed frame. Frames are laid out left to right;
/// each frame's V extent is its own height relative to the tallest frame.
/// </summary>
/// <param name="Texture">The packed strip's uploaded texture handle.</param>
/// <param name="Frames">One normalized rect per packed frame, in their original left-to-right
/// order.</param>
public readonly record struct SpriteStrip(TextureHandle Texture, SpriteStripFrame[] Frames)
{
    /// <summary>A no-op strip — nothing uploaded, no frames. Returned when the source data
    /// isn't available, so a caller's own fallback path still works.</summary>
    public static SpriteStrip Empty => new(TextureHandle.None, Array.Empty<SpriteStripFrame>());

    /// <summary>
    /// Reads the sprite <paramref name="spriteName"/> from <paramref name="archive"/> through
    /// <paramref name="fileSystem"/>, crops each non-empty frame's own footprint out of its page
    /// and packs the crops side by side into one newly uploaded strip texture.
    /// </summary>
    /// <returns><see cref="Empty"/> if the file system is missing, the archive or sprite body is
    /// missing, the sprite has no usable frames, or reading or uploading fails with an I/O, format
    /// or device error — never a partial strip.</returns>
    public static SpriteStrip Load(IGraphicsDevice device, GarnoVik.Engine.Vfs.VirtualFileSystem fileSystem, string archive, string spriteName)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(archive);
        try
        {
            // A missing file system is treated like a missing archive and yields Empty rather than
            // throwing.
            if (fileSystem is null || !fileSystem.Exists(archive)) return Empty;
            var body = fileSystem.ReadArchive(archive).FindBody(spriteName);
            if (body is null) return Empty;
            SpriteAsset sprite = SpriteLoader.Load(body.Data, spriteName);
            if (sprite.Frames.Count == 0 || sprite.Textures.Count == 0) return Empty;

            // Crop each frame's own footprint out of its page first, so every frame contributes
            // only its own pixels to the strip.
            var crops = new List<(Bgra32[] Pixels, int Width, int Height)>();
            foreach (SpriteFrame frame in sprite.Frames)
            {
                // The unsigned cast turns a negative texture index into a large value, so one
                // comparison rejects both negative and too-large indices.
                if (frame.IsEmpty || (uint)frame.TextureIndex >= (uint)sprite.Textures.Count) continue;
                TextureImage page = sprite.GetTexture(frame);
                ReadOnlySpan<Bgra32> pageLevel0 = page.GetLevel(0);

                // U and V are normalized, so they are scaled by the page size and floored; for
                // example U0 = 0.25 on a 64-wide page gives cropX = 16, and the clamp keeps the
                // start inside the page.
                int cropX = Math.Clamp((int)MathF.Floor(frame.U0 * page.Width), 0, page.Width - 1);
                int cropY = Math.Clamp((int)MathF.Floor(frame.V0 * page.Height), 0, page.Height - 1);
                // The lower clamp bound of cropX + 1 keeps every crop at least one pixel wide, so
                // a degenerate or inverted U range still yields a valid slice instead of a zero or
                // negative width.
                int cropRight = Math.Clamp((int)MathF.Ceiling(frame.U1 * page.Width), cropX + 1, page.Width);
                // The same rule applies to rows, so the end is always past cropY and never past
                // the page height.
                int cropBottom = Math.Clamp((int)MathF.Ceiling(frame.V1 * page.Height), cropY + 1, page.Height);
                int cropWidth = cropRight - cropX;
                int cropHeight = cropBottom - cropY;

                var crop = new Bgra32[cropWidth * cropHeight];
                for (int row = 0; row < cropHeight; row++)
                {
                    // Rows are copied from mip level 0 only, because the crop coordinates are
                    // computed against the page's full Width and Height.
                    ReadOnlySpan<Bgra32> srcRow = pageLevel0.Slice((cropY + row) * page.Width + cropX, cropWidth);
                    srcRow.CopyTo(crop.AsSpan(row * cropWidth, cropWidth));
                }
                crops.Add((crop, cropWidth, cropHeight));
            }
            if (crops.Count == 0) return Empty;

            int totalWidth = crops.Sum(static crop => crop.Width);
            int maxCropHeight = crops.Max(static crop => crop.Height);
            // The strip is as tall as the tallest crop, and shorter crops leave their lower rows
            // at the default pixel value. The checked multiply makes an overflowing size throw
            // OverflowException, which the filter below does not catch.
            var pixels = new Bgra32[checked(totalWidth * maxCropHeight)];
            var frames = new SpriteStripFrame[crops.Count];
            int cursorX = 0;
            for (int i = 0; i < crops.Count; i++)
            {
                (Bgra32[] crop, int cropWidth, int cropHeight) = crops[i];
                for (int row = 0; row < cropHeight; row++)
                {
                    ReadOnlySpan<Bgra32> src = crop.AsSpan(row * cropWidth, cropWidth);
                    src.CopyTo(pixels.AsSpan(row * totalWidth + cursorX, cropWidth));
                }
                // U spans the crop's share of the total width and V runs from 0 to its height over
                // the tallest. For example, crops 10 and 30 wide, 8 and 16 high, give a first
                // frame of (0, 0, 0.25, 0.5).
                frames[i] = new SpriteStripFrame(cursorX / (float)totalWidth, 0f, (cursorX + cropWidth) / (float)totalWidth, cropHeight / (float)maxCropHeight);
                cursorX += cropWidth;
            }

            // A single mip level with point filtering keeps the packed frames from sampling their
            // neighbours' pixels.
            var description = new TextureDescription(totalWidth, maxCropHeight, 1, TextureFilter.Point, TextureAddressMode.Clamp);
            return new SpriteStrip(device.CreateTexture(description, pixels), frames);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or GarnoVik.Formats.World.PackFormatException or GarnoVik.Rendering.GraphicsDeviceException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// Resolves one texture payload by its resource name through the resource registry and
    /// uploads it. A payload that isn't registered, or whose pixel data can't be parsed or
    /// uploaded, resolves to <see cref="TextureHandle.None"/> rather than throwing.
    /// </summary>
    public static TextureHandle LoadTexture(IGraphicsDevice device, GarnoVik.Engine.Resources.ResourceRegistry resources, string name)
    {
        ArgumentNullException.ThrowIfNull(device);
        ReadOnlyMemory<byte> bytes = default;
        // The name is mapped through the pack's texture resource naming before lookup. An
        // unregistered name returns None without attempting a parse.
        if (resources is null || !resources.TryLoad(GarnoVik.Game.World.LoadedPack.TextureResourceName(name), out bytes))
            return TextureHandle.None;
        try
        {
            TextureImage page = GarnoVik.Formats.Textures.TexFile.Load(bytes.Span);
            var description = new TextureDescription(page.Width, page.Height, page.MipLevels, TextureFilter.Point, TextureAddressMode.Clamp);
            return device.CreateTexture(description, page.Pixels);
        }
        catch (Exception ex) when (ex is GarnoVik.Formats.Textures.TextureFormatException or ArgumentException or GarnoVik.Rendering.GraphicsDeviceException)
        {
            return TextureHandle.None;
        }
    }
}
