/*
 * Draws the interaction and vitals parts of the remastered HUD: a world-anchored interaction badge
 * with its key label, hold progress and caption, a screen-space interaction meter, and static
 * helpers for objectives, health, weapon and ammo, crosshair and the centred action card. The
 * badge path runs shadow, progress, badge sprite, key text, then caption into one WorldCanvas, so
 * each later draw covers the earlier ones. The screen-space helpers place everything from a
 * LayoutContext's safe rect and Px scaling and draw through a UiPainter. Fonts, theme, surfaces
 * and badge live in instance fields read on each call; the draws that need a missing one return
 * early, and Dispose clears all of them, so later calls draw none of those parts. The Ink helpers
 * centre text on its inked glyph bounds rather than on line metrics.
 */
using FentaTec.Core.Graphics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using FentaTec.UI.Kit;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>IGI-1's remastered HUD over portable 2-D sprite draws.</summary>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <inheritdoc />
    public void DrawInteractionPrompt(
        SpriteBatch batch,
        in InteractionPromptView view,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch, nameof(batch));
        // The batch null check runs first, so a null batch throws even when nothing would be
        // drawn; without a body font, or at an opacity of zero or below, the prompt is skipped.
        UiFont? body = _body;
        if (body is null || view.Opacity <= 0f)
        {
            return;
        }

        // The scale factor follows Pop: 0 gives 0.62, 1 gives 1.0, and the clamp lets it reach
        // 0.62 + 0.38 × 1.15 ≈ 1.057. It is then multiplied by MetresPerUnit to size canvas units
        // in the world.
        float scale = MetresPerUnit * (0.62f + (0.38f * Math.Clamp(view.Pop, 0f, 1.15f)));
        var canvas = new WorldCanvas(view.AnchorMetres, in eye, horizontalTangent, aspectRatio,
            screenWidth, screenHeight, scale);
        // Opacity maps to 0–255, and the cast truncates: for example, 0.5 gives 127.5, which
        // becomes 127.
        var alpha = (byte)(255f * Math.Clamp(view.Opacity, 0f, 1f));
        float radius = BadgeRadiusDesign;
        const float ring = 2.4f;
        // Wide badges draw the key at the name-tag size and stretch to fit it; round badges cap
        // the key text at 22.
        bool wide = InteractionPromptPresentation.IsWideBadge(view.KeyLabel);
        float tagCap = wide ? NameTagSize : 22f;
        UiFont display = _display ?? body;
        float keyWidth = display.MeasureWidth(view.KeyLabel.AsSpan(), tagCap);
        // A wide badge is half the key width plus 0.8 radius, but never narrower than round. For
        // example, radius 20 and keyWidth 40 give max(20, 20 + 16) = 36.
        float halfWidth = wide ? Math.Max(radius, (keyWidth * 0.5f) + (radius * 0.8f)) : radius;

        // The shadow spreads 2.4 × 2.6 = 6.24 units beyond the badge on each side.
        DrawCanvasShadow(in canvas, batch, halfWidth, radius, ring * 2.6f, alpha);
        DrawCanvasProgress(in canvas, batch, halfWidth, radius, ring, wide, view.Progress, alpha);
        _badge?.Draw(ref canvas, batch, 0f, 0f, halfWidth, radius, Bgra32.FromRgba(255, 255, 255, alpha));
        // Centring the key at x = -keyWidth/2 and y = -(ink midpoint) - ascent puts the inked
        // glyphs, not the line box, on the badge centre. This matches InkTop with the inked top at
        // minus half the ink height. The outline alpha is 120 scaled by the prompt alpha.
        canvas.DrawText(batch, display, view.KeyLabel.AsSpan(), -keyWidth * 0.5f,
            -InkCentre(display, view.KeyLabel.AsSpan(), tagCap) - display.Ascent(tagCap), tagCap,
            Text.WithAlpha(alpha), OutlineOnly(display, (byte)(120f * alpha / 255f), 0.1f), display.Kind == FontAtlasKind.StemDarkened);
        DrawPromptLabel(in canvas, batch, body, in view, halfWidth, alpha, screenWidth, screenHeight);
    }

    /// <summary>Canvas-space soft shadow under the badge.</summary>
    private void DrawCanvasShadow(
        in WorldCanvas canvas,
        SpriteBatch batch,
        float halfWidth,
        float radius,
        float spread,
        byte alpha)
    {
        UiSurfaces? surfaces = _surfaces;
        // Without surfaces only the shadow is skipped; the progress, badge and text still draw.
        if (surfaces is null)
        {
            return;
        }

        // The shadow alpha is 118 scaled by the prompt alpha: 255 gives 118 and 128 gives 59.
        canvas.DrawSlice(
            batch,
            surfaces.Shadow,
            0f,
            0f,
            halfWidth + spread,
            radius + spread,
            Bgra32.FromRgba(0, 0, 0, (byte)(118f * alpha / 255f)),
            BlendMode.Opaque);
    }

    /// <summary>The hold progress, as quads: the rim <i>closes</i> while a long
    /// interaction charges.</summary>
    /// <remarks>Round badges sweep an arc around their own head rim; wide badges draw a plate that
    /// fills left-to-right beneath the tag, so the two states read differently.</remarks>
    private void DrawCanvasProgress(
        in WorldCanvas canvas,
        SpriteBatch batch,
        float halfWidth,
        float radius,
        float ring,
        bool wide,
        float? progress,
        byte alpha)
    {
        // Without a progress value, or without surfaces, nothing is drawn. A value of 0 still
        // draws the empty track.
        if (progress is not { } value || _surfaces is not { } surfaces)
        {
            return;
        }
        float fill = Math.Clamp(value, 0f, 1f);
        // The band is never thinner than 1.8 units; with ring 2.4 it is max(1.8, 3.12) = 3.12.
        float band = Math.Max(1.8f, ring * 1.3f);
        float a = alpha / 255f;
        if (!wide)
        {
            // The rim sits 9% outside the badge radius plus half the ring. For example, radius 20
            // gives rim = 21.8 + 1.2 = 23.0 and outer = 26.12.
            float rim = (radius * 1.09f) + (ring * 0.5f);
            float outer = rim + band;
            // The dark halo is one unit larger than the faint text-coloured track drawn over it,
            // so the track gets a thin dark edge.
            canvas.DrawSlice(batch, surfaces.Rounded, 0f, 0f, outer + 1f, outer + 1f, Bgra32.FromRgba(0, 0, 0, (byte)(104f * a)), BlendMode.Opaque);
            canvas.DrawSlice(batch, surfaces.Rounded, 0f, 0f, outer, outer, Text.WithAlpha((byte)(42f * a)), BlendMode.Opaque);
            if (fill <= 0f)
            {
                return;
            }
            // The arc runs along the middle of the band and starts at -π/2. The start cap at (0,
            // -centreRadius) and the end cap at the cos/sin of sweep - π/2 round off both ends
            // with discs half the band wide. For example, fill 0.25 puts the end cap at
            // (centreRadius, 0).
            float centreRadius = (rim + outer) * 0.5f;
            float sweep = MathF.Tau * fill;
            canvas.DrawArc(batch, centreRadius, band, -MathF.PI * 0.5f, sweep, Accent.WithAlpha(alpha));
            canvas.DrawSlice(batch, surfaces.Rounded, 0f, -centreRadius, band * 0.5f, band * 0.5f, Accent.WithAlpha(alpha), BlendMode.Opaque);
            canvas.DrawSlice(batch, surfaces.Rounded, MathF.Cos(sweep - (MathF.PI * 0.5f)) * centreRadius, MathF.Sin(sweep - (MathF.PI * 0.5f)) * centreRadius, band * 0.5f, band * 0.5f, Accent.WithAlpha(alpha), BlendMode.Opaque);
            return;
        }
        // The plate hangs below the tag. With radius 20 and ring 2.4, the plate half-height is
        // 3.12 × 0.75 = 2.34 and its centre sits at 20 + 6.72 + 2.34 = 29.06.
        float plateHeight = band * 0.75f;
        float gap = radius + (ring * 2.8f) + plateHeight;
        canvas.DrawSlice(batch, surfaces.Rounded, 0f, gap, halfWidth + 1f, plateHeight + 1f, Bgra32.FromRgba(0, 0, 0, (byte)(165f * a)), BlendMode.Opaque);
        canvas.DrawSlice(batch, surfaces.Rounded, 0f, gap, halfWidth - (plateHeight * 0.35f), plateHeight * 0.65f, Text.WithAlpha((byte)(52f * a)), BlendMode.Opaque);
        if (fill <= 0f)
        {
            return;
        }
        // The fill's half-width is at least plateHeight, so a tiny progress still shows as a pill.
        // Centring at -halfWidth + filled keeps the left edge fixed; for example, halfWidth 36 and
        // fill 0.5 span -36 to 0.
        float filled = Math.Max(plateHeight, halfWidth * fill);
        canvas.DrawSlice(batch, surfaces.Rounded, -halfWidth + filled, gap, filled, plateHeight, Accent.WithAlpha(alpha), BlendMode.Opaque);
    }

    /// <summary>Tag caption beside the filled badge head: title over an optional muted
    /// detail line. Flips to the far side near the screen edge.</summary>
    private void DrawPromptLabel(
        in WorldCanvas canvas,
        SpriteBatch batch,
        UiFont body,
        in InteractionPromptView view,
        float halfWidth,
        byte alpha,
        int screenWidth,
        int screenHeight)
    {
        // Without a title the whole caption is skipped, even when a detail line exists.
        if (view.Title.Length == 0)
        {
            return;
        }
        UiFont display = _display ?? body;
        UiFont detailFont = _display ?? body;
        const float titleSize = 23f;
        const float detailSize = 15f;
        bool stacked = view.Detail.Length > 0;
        float titleHeight = InkHeight(display, view.Title.AsSpan(), titleSize);
        float detailHeight = stacked ? InkHeight(detailFont, view.Detail.AsSpan(), detailSize) : 0f;
        float gap = stacked ? 7f : 0f;
        // The title, gap and detail block is centred vertically on the badge. For example, heights
        // 17, 7 and 11 give blockTop = -17.5.
        float blockTop = -(titleHeight + gap + detailHeight) * 0.5f;
        float titleWidth = display.MeasureWidth(view.Title.AsSpan(), titleSize);
        float detailWidth = stacked ? detailFont.MeasureWidth(view.Detail.AsSpan(), detailSize) : 0f;

        // The tag sits on the badge's right, or on its left when it would leave the safe area.
        float labelW = Math.Max(titleWidth, detailWidth);
        float labelX = halfWidth + 16f;
        // The Math.Max calls keep a zero or negative screen size from reaching LayoutContext.
        var probeContext = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        float probeX = labelX;
        // Only the tag's right end, at y = 0, is projected and compared with the safe rect's right
        // edge. If projection fails, the tag stays on the right.
        if (canvas.TryProject(probeX + labelW, 0f, out float projectedX, out float _)
            && projectedX > probeContext.SafeRect.Right)
        {
            // The flipped tag mirrors the right-hand layout: it ends 16 units left of the badge
            // edge.
            labelX = -halfWidth - 16f - labelW;
        }
        DrawCanvasWorldLabel(in canvas, batch, display, view.Title,
            labelX, InkTop(display, view.Title.AsSpan(), titleSize, blockTop), titleSize, Text.WithAlpha(alpha));
        if (stacked)
        {
            // The detail line's inked top starts one gap below the title's ink height, within the
            // same centred block.
            float detailY = InkTop(detailFont, view.Detail.AsSpan(), detailSize, blockTop + titleHeight + gap);
            DrawCanvasWorldLabel(
                in canvas, batch, detailFont, view.Detail,
                labelX, detailY, detailSize, Bgra32.FromRgba(214, 223, 231, alpha));
        }
    }

    /// <summary>The badge's text with a soft black shadow offset down and to the right.</summary>
    private static void DrawCanvasWorldLabel(
        in WorldCanvas canvas,
        SpriteBatch batch,
        UiFont font,
        string text,
        float x,
        float y,
        float size,
        Bgra32 colour)
    {
        // The shadow copy uses 42% of the colour's alpha and is offset by 5% and 7% of the text
        // size, so it scales with the font.
        var shadowAlpha = (byte)(colour.A * 0.42f);
        bool stem = font.Kind == FontAtlasKind.StemDarkened;
        canvas.DrawText(batch, font, text.AsSpan(), x + (size * 0.05f), y + (size * 0.07f), size,
            Bgra32.FromRgba(0, 0, 0, shadowAlpha), OutlineOnly(font, (byte)(shadowAlpha * 0.8f), 0.16f), stem);
        canvas.DrawText(batch, font, text.AsSpan(), x, y, size, colour,
            OutlineOnly(font, (byte)(colour.A * 0.72f), 0.15f), stem);
    }

    /// <summary>The badge's text face: black outline only, no colour cutout.</summary>
    private static SdfTextParams OutlineOnly(UiFont font, byte outlineAlpha, float thickness) =>
        SdfTextParams.Plain(font.Atlas.SdfPadding)
            .WithOutline(Bgra32.FromRgba(0, 0, 0, outlineAlpha), thickness);

    /// <summary>The midpoint of the inked bounds of <paramref name="text"/> at
    /// <paramref name="size"/>, as an offset from the line origin.</summary>
    private static float InkCentre(UiFont font, ReadOnlySpan<char> text, float size)
    {
        (float top, float bottom) = Ink(font, text, size);
        // Top and bottom are offsets from the line origin that grow downward, so their mean is the
        // ink's vertical middle.
        return (top + bottom) * 0.5f;
    }

    /// <summary>
    /// The height is clamped at zero. For text without bitmap glyphs, Ink's fallback makes the
    /// height equal the ascent.
    /// </summary>
    private static float InkHeight(UiFont font, ReadOnlySpan<char> text, float size)
    {
        (float top, float bottom) = Ink(font, text, size);
        return MathF.Max(0f, bottom - top);
    }

    /// <summary>The baseline <c>y</c> that puts <paramref name="text"/>'s inked top at
    /// <paramref name="inkTop"/> (both in canvas units).</summary>
    private static float InkTop(UiFont font, ReadOnlySpan<char> text, float size, float inkTop)
    {
        // The result is inkTop minus the glyph top minus the ascent. For example, inkTop -10,
        // glyph top -14 and ascent 18 give -10 + 14 - 18 = -14, the value the call sites pass as y
        // to DrawText.
        float ascent = font.Ascent(size);
        float glyphTop = Ink(font, text, size).top;
        return inkTop - glyphTop - ascent;
    }

    /// <summary>
    /// The scan keeps the highest top and lowest bottom over glyphs that have bitmaps, scaled to
    /// the size, so spaces and other blank glyphs don't stretch the box.
    /// </summary>
    private static (float top, float bottom) Ink(UiFont font, ReadOnlySpan<char> text, float size)
    {
        float scale = font.ScaleFor(size);
        float top = float.PositiveInfinity;
        float bottom = float.NegativeInfinity;
        foreach (char character in text)
        {
            GlyphInfo glyph = font.GetGlyph(character);
            if (!glyph.HasBitmap)
            {
                continue;
            }
            top = MathF.Min(top, glyph.OffsetY * scale);
            bottom = MathF.Max(bottom, (glyph.OffsetY + glyph.Height) * scale);
        }
        // Top stays infinite only when no glyph had a bitmap, including empty text. The fallback
        // then spans from -ascent to the origin.
        return float.IsFinite(top) ? (top, bottom) : (-font.Ascent(size), 0f);
    }

    /// <inheritdoc />
    public void DrawInteractionProgress(
        SpriteBatch batch,
        float progress,
        int screenWidth,
        int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch, nameof(batch));
        // Without a theme, nothing is drawn.
        UiTheme? type = _theme;
        if (type is null)
        {
            return;
        }

        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        var painter = batch.Create(context);
        // The meter width is the smaller of 430 scaled pixels and 52% of the safe width; it is
        // centred horizontally and placed 118 px above the safe bottom.
        float width = MathF.Min(context.Px(430f), context.SafeRect.Width * 0.52f);
        float x = context.SafeRect.X + ((context.SafeRect.Width - width) * 0.5f);
        float y = context.SafeRect.Bottom - context.Px(118f);

        painter.DrawLabel(type.Mono, "INTERACTING".AsSpan(), new UiVec2(x, y), context.Px(11f), Accent, 0.28f);
        // DrawMeter clamps progress, so values outside 0..1 draw an empty or full bar.
        DrawMeter(painter, new UiRect(x, y + context.Px(25f), width, context.Px(6f)), progress, Accent);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A repeated Dispose returns here.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // The fonts and theme are only dropped, while the surfaces and badge are disposed, because
        // this renderer disposes only those two.
        _body = null;
        _display = null;
        _theme = null;
        _surfaces?.Dispose();
        _surfaces = null;
        _badge?.Dispose();
        _badge = null;
    }

    private static void DrawObjectives(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        IReadOnlyList<MissionObjective> objectives)
    {
        MissionObjective? objective = RemasteredHudPresentation.PrimaryObjective(objectives);
        // The method returns only when there is no primary objective and the list is empty. A
        // non-empty list without a primary objective shows the "OBJECTIVES COMPLETE" fallback.
        if (objective is null && objectives.Count == 0)
        {
            return;
        }

        float x = context.SafeRect.X + context.Px(34f);
        float y = context.SafeRect.Y + context.Px(30f);
        float width = MathF.Min(context.Px(470f), context.SafeRect.Width * 0.36f);
        float accentWidth = context.Px(3f);
        float contentX = x + context.Px(18f);
        float tag = context.Px(11f);
        float body = context.Px(22f);
        // Non-empty Text wins. Otherwise TextResource is used, and the fixed string if that is
        // null or there is no objective.
        string display = objective?.Text.Length > 0
            ? objective.Text
            : objective?.TextResource ?? "OBJECTIVES COMPLETE";
        // The wrap width excludes the 18 px indent past the accent bar, so wrapped lines end at
        // the panel width.
        string text = type.Body.WrapText(display, body, width - (contentX - x));
        float gap = context.Px(8f);
        float pad8 = context.Px(8f);
        float tagHeight = type.Mono.LineHeight(tag);
        float height = tagHeight + gap + type.Body.Measure(text.AsSpan(), body).Y + context.Px(6f);

        // The backing starts 8 px above the tag and is 40 px wider than the content. The gradient
        // fades from 55% ink on the left to transparent on the right.
        var rect = new UiRect(x, y - pad8, width + context.Px(40f), height + context.Px(16f));
        Span<UiGradientStop> stops =
        [
            new(0f, UiPalette.InkAt(0.55f)),
            new(1f, UiPalette.InkAt(0)),
        ];
        painter.FillGradient(rect, stops, UiGradientDirection.ToRight, UiBlend.Premultiplied);
        painter.FillRect(new UiRect(x, rect.Y, accentWidth, rect.Height), Accent, UiBlend.Premultiplied);
        painter.DrawLabel(
            type.Mono,
            "MISSION OBJECTIVE".AsSpan(),
            new UiVec2(contentX, y),
            tag,
            Accent,
            0.28f);
        painter.DrawText(
            type.Body,
            text.AsSpan(),
            new UiVec2(contentX, y + tagHeight + gap),
            body,
            Text,
            UiBlend.Premultiplied);
    }

    private static void DrawVitals(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        float health)
    {
        float panelWidth = context.Px(326f);
        float panelHeight = context.Px(74f);
        float x = context.SafeRect.X + context.Px(34f);
        // The panel is anchored to the bottom: its top sits 38 px plus its own height above the
        // safe bottom.
        float y = context.SafeRect.Bottom - context.Px(38f) - panelHeight;
        float value = Math.Clamp(health, 0f, 1f);
        Bgra32 colour = RemasteredHudPresentation.HealthColour(value);

        painter.DrawLabel(type.Mono, "HEALTH".AsSpan(), new UiVec2(x, y), context.Px(11f), Muted, 0.28f);
        float valueSize = context.Px(BoardFooter);
        var valueRect = new UiRect(x, y + context.Px(18f), context.Px(BoardHeader), valueSize * 0.85f);
        // The percent is rounded and padded to two digits: 0.07 shows "07" and 1.0 shows "100".
        painter.DrawLabel(type.Display, $"{(int)MathF.Round(value * 100f):00}".AsSpan(),
            new UiVec2(x, UiRowStyle.CapsCenterY(type.Display, valueSize, valueRect)), valueSize, colour, 0.02f);

        float barX = x + context.Px(BoardHeader);
        float barY = y + context.Px(56f);
        float barWidth = panelWidth - context.Px(BoardHeader);
        DrawMeter(painter, new UiRect(barX, barY, barWidth, context.Px(4f)), value, colour);

        // The bomb's lethal radius as a span of the health bar: a pulsing red run
        // over the part of the bar a blast would take.
        (float spanStart, float spanEnd) = HudBlastRisk.Span(value);
        if (spanEnd > spanStart)
        {
            bool lethal = HudBlastRisk.IsLethal(value);
            // The pulse is driven by elapsed seconds from the system tick count, so it keeps
            // animating without any state.
            float pulse = HudBlastRisk.Pulse(Environment.TickCount64 / 1000.0, lethal);
            painter.FillRect(
                new UiRect(barX + (barWidth * spanStart), barY - context.Px(1f),
                    barWidth * (spanEnd - spanStart), context.Px(6f)),
                BlastRed.WithAlpha((byte)(255f * pulse)), UiBlend.Premultiplied);
            // The non-lethal label shows the span as a percentage loss. For example, 0.30 to 0.55
            // shows "-25".
            string risk = lethal ? "BOMB  ·  LETHAL" : $"BOMB  ·  -{(int)MathF.Round((spanEnd - spanStart) * 100f)}";
            painter.DrawLabel(type.Mono, risk.AsSpan(),
                new UiVec2(barX, y), context.Px(11f), BlastRed.WithAlpha((byte)(140f + (115f * pulse))), 0.28f);
        }
        // Lit segments round up, so any health above zero lights at least one. For example, 0.41
        // lights 5 of 10.
        KitDraw.Segments(painter, new UiVec2(barX, barY + context.Px(9f)),
            (int)MathF.Ceiling(value * 10f), 10, 19.8f, 2f, 4f,
            UiPalette.Fade(colour, 0.7f));
    }

    private static void DrawWeapon(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        in RemasteredHudSnapshot snapshot)
    {
        WeaponType? weapon = snapshot.Weapon;
        if (weapon is null)
        {
            return;
        }

        // Everything hangs from the safe rect's right edge minus 34 px. The name and class column
        // is a 380 px zone whose text stops 26 + 176 px short of that edge, leaving room for the
        // ammo counts.
        float right = context.SafeRect.Right - context.Px(34f);
        float y = context.SafeRect.Bottom - context.Px(118f);

        float zoneW = context.Px(380f);
        float labelRight = right - context.Px(26f);
        float labelLeft = labelRight - context.Px(176f);

        painter.DrawLabel(type.Mono, RemasteredHudPresentation.WeaponClass(weapon).ToUpperInvariant().AsSpan(),
            new UiVec2(right - zoneW, y), context.Px(11f), Muted, 0.28f);
        float weaponSize = context.Px(30f);
        var weaponRect = new UiRect(right - zoneW, y + context.Px(20f),
            labelLeft - (right - zoneW), weaponSize * 0.85f);
        painter.DrawLabel(type.Heading, weapon.DisplayName.ToUpperInvariant().AsSpan(),
            new UiVec2(right - zoneW, UiRowStyle.CapsCenterY(type.Heading, weaponSize, weaponRect)),
            weaponSize, Text, 0.06f);
        painter.FillRect(new UiRect(right - zoneW, y + context.Px(55f), Math.Max(context.Px(42f), labelLeft - (right - zoneW)), context.Px(2f)),
            Accent.WithAlpha(185), UiBlend.Premultiplied);
        string stateLabel = RemasteredHudPresentation.WeaponStateLabel(snapshot.WeaponState);
        // An empty state label hides both the diamond marker and the text.
        if (stateLabel.Length > 0)
        {
            painter.FillDiamond(new UiVec2(right - zoneW + context.Px(3f), y + context.Px(71f)), context.Px(6f), Accent);
            painter.DrawLabel(type.Mono, stateLabel.ToUpperInvariant().AsSpan(),
                new UiVec2(right - zoneW + context.Px(14f), y + context.Px(64f)), context.Px(11f), Accent, 0.18f);
        }

        (string clipText, string reserveText) = RemasteredHudPresentation.AmmoColumns(
            weapon, snapshot.RoundsInClip, snapshot.ReserveAmmo);
        // The columns are laid out right to left: the reserve count is right-aligned to the edge,
        // and the magazine count ends 30 px left of it. A 1 px divider sits midway, 15 px left of
        // the reserve.
        float count = context.Px(48f);
        float reserveWidth = UiPainter.MeasureLabel(type.Display, reserveText.AsSpan(), count, 0.02f);
        float reserveRight = right - reserveWidth;
        float countTop = y + context.Px(18f);
        // The zero x and width don't matter here; this rect is used only to give CapsCenterY a
        // vertical band for the counts.
        var countRect = new UiRect(0f, countTop, 0f, count * 0.85f);
        float label = UiPainter.MeasureLabel(type.Mono, "RESERVE".AsSpan(), context.Px(11f), 0.28f);
        // Each caption is right-aligned to its column using its measured width, including its
        // letter spacing.
        painter.DrawLabel(type.Mono, "RESERVE".AsSpan(), new UiVec2(right - label, y),
            context.Px(11f), Muted, 0.28f);
        painter.DrawLabel(type.Display, reserveText.AsSpan(), new UiVec2(reserveRight, UiRowStyle.CapsCenterY(type.Display, count, countRect)),
            count, Muted, 0.02f);

        float clipWidth = UiPainter.MeasureLabel(type.Display, clipText.AsSpan(), count, 0.02f);
        float clipRight = reserveRight - context.Px(30f);
        float labelWidth = UiPainter.MeasureLabel(type.Mono, "MAG".AsSpan(), context.Px(11f), 0.28f);
        painter.DrawLabel(type.Mono, "MAG".AsSpan(), new UiVec2(clipRight - labelWidth, y),
            context.Px(11f), Accent, 0.28f);
        painter.DrawLabel(type.Display, clipText.AsSpan(), new UiVec2(clipRight - clipWidth, UiRowStyle.CapsCenterY(type.Display, count, countRect)),
            count, Text, 0.02f);
        painter.FillRect(new UiRect(reserveRight - context.Px(15f), countTop + context.Px(4f), context.Px(1f), context.Px(34f)),
            UiPalette.White(0.18f), UiBlend.Premultiplied);
    }

    /// <summary>The reticle as vector quads: four arms around a gap and an accent
    /// centre dot.</summary>
    private static void DrawCrosshair(
        UiPainter painter,
        LayoutContext context,
        WeaponType? weapon,
        bool sniperScoped)
    {
        if (!RemasteredHudPresentation.ShowsCrosshair(weapon, sniperScoped))
        {
            return;
        }

        // The reticle centres on the safe rect. Each arm starts 7 px from the centre, and the
        // thickness is never below one pixel.
        float x = context.SafeRect.X + (context.SafeRect.Width * 0.5f);
        float y = context.SafeRect.Y + (context.SafeRect.Height * 0.5f);
        float gap = context.Px(7f);
        float arm = context.Px(7f);
        float thickness = MathF.Max(1f, context.Px(1.5f));
        Bgra32 white = Text.WithAlpha(220);
        painter.FillRect(new UiRect(x - gap - arm, y - (thickness * 0.5f), arm, thickness), white, UiBlend.Premultiplied);
        painter.FillRect(new UiRect(x + gap, y - (thickness * 0.5f), arm, thickness), white, UiBlend.Premultiplied);
        painter.FillRect(new UiRect(x - (thickness * 0.5f), y - gap - arm, thickness, arm), white, UiBlend.Premultiplied);
        painter.FillRect(new UiRect(x - (thickness * 0.5f), y + gap, thickness, arm), white, UiBlend.Premultiplied);
        painter.FillRect(new UiRect(x - (thickness * 0.5f), y - (thickness * 0.5f), thickness, thickness), Accent, UiBlend.Premultiplied);
    }

    /// <summary>The contextual action prompt: a holo-key <c>E</c> cap and the localized line.</summary>
    private static void DrawInteraction(
        UiPainter painter, LayoutContext context, UiTheme type, string? actionSprite)
    {
        string label = RemasteredHudPresentation.InteractionLabel(actionSprite);
        // An empty label means no card is drawn.
        if (label.Length == 0)
        {
            return;
        }

        // KeyCap builds the key itself; the action label matches its height so the
        // card stays one even line.
        float labelCap = context.Px(16f);
        string action = label.ToUpperInvariant();
        UiVec2 keyMetrics = KitDraw.MeasureKeyCap(context, type, "E", 0f);
        float actionWidth = UiPainter.MeasureLabel(type.Heading, action.AsSpan(), labelCap, 0.16f);
        // The card width is the key cap, a 10 px gap and the action text. It is centred
        // horizontally and placed 47 px below the safe-area centre.
        float cardWidth = keyMetrics.X + context.Px(10f) + actionWidth;
        float cardX = context.SafeRect.X + ((context.SafeRect.Width - cardWidth) * 0.5f);
        float cardY = context.SafeRect.Y + (context.SafeRect.Height * 0.5f) + context.Px(47f);
        UiRect key = KitDraw.KeyCap(painter, type, "E", new UiVec2(cardX, cardY));
        // The label is vertically centred on the rect that KeyCap returns, so the text lines up
        // with the key as drawn.
        painter.DrawLabel(
            type.Heading,
            action.AsSpan(),
            new UiVec2(key.Right + context.Px(10f), UiRowStyle.CapsCenterY(type.Heading, labelCap, key)),
            labelCap,
            Text,
            0.16f);
    }

    private static void DrawMeter(UiPainter painter, UiRect rect, float value, Bgra32 colour)
    {
        // The track is always drawn at 10% white. The fill is clamped, and a zero width skips the
        // second quad.
        painter.FillRect(rect, UiPalette.White(0.10f), UiBlend.Premultiplied);
        float fillWidth = rect.Width * Math.Clamp(value, 0f, 1f);
        if (fillWidth > 0f)
        {
            painter.FillRect(new UiRect(rect.X, rect.Y, fillWidth, rect.Height), colour, UiBlend.Premultiplied);
        }
    }

    /// <summary>
    /// These are colour shorthands, and each getter returns its colour again on every access.
    /// </summary>
    private static Bgra32 BlastRed => Bgra32.FromRgb(255, 72, 48);
    private static Bgra32 Text => UiPalette.Text;
    private static Bgra32 Muted => UiPalette.TextSecondary;
    private static Bgra32 Accent => UiPalette.Accent;
    private static Bgra32 VoteAccent => Bgra32.FromRgb(232, 163, 59);
    private static Bgra32 CardFace => Bgra32.FromRgba(14, 16, 20, 232);
}
