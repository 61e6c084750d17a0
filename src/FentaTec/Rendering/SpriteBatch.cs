using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// A 2D batcher tuned for true-colour UI, maps, signage and the HUD.
///
/// <para>The pattern is lifted from SpriteBatch: one shared vertex and
/// index buffer, and quads come out through one flat loop rather than a
/// tree of culling transforms. For 2D that loop is all the culling needs,
/// because everything here is an orthographic rectangle.</para>
///
/// <para>There is no shared atlas attempting to look like the original.
/// A sign or a map page is a true-colour texture, which the original could not
/// hold, and it is bound on its own rather than forced into one atlas with
/// everything else. That keeps this batcher small and keeps UI colour exact.</para>
/// </summary>
public sealed class SpriteBatch
{
    /// <summary>Largest batch that still addresses quads with 16-bit
    /// indices, and so works on every device.</summary>
    public const int MaxQuadsPerFlush = 16383;

    /// <summary>
    /// The device is held for the whole life of the batch; every flush that is not SDF text goes
    /// through it.
    /// </summary>
    private readonly IGraphicsDevice _device;
    private readonly ISdfTextDevice? _sdfDevice;
    private readonly Vertex2D[] _vertices;
    private readonly ushort[] _indices;
    private readonly int _capacityInQuads;
    private int _quadCount;
    private TextureHandle _texture;
    private BlendMode _blend;
    private bool _isText;
    private SdfTextParams _textParams;
    private bool _inBatch;

    /// <summary>Draw calls issued since <see cref="Begin"/>, for benchmarks
    /// and overlay statistics.</summary>
    public int DrawCallCount { get; private set; }

    /// <summary>Quads queued for submission since <see cref="Begin"/>.</summary>
    public int QuadCount { get; private set; }

    /// <param name="capacityInQuads">Quads the batch holds before it
    /// flushes; at most <see cref="MaxQuadsPerFlush"/>.</param>
    public SpriteBatch(IGraphicsDevice device, int capacityInQuads = 2048)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Zero quads would leave nothing to flush into, and more than the maximum would overflow
        // 16-bit indices.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityInQuads, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(capacityInQuads, MaxQuadsPerFlush);

        _device = device;
        // Resolved once here, so the per-glyph calls only test for null instead of casting again.
        _sdfDevice = device as ISdfTextDevice;
        _capacityInQuads = capacityInQuads;
        // Four vertices per quad; the index list is built once for full capacity and only a prefix
        // of it is submitted on each flush.
        _vertices = new Vertex2D[capacityInQuads * QuadIndices.VerticesPerQuad];
        _indices = QuadIndices.Build(capacityInQuads);
    }

    /// <summary>
    /// Starts a batch. Anything drawn outside a Begin/End pair is a
    /// programming error, and is reported rather than silently queued.
    /// </summary>
    public void Begin()
    {
        if (_inBatch)
            throw new InvalidOperationException("Begin was called while a batch was already open.");

        _inBatch = true;
        // State is reset so that nothing from a batch that was never ended leaks into this one,
        // and so the first draw never compares against a stale texture or text setup.
        _quadCount = 0;
        _texture = TextureHandle.None;
        _blend = BlendMode.AlphaBlend;
        _isText = false;
        _textParams = default;
        // The counters cover only this batch, so they read per frame when Begin runs once a frame.
        DrawCallCount = 0;
        QuadCount = 0;
    }

    /// <summary>Draws one rectangle of <paramref name="texture"/> at
    /// <paramref name="destination"/>, sampling the normalised
    /// <paramref name="source"/> sub-rectangle.
    ///
    /// <para>UVs are plain normalised texture coordinates here, with no
    /// <c>+0.5</c> biasing and no V flip. Those are legacy rasteriser
    /// conventions that do not exist in a modern pipeline, so everything
    /// above the device works in the top-left-origin space the rest of the
    /// project uses.</para></summary>
    public void Draw(TextureHandle texture, in RectF destination, in RectF source,
        Bgra32 color, BlendMode blend = BlendMode.AlphaBlend)
    {
        var x0 = destination.X;
        var y0 = destination.Y;
        var x1 = destination.Right;
        var y1 = destination.Bottom;
        // The texture goes into DrawQuad unchanged; the four corners run clockwise from top-left
        // to match its parameter order.
        var texture2 = texture;
        var vertex0 = new Vertex2D(x0, y0, source.X, source.Y, color);
        var vertex1 = new Vertex2D(x1, y0, source.Right, source.Y, color);
        var vertex2 = new Vertex2D(x1, y1, source.Right, source.Bottom, color);
        var vertex3 = new Vertex2D(x0, y1, source.X, source.Bottom, color);
        DrawQuad(texture2, in vertex0, in vertex1, in vertex2, in vertex3, blend);
    }

    /// <summary>Fills a flat, untextured rectangle.</summary>
    public void FillRect(in RectF destination, Bgra32 color, BlendMode blend = BlendMode.AlphaBlend)
    {
        var none = TextureHandle.None;
        ref readonly var destination2 = ref destination;
        // The unit source rectangle samples the whole of the None texture, so the quad comes out
        // as flat colour.
        var unit = RectF.Unit;
        Draw(none, in destination2, in unit, color, blend);
    }

    /// <summary>Draws a quad with fully explicit corners, for rotated or
    /// perspective-adjacent map content that is not axis aligned.</summary>
    public void DrawQuad(TextureHandle texture,
        in Vertex2D topLeft,
        in Vertex2D topRight,
        in Vertex2D bottomRight,
        in Vertex2D bottomLeft,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        if (!_inBatch)
            throw new InvalidOperationException("Draw was called outside a Begin/End pair.");

        // A state change is the natural point to flush, because every
        // quad in the buffer then shares one texture and one blend mode.
        if (_quadCount > 0 && (texture != _texture || blend != _blend || _isText))
            Flush();

        // A full buffer flushes even when the state still matches, because the next quad would
        // write past the vertex array.
        if (_quadCount == _capacityInQuads)
            Flush();

        _texture = texture;
        _blend = blend;
        // A plain quad ends any text run, so the next glyph sees a change and flushes instead of
        // being drawn with this quad's non-text state.
        _isText = false;

        var at = _quadCount * QuadIndices.VerticesPerQuad;
        _vertices[at] = topLeft;
        _vertices[at + 1] = topRight;
        _vertices[at + 2] = bottomRight;
        _vertices[at + 3] = bottomLeft;

        _quadCount++;
    }

    /// <summary>Draws one rasterised-glyph rectangle from an SDF atlas
    /// with the shared <see cref="SdfTextParams"/> setup. Falls back to the
    /// plain coverage path when the graphics device has no SDF lane.</summary>
    public void DrawText(TextureHandle atlas, in RectF destination, in RectF source,
        Bgra32 color, in SdfTextParams parameters, BlendMode blend = BlendMode.AlphaBlend)
    {
        if (!_inBatch)
            throw new InvalidOperationException("DrawText was called outside a Begin/End pair.");
        // Without an SDF lane the glyph goes through as an ordinary textured quad, and the text
        // parameters are dropped.
        if (_sdfDevice is null)
        {
            Draw(atlas, destination, source, color, blend);
            return;
        }

        var x0 = destination.X;
        var y0 = destination.Y;
        var x1 = destination.Right;
        var y1 = destination.Bottom;
        // Text batches together only when atlas, blend and SDF parameters all match; a plain quad
        // already queued always forces a flush first.
        var differs = atlas != _texture || blend != _blend || !_isText
            || !_textParams.Equals(parameters);
        if (_quadCount > 0 && differs)
            Flush();
        if (_quadCount == _capacityInQuads)
            Flush();

        _texture = atlas;
        _blend = blend;
        _isText = true;
        // Stored after the flush, so the batch just submitted keeps the parameters it was queued
        // under.
        _textParams = parameters;

        var at = _quadCount * QuadIndices.VerticesPerQuad;
        _vertices[at] = new Vertex2D(x0, y0, source.X, source.Y, color);
        _vertices[at + 1] = new Vertex2D(x1, y0, source.Right, source.Y, color);
        _vertices[at + 2] = new Vertex2D(x1, y1, source.Right, source.Bottom, color);
        _vertices[at + 3] = new Vertex2D(x0, y1, source.X, source.Bottom, color);
        _quadCount++;
    }

    /// <summary>
    /// Draws an SDF glyph quad with fully explicit UV corners, for rotated
    /// or clipped text.
    /// </summary>
    public void DrawTextQuad(TextureHandle atlas,
        in Vertex2D topLeft,
        in Vertex2D topRight,
        in Vertex2D bottomRight,
        in Vertex2D bottomLeft,
        in SdfTextParams parameters,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        if (!_inBatch)
            throw new InvalidOperationException("DrawTextQuad was called outside a Begin/End pair.");

        // The same fallback as DrawText: without an SDF device these glyphs are plain quads and
        // the parameters are ignored.
        if (_sdfDevice is null)
        {
            DrawQuad(atlas, topLeft, topRight, bottomRight, bottomLeft, blend);
            return;
        }

        var differs = atlas != _texture || blend != _blend || !_isText
            || !_textParams.Equals(parameters);
        if (_quadCount > 0 && differs)
            Flush();
        if (_quadCount == _capacityInQuads)
            Flush();

        _texture = atlas;
        _blend = blend;
        _isText = true;
        _textParams = parameters;

        var at = _quadCount * QuadIndices.VerticesPerQuad;
        _vertices[at] = topLeft;
        _vertices[at + 1] = topRight;
        _vertices[at + 2] = bottomRight;
        _vertices[at + 3] = bottomLeft;

        _quadCount++;
    }

    /// <summary>Flushes whatever is queued and closes the batch.</summary>
    public void End()
    {
        if (!_inBatch)
            throw new InvalidOperationException("End was called without a matching Begin.");

        // Flush does nothing when the queue is empty, so ending an empty batch issues no draw
        // call.
        Flush();
        _inBatch = false;
    }

    private void Flush()
    {
        // Skipping here keeps DrawCallCount from counting empty submissions, such as End straight
        // after a state-change flush.
        if (_quadCount == 0)
            return;

        // The SDF device is tested again because _isText is only ever set when it exists; this
        // keeps the call from seeing null.
        if (_isText && _sdfDevice is not null)
        {
            _sdfDevice.DrawText2D(
                _vertices.AsSpan(0, _quadCount * QuadIndices.VerticesPerQuad),
                _indices.AsSpan(0, _quadCount * QuadIndices.IndicesPerQuad),
                _texture,
                in _textParams,
                _blend);
        }
        else
        {
            _device.DrawTriangles2D(
                _vertices.AsSpan(0, _quadCount * QuadIndices.VerticesPerQuad),
                _indices.AsSpan(0, _quadCount * QuadIndices.IndicesPerQuad),
                _texture,
                _blend);
        }

        DrawCallCount++;
        QuadCount += _quadCount;
        // Only the queue is cleared; texture, blend and text state stay on for the comparison made
        // by the next draw.
        _quadCount = 0;
    }
}
