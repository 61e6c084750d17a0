/*
 * Draws cutscene framing overlays in one sprite-batch pass over a pixel-sized 2D projection: a HUD
 * binocular mask, a scanline or moving-band filter picked by substrings of the frame's filter
 * name, handicam corner brackets and a timecode, then letterbox bars, which are queued last.
 * Scanline noise is seeded from the scene id and tick, so a given tick redraws the same pattern.
 */
using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

public static class CutsceneFramingRenderer
{
    public static void Draw(
        IGraphicsDevice device,
        SpriteBatch batch,
        CutsceneFrame frame,
        int viewportWidth,
        int viewportHeight,
        IHudPresenter? hud,
        int simulationTick)
    {
        // A non-positive viewport returns before Begin, so no End is owed.
        if (viewportWidth <= 0 || viewportHeight <= 0)
            return;

        float width = viewportWidth;
        float height = viewportHeight;
        device.Set2DProjection(viewportWidth, viewportHeight);
        batch.Begin();
        if (frame.BinocularOverlayVisible && hud is { IsReady: true })
            hud.DrawBinocularOverlay(batch, viewportWidth, viewportHeight, null, 0f, simulationTick, null);
        string filter = frame.Filter ?? string.Empty;
        // HAND turns on the scanlines below but suppresses their noise.
        bool handicam = filter.Contains("HAND", StringComparison.OrdinalIgnoreCase);
        if ((filter.Contains("LINE", StringComparison.OrdinalIgnoreCase) || handicam))
        {
            // FilterColor components go in Z, Y, X order, and an alpha of 76 out of 255 keeps the
            // lines faint.
            var lineColour = new Bgra32(Channel(frame.FilterColor.Z), Channel(frame.FilterColor.Y), Channel(frame.FilterColor.X), 76);
            // One 1-unit row every 4 units, so height 10 gives rows starting at 0, 4 and 8.
            for (float y = 0f; y < height; y += 4f)
                DrawQuad(batch, 0f, y, width, MathF.Min(height, y + 1f), lineColour);
            if (!handicam && frame.FilterNoise > 0f)
                DrawLineNoise(batch, frame, width, height, DrawQuad);
        }
        else if (filter.Contains("BAND", StringComparison.OrdinalIgnoreCase))
        {
            // The 28-tall band moves 3 units per tick through a span of height + 80, starting 40
            // above the top so it slides fully in and out; height 720 and tick 100 give a top of
            // 300 - 40 = 260.
            float top = frame.Scene.Ticks * 3 % MathF.Max(1f, height + 80f) - 40f;
            DrawQuad(batch, 0f, top, width, top + 28f, new Bgra32(255, 255, 255, 18));
        }
        if (handicam)
        {
            float left = width * 0.10f;
            float right = width * 0.90f;
            float topEdge = height * 0.20f;
            float bottomEdge = height * 0.80f;
            var white = new Bgra32(255, 255, 255, 255);
            DrawQuad(batch, left, topEdge, left + 50f, topEdge + 2f, white);
            DrawQuad(batch, left, topEdge, left + 2f, topEdge + 50f, white);
            DrawQuad(batch, right - 50f, topEdge, right, topEdge + 2f, white);
            DrawQuad(batch, right - 2f, topEdge, right, topEdge + 50f, white);
            DrawQuad(batch, left, bottomEdge - 2f, left + 50f, bottomEdge, white);
            DrawQuad(batch, left, bottomEdge - 50f, left + 2f, bottomEdge, white);
            DrawQuad(batch, right - 50f, bottomEdge - 2f, right, bottomEdge, white);
            DrawQuad(batch, right - 2f, bottomEdge - 50f, right, bottomEdge, white);
            // Unlike the binocular overlay, this needs only a non-null HUD, not IsReady.
            hud?.DrawHandicamTimecode(batch, frame, viewportWidth, viewportHeight);
        }
        float heightFactor = Math.Clamp(frame.ViewportHeightFactor, 0f, 1f);
        if (heightFactor < 1f)
        {
            // Height 720 at factor 0.75 gives 0.25 × 721 × 0.5 + 1 = 91.125 per bar, and factor 0
            // makes the two bars meet.
            float bar = ((1f - heightFactor) * (height + 1f) * 0.5f) + 1f;
            var black = Bgra32.FromRgb(0, 0, 0);
            DrawQuad(batch, 0f, 0f, width, bar, black);
            DrawQuad(batch, 0f, height - bar, width, height, black);
        }
        batch.End();
    }

    /// <summary>
    /// Truncates and then clamps, so 0.5 gives 127, 1.2 gives 255 and negatives give 0.
    /// </summary>
    private static byte Channel(float value) => (byte)Math.Clamp((int)(value * 255f), 0, 255);

    private static void DrawLineNoise(
        SpriteBatch batch,
        CutsceneFrame frame,
        float width,
        float height,
        Action<SpriteBatch, float, float, float, float, Bgra32> quad)
    {
        // Noise 0.3 gives strength 3, so three segments on every unit row, while noise 0.05 gives
        // one segment every 2 units. Alpha equals the noise, so stronger noise is also more
        // opaque.
        float strength = frame.FilterNoise * 10f;
        int pairs = Math.Max(1, (int)strength);
        float pitch = strength < 1f ? 1f / Math.Max(strength, 0.0001f) : 1f;
        byte alpha = Channel(frame.FilterNoise);
        uint state = unchecked((uint)((frame.Scene.Id * 0x9E3779B9L) ^ frame.Scene.Ticks ^ 0xA341316CL));
        for (float y = pitch; y <= height; y += pitch)
        {
            for (int i = 0; i < pairs; i++)
            {
                // Each segment starts at a random x in [0, width), runs up to 50 units clipped at
                // the right edge, and gets a random grey level.
                float left = NextUnit(ref state) * width;
                float right = Math.Min(width, left + (NextUnit(ref state) * 50f));
                byte channel = Channel(NextUnit(ref state));
                quad(batch, left, y, right, Math.Min(height, y + 1f), new Bgra32(channel, channel, channel, alpha));
            }
        }
    }

    internal static void DrawQuad(SpriteBatch target, float left, float top, float right, float bottom, Bgra32 colour)
        => target.DrawQuad(TextureHandle.None, new Vertex2D(left, top, 0f, 0f, colour), new Vertex2D(right, top, 1f, 0f, colour), new Vertex2D(right, bottom, 1f, 1f, colour), new Vertex2D(left, bottom, 0f, 1f, colour), BlendMode.AlphaBlend);

    /// <summary>
    /// Keeps the low 24 bits of the next XorShift32 value and divides by 2^24, giving a value in
    /// [0, 1).
    /// </summary>
    internal static float NextUnit(ref uint state)
        => (XorShift32.Next(ref state) & 0xFF_FFFFu) / 16_777_216f;
}
