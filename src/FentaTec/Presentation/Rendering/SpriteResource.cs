/*
 * Holds the GPU textures for one loaded sprite asset and queues its frames into a SpriteBatch as
 * screen-space rectangles. Upload creates one texture per texture page, and the resource owns
 * those handles until Dispose destroys them. Each draw method picks a frame, works out a
 * destination rectangle, and passes the batch the frame's texture, its U/V edges as the source
 * rectangle, and the tint. Draw goes through DrawFrame, while DrawStretched and DrawTiled call the
 * batch directly.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Sprites;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// GPU-owned copies of one sprite archive's texture pages.
/// </summary>
public sealed class SpriteResource : IDisposable
{
    private readonly FentaTec.Rendering.IGraphicsDevice _device;
    private readonly TextureHandle[] _textures;
    private bool _disposed;

    private SpriteResource(
        FentaTec.Rendering.IGraphicsDevice device,
        SpriteAsset asset,
        TextureHandle[] textures)
    {
        _device = device;
        Asset = asset;
        _textures = textures;
    }

    /// <summary>
    /// Source sprite archive.
    /// </summary>
    public SpriteAsset Asset { get; }

    /// <summary>
    /// Uploaded texture handles, in sprite texture-page order.
    /// </summary>
    public IReadOnlyList<TextureHandle> Textures => _textures;
    public bool IsFont => Asset.IsFont;

    /// <summary>
    /// Creates every texture page and transfers their CPU pixels to GPU memory.
    /// </summary>
    public static SpriteResource Upload(
        FentaTec.Rendering.IGraphicsDevice device,
        SpriteAsset asset,
        TextureFilter filter = TextureFilter.Point)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(asset);

        // Handles line up index for index with asset.Textures, so a frame's TextureIndex can
        // address them directly.
        var handles = new TextureHandle[asset.Textures.Count];
        // Counts pages created so far, so a failure partway through can release exactly those.
        var uploaded = 0;
        try
        {
            for (; uploaded < handles.Length; uploaded++)
            {
                var source = asset.Textures[uploaded];
                var description = new TextureDescription(
                    source.Width,
                    source.Height,
                    source.MipLevels,
                    filter,
                    TextureAddressMode.Clamp);
                handles[uploaded] = device.CreateTexture(description, source.Pixels);
            }
        }
        catch
        {
            // If the third page fails, uploaded is 2, so pages 0 and 1 are destroyed before the
            // exception is rethrown and no half-built resource keeps textures alive.
            for (var i = 0; i < uploaded; i++)
                device.DestroyTexture(handles[i]);
            throw;
        }

        return new SpriteResource(device, asset, handles);
    }

    /// <summary>
    /// Queues one frame at its native size. Coordinates are screen-space pixels.
    /// </summary>
    public void Draw(
        SpriteBatch batch,
        int frameIndex,
        float x,
        float y,
        Bgra32 color,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        // The index range is checked here, so DrawFrame only ever receives frames, never indices.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frameIndex, Asset.Frames.Count);

        // A scale of 1 on both axes draws the frame at its stored pixel size, shifted by its
        // offset.
        DrawFrame(batch, Asset.Frames[frameIndex], x, y, 1f, 1f, color, blend);
    }

    /// <summary>
    /// Queues a frame stretched to an exact rectangle.
    /// </summary>
    public void DrawStretched(
        SpriteBatch batch,
        int frameIndex,
        in RectF destination,
        Bgra32 color,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frameIndex, Asset.Frames.Count);

        var frame = Asset.Frames[frameIndex];
        // Stretching ignores the frame's offset and size: the whole source rectangle fills the
        // destination.
        if (frame.IsEmpty)
            return;
        batch.Draw(_textures[frame.TextureIndex], destination, SourceRect(in frame), color, blend);
    }

    /// <summary>
    /// Tiles a spriteset by its grid over <paramref name="destination"/>, scaling each cell so the
    /// whole grid of design-size cells fills the rectangle.
    /// </summary>
    public void DrawTiled(
        SpriteBatch batch,
        in RectF destination,
        Bgra32 color,
        BlendMode blend = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ThrowIfDisposed();

        var layout = Asset.TileLayout
            ?? throw new InvalidOperationException($"Sprite '{Asset.Name}' has no tile grid.");
        var cellWidth = Asset.DefaultWidth;
        var cellHeight = Asset.DefaultHeight;
        // For example, 4 columns of 64-pixel cells give a 256-pixel design width; a 512-pixel
        // destination makes scaleX 2, so column 1 starts 128 pixels in.
        var scaleX = destination.Width / ((float)layout.Columns * cellWidth);
        var scaleY = destination.Height / ((float)layout.Rows * cellHeight);

        for (var row = 0; row < layout.Rows; row++)
        {
            for (var column = 0; column < layout.Columns; column++)
            {
                var frameIndex = layout.GetFrameIndex(column, row);
                // Grid cells whose frame index is out of range are left blank instead of throwing.
                if (frameIndex < 0 || frameIndex >= Asset.Frames.Count)
                    continue;
                var frame = Asset.Frames[frameIndex];
                // Edges are rounded to whole pixels. A frame as wide as its cell ends on the same
                // rounded value the next cell starts on, so neighbouring cells share an edge,
                // while a narrower frame stops short.
                var left = MathF.Round(destination.X + column * cellWidth * scaleX);
                var top = MathF.Round(destination.Y + row * cellHeight * scaleY);
                var right = MathF.Round(destination.X + (column * cellWidth + frame.Width) * scaleX);
                var bottom = MathF.Round(destination.Y + (row * cellHeight + frame.Height) * scaleY);
                batch.Draw(_textures[frame.TextureIndex],
                           RectF.FromEdges(left, top, right, bottom),
                           SourceRect(in frame), color, blend);
            }
        }
    }

    /// <summary>
    /// Queues one sprite-archive frame with exact screen placement and scaling.
    /// </summary>
    public void DrawFrame(
        SpriteBatch batch,
        in SpriteFrame frame,
        float x,
        float y,
        float scaleX,
        float scaleY,
        Bgra32 color,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ThrowIfDisposed();

        // Empty frames, and frames whose texture coordinates have zero width or height, queue
        // nothing.
        if (frame.IsEmpty || frame.U0 == frame.U1 || frame.V0 == frame.V1)
            return;

        // The frame's offset is scaled along with its size, so a scaled frame keeps the same
        // anchor at (x, y).
        var destination = new RectF(
            x + frame.OffsetX * scaleX,
            y + frame.OffsetY * scaleY,
            frame.Width * scaleX,
            frame.Height * scaleY);

        batch.Draw(_textures[frame.TextureIndex], destination, SourceRect(in frame), color, blend);
    }

    /// <summary>
    /// Destroys the GPU texture copies owned by this resource.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here, so each page handle is destroyed only once.
        if (_disposed)
            return;

        _disposed = true;
        foreach (var texture in _textures)
            _device.DestroyTexture(texture);
    }

    /// <summary>
    /// Texture coordinates become the source edges as stored: left and top from U0 and V0, right
    /// and bottom from U1 and V1.
    /// </summary>
    private static RectF SourceRect(in SpriteFrame frame)
        => RectF.FromEdges(frame.U0, frame.V0, frame.U1, frame.V1);
    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, this);
}
