/*
 * Draws the HUD overlays: the pulsing action icon, stacked status messages with their animated
 * green panels, cutscene subtitles, and a handicam timecode with a battery icon. Fonts and sprites
 * are fetched through the constructor's delegates on every draw, so a missing font or sprite skips
 * that element for the frame instead of failing. Tick must be called once per update to advance
 * the shared pulse phase that DrawAction reads. Status messages and subtitles share DrawWrapped
 * for greedy word wrapping.
 */
namespace FentaTec.Presentation.Igi1.World;

using FentaTec.Core.Graphics;
using FentaTec.Formats.Sprites;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Presentation.Rendering;

internal sealed class HudMessageRenderer(Func<BitmapTextRenderer?> font, Func<BitmapTextRenderer?> subtitleFont, Func<string, SpriteResource?> sprite)
{
    /// <summary>
    /// Runs from 0 to just over 2 and then wraps to 0. StatusScreenLayout.ActionIconAlpha maps it
    /// to the icon's opacity.
    /// </summary>
    private float _actionPulsePhase;

    public void Tick()
    {
        // Each tick adds one fifteenth, so the phase passes 2 and resets after 31 ticks.
        _actionPulsePhase += 0.06666667f;
        if (_actionPulsePhase > 2f)
        {
            _actionPulsePhase = 0f;
        }
    }

    public void DrawAction(SpriteBatch batch, string spriteName, int screenWidth, int screenHeight, int scale = 1)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentException.ThrowIfNullOrEmpty(spriteName);
        // Returns without drawing when the sprite is unknown or has no frames. Only the first
        // frame is ever drawn.
        if (sprite(spriteName) is not { Asset.Frames.Count: > 0 } icon)
        {
            return;
        }
        // Scale is clamped to at least 1, so zero or negative values draw at natural size.
        float multiplier = Math.Max(1, scale);
        var frame = icon.Asset.Frames[0];
        var (left, top) = FentaTec.Game.Weapons.StatusScreenLayout.ActionIcon(
            screenWidth,
            screenHeight,
            frame.Width * multiplier,
            frame.Height * multiplier);
        // The layout alpha is expected in 0..1. Values outside that range saturate at 0 or 255
        // instead of wrapping in the byte cast.
        var alpha = (byte)Math.Clamp(
            (int)(StatusScreenLayout.ActionIconAlpha(_actionPulsePhase) * 255f), 0, 255);
        icon.DrawFrame(batch, in frame, left, top, multiplier, multiplier,
            BitmapTextRenderer.NeutralColor.WithAlpha(alpha));
    }

    public void DrawStatusMessages(SpriteBatch batch, IEnumerable<StatusMessageDisplay> messages,
        int screenWidth, int screenHeight, float scale = 1f)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(messages);
        var status = font();
        var cutscene = subtitleFont();
        // Nothing is drawn when both fonts are missing. If only one is missing, just that kind of
        // message is skipped.
        if (status is null && cutscene is null) return;
        var left = StatusScreenLayout.MessageLeft(screenWidth);
        var top = StatusScreenLayout.MessageTop(screenHeight);
        foreach (var message in messages)
        {
            if (message.IsCutscene)
            {
                if (cutscene is not null)
                {
                    DrawSubtitle(batch, cutscene, message, screenWidth, screenHeight, scale);
                }
                continue;
            }
            if (status is not null)
            {
                DrawStatusMessage(batch, status, message, left, top, scale);
            }
            // Only status messages take up a 42-pixel (scaled) row. This happens even when the
            // status font is missing, so the remaining rows keep their places. Subtitles have
            // their own fixed position and do not move the stack.
            top += 42f * scale;
        }
    }

    private void DrawStatusMessage(SpriteBatch batch, BitmapTextRenderer font,
        StatusMessageDisplay message, float x, float y, float scale)
    {
        var portrait = message.Portrait.Length == 0 ? null : sprite(message.Portrait);
        var frame = portrait?.Asset?.Frames is { Count: > 0 } frames
            ? frames[0]
            : (SpriteFrame?)null;
        // The portrait is held back until DisplayFrame exceeds 9, which lets the panel animation
        // start first.
        if (portrait is not null && frame is { } faceFrame && message.DisplayFrame > 9)
        {
            portrait.DrawFrame(batch, in faceFrame, x, y, scale, scale,
                BitmapTextRenderer.NeutralColor);
        }
        var centreX = x + StatusScreenLayout.MessagePanelHalfWidth * scale;
        // With no portrait frame, a height of 37 is used, so panel size still follows the same
        // rule. For example, at scale 2 the centre sits 37 pixels below y.
        var centreY = y + (frame?.Height ?? 37) / 2f * scale;
        var halfWidth = StatusScreenLayout.MessagePanelHalfWidth * scale *
                        StatusScreenLayout.MessageWidthScale(message.DisplayFrame);
        var halfHeight = (frame?.Height ?? 37) / 2f * scale *
                         StatusScreenLayout.MessageHeightScale(message.DisplayFrame);
        // The panel is skipped while either scale factor for this DisplayFrame is zero or
        // negative, for example while it is collapsed.
        if (halfWidth > 0f && halfHeight > 0f)
        {
            DrawPanel(batch, centreX - halfWidth, centreY - halfHeight, centreX + halfWidth,
                centreY + halfHeight, message.DisplayFrame, scale);
        }

        if (message.RevealedCharacters <= 0) return;
        // Only the revealed prefix of the text is drawn, which gives the typewriter effect. The
        // text starts to the right of the portrait width plus the inset.
        DrawWrapped(batch, font, message.Text.AsSpan(0, message.RevealedCharacters),
            x + ((frame?.Width ?? 0) + StatusScreenLayout.MessageTextInset) * scale,
            y + StatusScreenLayout.MessageTextDrop * scale,
            StatusScreenLayout.MessageWrapWidth * scale, scale, false);
    }

    private static void DrawPanel(SpriteBatch batch, float x0, float y0, float x1, float y1,
        int displayFrame, float scale)
    {
        // Layers are drawn in order: a fixed translucent black backing, then a green gradient
        // faded by the animation frame, then a border one scaled pixel thick along each edge.
        var shadow = Bgra32.FromRgba(0, 0, 0, 0x54);
        batch.DrawQuad(TextureHandle.None,
            new Vertex2D(x0, y0, 0, 0, shadow),
            new Vertex2D(x1, y0, 1, 0, shadow),
            new Vertex2D(x1, y1, 1, 1, shadow),
            new Vertex2D(x0, y1, 0, 1, shadow));
        var alpha = (byte)Math.Clamp(
            (int)(StatusScreenLayout.MessagePanelAlpha(displayFrame) * 255f), 0, 255);
        var lightGreen = Bgra32.FromRgba(0, 0x7f, 0, alpha);
        var brightGreen = Bgra32.FromRgba(0, 0xff, 0, alpha);
        batch.DrawQuad(TextureHandle.None,
            new Vertex2D(x1, y0, 1, 0, lightGreen),
            new Vertex2D(x1, y1, 1, 1, brightGreen),
            new Vertex2D(x0, y1, 0, 1, lightGreen),
            new Vertex2D(x0, y0, 0, 0, lightGreen));

        var primary = Bgra32.FromRgba(0, 0xe5, 0, 0x7f);
        batch.FillRect(new RectF(x0, y0, x1 - x0, scale), primary);
        batch.FillRect(new RectF(x0, y1 - scale, x1 - x0, scale), primary);
        batch.FillRect(new RectF(x0, y0, scale, y1 - y0), primary);
        batch.FillRect(new RectF(x1 - scale, y0, scale, y1 - y0), primary);
    }

    private static void DrawSubtitle(SpriteBatch batch, BitmapTextRenderer font, StatusMessageDisplay message,
        int screenWidth, int screenHeight, float scale)
    {
        if (message.RevealedCharacters <= 0) return;
        DrawWrapped(batch, font, message.Text.AsSpan(0, message.RevealedCharacters),
            FentaTec.Game.Weapons.StatusScreenLayout.MessageLeft(screenWidth),
            StatusScreenLayout.SubtitleY(screenHeight),
            screenWidth * 62f / 64f, scale, true);
    }

    public void DrawHandicamTimecode(SpriteBatch batch, CutsceneFrame frame, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(frame);
        if (font() is not { } text)
        {
            return;
        }
        // The scene id is mixed into a pseudo-random starting offset below 21600 units, so each
        // scene's clock starts at a different time. Ticks are scaled by 24/30, so 30 ticks add one
        // displayed second. For example, a total of 1500 gives 12 quarters, 62 seconds (shown as
        // 2) and 1 minute, displayed as "00 : 01 : 02 : 12".
        var total = (int)(((uint)frame.Scene.Id * 1103515245u + 12345u) % 21600u)
            + frame.Scene.Ticks * 24 / 30;
        var quarters = total % 24;
        var seconds = total / 24 % 60;
        var minutes = total / 24 / 60 % 60;
        var hours = total / 24 / 60 / 60 % 60;
        var timecode = $"{hours:00} : {minutes:00} : {seconds:00} : {quarters:00}";
        // Text is drawn at natural size up to 640 pixels wide and grows in proportion beyond that,
        // so 1280 wide gives scale 2.
        var scale = Math.Max(1f, screenWidth / 640f);
        var size = text.Measure(timecode, scale, scale);
        var x = screenWidth * 0.9f - size.Width;
        var y = screenHeight * 0.8f - size.Height;
        text.Draw(batch, timecode, x, y, new Bgra32(255, 255, 255, 255), scale, scale);
        if (sprite("battery.spr") is { Asset.Frames.Count: > 0 } battery)
        {
            // The battery shows its second frame for 22 of every 45 ticks, if that frame exists,
            // which makes it blink.
            var frameIndex = frame.Scene.Ticks % 45 >= 23 && battery.Asset.Frames.Count > 1 ? 1 : 0;
            var batteryFrame = battery.Asset.Frames[frameIndex];
            // The icon is sized to 7% of the screen width. The Max guards against a frame of zero
            // width.
            var batteryScale = screenWidth * 0.07f / Math.Max(1, batteryFrame.Width);
            battery.DrawFrame(batch, in batteryFrame, screenWidth * 0.1f,
                screenHeight * 0.2f, batteryScale, batteryScale, BitmapTextRenderer.NeutralColor);
        }
    }

    private static void DrawWrapped(SpriteBatch batch, BitmapTextRenderer font,
        ReadOnlySpan<char> text, float x, float y, float maxWidth, float scale, bool cutscene)
    {
        Bgra32 messageColour;
        if (cutscene)
        {
            messageColour = new Bgra32(255, 255, 255, 255);
        }
        else
        {
            var (red, green, blue) = StatusScreenLayout.MessageColour;
            messageColour = BitmapTextRenderer.FromRetail(red, green, blue, 1f);
        }
        var pitch = font.LineHeight * scale;
        var start = 0;
        var split = -1;
        // Greedy wrapping. At each space, and at the end of the text, it measures the text from
        // the line start. If that is too wide and an earlier break point exists on the line, it
        // draws up to that break and starts the next line after it. A first word wider than
        // maxWidth has no earlier break, so it is drawn overflowing instead of being split.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i != text.Length && text[i] != ' ')
            {
                continue;
            }

            if (font.Measure(text[start..i], scale, scale).Width > maxWidth && split > start)
            {
                var line = text[start..split];
                font.Draw(batch, line, x, y, messageColour, scale, scale);
                y += pitch;
                start = split + 1;
            }

            split = i;
        }

        // Draws whatever is left after the last break. This covers both the final line and text
        // that never needed wrapping.
        if (start < text.Length)
        {
            var line = text[start..];
            font.Draw(batch, line, x, y, messageColour, scale, scale);
        }
    }
}
