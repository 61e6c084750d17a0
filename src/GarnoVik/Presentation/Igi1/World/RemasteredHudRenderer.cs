/*
 * Draws the remaster's heads-up display in two layers: screen-space panels and a prompt pinned to
 * a point in the world. Screen-space panels (compass strip, objective, health, weapon and ammo,
 * crosshair, centred interaction hint, progress bar) are laid out in a LayoutContext built from
 * the backbuffer size and painted through a UiPainter. The world prompt goes through a WorldCanvas
 * that projects design units around a 3D anchor. Load must succeed first, since it fills the
 * fonts, theme, surfaces and badge that every draw path reads. Draw and DrawInteractionProgress
 * return at once while the theme is null, and DrawInteractionPrompt does so while the body font is
 * null. Dispose clears all of these, and Load afterwards throws ObjectDisposedException.
 */
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Text;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Rhi;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Presentation.Igi1.World;

/// <summary>
/// Draws the shipped remaster's native HUD, using its own fonts and layout.
/// </summary>
internal sealed class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
{
    /// <summary>
    /// Kept for the renderer's lifetime; used in Load to build the typography, surfaces and badge
    /// sprite.
    /// </summary>
    private readonly IGraphicsDevice _device;
    private readonly IGarnoVikLogger _logger;
    /// <summary>
    /// Null until Load succeeds and again after Dispose; IsReady and DrawInteractionPrompt test
    /// this field.
    /// </summary>
    private UiFont? _body;
    /// <summary>
    /// Display face for keycap legends and prompt labels; each use falls back to _body when this is
    /// null.
    /// </summary>
    private UiFont? _display;
    /// <summary>
    /// Gate for Draw and DrawInteractionProgress, which draw nothing while it is null.
    /// </summary>
    private UiTheme? _theme;
    /// <summary>
    /// Owned GPU surfaces (shadow and rounded slices), released in Dispose.
    /// </summary>
    private UiSurfaces? _surfaces;
    private InteractionBadgeSprite? _badge;
    /// <summary>
    /// Set once by Dispose; Load checks it, and a second Dispose returns early.
    /// </summary>
    private bool _disposed;

    public RemasteredHudRenderer(IGraphicsDevice device, IGarnoVikLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _logger = logger;
    }

    /// <summary>
    /// Y of the message panel's top edge, before its background extends up behind the title bar.
    /// </summary>
    public const float MessageTopInsetDesign = 116f;

    /// <summary>
    /// Gives the design constant to callers through the presenter interface.
    /// </summary>
    public float MessageTopInset => MessageTopInsetDesign;

    /// <summary>The HUD needs the interface fonts; without them it draws nothing at all.</summary>
    public bool IsReady => _body is not null;

    /// <summary>Loads the HUD's shipped fonts. Returns whether the HUD can be used.</summary>
    public bool Load()
    {
        // A disposed renderer cannot be reloaded, because Dispose has already released its
        // surfaces and badge.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Without the font directory, Load returns false without touching any field, so IsReady
        // stays false.
        if (!UiFontLibrary.TypographyAvailable)
        {
            _logger.Warning("Hud",
                $"No interface font at {UiFontLibrary.FontsDirectory}; remaster HUD cannot draw.");
            return false;
        }

        // Only I/O and invalid-data errors are turned into a logged false; any other exception
        // propagates to the caller.
        try
        {
            IgiTypography typography = UiFontLibrary.Typography(_device);
            _theme = typography.CreateTheme();
            _body = typography.Body;
            _display = typography.Display;
            _surfaces = _device.Create();
            _badge = InteractionBadgeSprite.Create(_device);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _logger.Warning("Hud", $"Could not load the remaster HUD fonts: {ex.Message}");
            return false;
        }
    }

    /// <param name="batch">SDF text batch for the current frame.</param>
    /// <param name="snapshot">Immutable HUD inputs for this frame.</param>
    /// <param name="screenWidth">Backbuffer width in pixels.</param>
    /// <param name="screenHeight">Backbuffer height in pixels.</param>
    public void Draw(SpriteBatch batch, in RemasteredHudSnapshot snapshot, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Load either failed or was never called, so there is no theme to lay out with.
        if (_theme is null)
        {
            // Load() came back false; nothing to draw with.
            return;
        }

        // Clamping to at least 1 keeps the layout usable when the window reports a zero size, for
        // example while minimised.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        // The calls below run in painting order, so later elements draw over earlier ones where
        // they overlap.
        HudCompassStrip.Draw(painter, context, _theme, snapshot.HeadingRadians);
        DrawObjectives(painter, context, _theme, snapshot.Objectives);
        DrawVitals(painter, context, _theme, snapshot.HealthFraction);
        DrawWeapon(painter, context, _theme, in snapshot);
        DrawCrosshair(painter, context, snapshot.Weapon, snapshot.SniperScoped);
        // When the world-pinned prompt is showing, the centred screen hint is skipped so the same
        // action is not offered twice.
        if (!snapshot.WorldInteractionPrompt)
        {
            DrawInteraction(painter, context, _theme, snapshot.ActionSprite);
        }
    }

    // ------------------------------------------------------------------
    // World-anchored prompt
    // ------------------------------------------------------------------

    public const float BadgeRadiusDesign = 21f;

    /// <summary>World metres per design-space point at full prominence.</summary>
    public const float MetresPerUnit = 0.0019f;

    /// <summary>
    /// Paints the floating interaction prompt: a world-pinned keycap badge with the action label and,
    /// for timed prompts, a progress ring or bar. Callers pass the scene's own eye and projection
    /// parameters.
    /// </summary>
    public void DrawInteractionPrompt(
        SpriteBatch batch,
        in InteractionPromptView view,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        UiFont? body = _body;
        // A zero or negative opacity means the prompt is fully faded out, so no work is done.
        if (body is null || view.Opacity <= 0f)
        {
            return;
        }

        // The prompt stays readable in the world at every distance; the pop brings it forward.
        float scale = 0.62f + (0.38f * Math.Clamp(view.Pop, 0f, 1.15f));
        var canvas = new WorldCanvas(
            view.AnchorMetres,
            in eye,
            horizontalTangent,
            aspectRatio,
            screenWidth,
            screenHeight,
            MetresPerUnit * scale);

        // Opacity maps to an 8-bit alpha by truncation: for example, 0.5 gives 127.5, which
        // becomes 127.
        byte a = (byte)(255f * Math.Clamp(view.Opacity, 0f, 1f));
        const float radius = BadgeRadiusDesign;
        const float ring = 2.4f;
        // A two-character binding widens into a capsule around its own label.
        bool wide = InteractionPromptPresentation.IsWideBadge(view.KeyLabel);
        // Two-character legends use the smaller 17-point size so both characters fit the capsule.
        float key = wide ? 17f : 22f;
        // Keycap legends use the display face even while the prompt phrase remains body copy.
        UiFont keyFace = _display ?? body;
        float keyWidth = keyFace.MeasureWidth(view.KeyLabel.AsSpan(), key);
        // A wide badge grows to half the legend width plus 0.8 of the radius, but never below the
        // round radius. For example, a 20-unit legend gives 10 + 16.8 = 26.8; a single key keeps
        // 21.
        float halfWidth = wide ? MathF.Max(radius, (keyWidth * 0.5f) + (radius * 0.8f)) : radius;

        // Drawn in this order so the shadow sits under the progress track, which sits under the
        // badge, which sits under the legend. The shadow extends 2.4 × 2.6 = 6.24 units past the
        // badge on every side.
        DrawCanvasShadow(in canvas, batch, halfWidth, radius, ring * 2.6f, a);
        DrawCanvasProgress(in canvas, batch, halfWidth, radius, ring, wide, view.Progress, a);
        _badge?.Draw(
            ref canvas,
            batch,
            0f,
            0f,
            halfWidth,
            radius,
            Bgra32.FromRgba(255, 255, 255, a));

        // Key glyph: near-white with a hairline of its own, like a machined legend.
        canvas.DrawText(
            batch,
            keyFace,
            view.KeyLabel.AsSpan(),
            -keyWidth * 0.5f,
            -InkCentre(keyFace, view.KeyLabel.AsSpan(), key) - keyFace.Ascent(key),
            key,
            Text.WithAlpha(a),
            OutlineOnly(keyFace, 120, 0.10f),
            outline: keyFace.Kind == FontAtlasKind.Density);

        DrawPromptLabel(in canvas, batch, body, in view, halfWidth, a, screenWidth, screenHeight);
    }

    /// <summary>
    /// Dark halo behind the badge: a shadow slice centred on the anchor with the same half extents
    /// as the badge plus the spread. At full alpha its own alpha is 118, and it scales down with
    /// the prompt's opacity.
    /// </summary>
    private void DrawCanvasShadow(
        in WorldCanvas canvas,
        SpriteBatch batch,
        float halfWidth,
        float radius,
        float spread,
        byte alpha)
    {
        if (_surfaces is null)
        {
            return;
        }

        canvas.DrawSlice(
            batch,
            _surfaces.Shadow,
            0f,
            0f,
            halfWidth + spread,
            radius + spread,
            Bgra32.FromRgba(0, 0, 0, (byte)(118f * alpha / 255f)),
            BlendMode.Alpha);
    }

    /// <summary>
    /// Draws the optional timed-action indicator: a ring around a round badge, or a bar under a
    /// wide capsule. Nothing is drawn when progress is null or the surfaces are missing.
    /// </summary>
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
        if (progress is not { } value || _surfaces is null)
        {
            return;
        }

        float fraction = Math.Clamp(value, 0f, 1f);
        // Stroke thickness is 1.3 times the ring width but at least 1.8 units; with ring 2.4 that
        // is 3.12.
        float bar = MathF.Max(1.8f, ring * 1.3f);
        float a01 = alpha / 255f;

        if (!wide)
        {
            // With radius 21 and ring 2.4, track = 22.89 + 1.2 = 24.09 and outer = 27.21. The arc
            // is then centred at radius 25.65, midway between them.
            float track = radius * 1.09f + (ring * 0.5f);
            float outer = track + bar;
            // The track's own tone plus its sunken shadow: progress reads as an object, never ink.
            canvas.DrawSlice(
                batch,
                _surfaces.Rounded,
                0f,
                0f,
                outer + 1f,
                outer + 1f,
                Bgra32.FromRgba(0, 0, 0, (byte)(104f * a01)),
                BlendMode.Alpha);
            // The faint track disc is always drawn, even at zero progress, so the ring shows
            // before any time has passed.
            canvas.DrawSlice(
                batch,
                _surfaces.Rounded,
                0f,
                0f,
                outer,
                outer,
                Text.WithAlpha((byte)(42f * a01)),
                BlendMode.Alpha);
            // At zero progress there is no arc to draw, so the method stops after the track.
            if (fraction <= 0f)
            {
                return;
            }

            float ringRadius = (track + outer) * 0.5f;
            float sweep = MathF.Tau * fraction;
            // The arc starts at -π/2, so its start point is (0, -ringRadius), which is exactly
            // where the first cap dot is placed.
            canvas.DrawArc(batch, ringRadius, bar, -MathF.PI * 0.5f, sweep, Accent.WithAlpha(alpha));
            // The arc's rounded ends: a small rounded dot in the stroke's own colour at each end.
            canvas.DrawSlice(
                batch,
                _surfaces.Rounded,
                0f,
                -ringRadius,
                bar * 0.5f,
                bar * 0.5f,
                Accent.WithAlpha(alpha),
                BlendMode.Alpha);
            // The end cap sits at angle sweep - π/2. For example, fraction 0.25 gives a sweep of
            // π/2 and puts the dot at (ringRadius, 0).
            canvas.DrawSlice(
                batch,
                _surfaces.Rounded,
                MathF.Cos(sweep - (MathF.PI * 0.5f)) * ringRadius,
                MathF.Sin(sweep - (MathF.PI * 0.5f)) * ringRadius,
                bar * 0.5f,
                bar * 0.5f,
                Accent.WithAlpha(alpha),
                BlendMode.Alpha);
            return;
        }

        // With bar 3.12, gap is 2.34 and the bar row centre is 21 + 6.72 + 2.34 = 30.06 units
        // below the anchor.
        float gap = bar * 0.75f;
        float y = radius + (ring * 2.8f) + gap;
        canvas.DrawSlice(
            batch,
            _surfaces.Rounded,
            0f,
            y,
            halfWidth + 1f,
            gap + 1f,
            Bgra32.FromRgba(0, 0, 0, (byte)(165f * a01)),
            BlendMode.Alpha);
        // The inner track is inset by 0.35 of the gap horizontally and is 0.65 of it tall, so the
        // dark slice above shows as a rim around it.
        canvas.DrawSlice(
            batch,
            _surfaces.Rounded,
            0f,
            y,
            halfWidth - (gap * 0.35f),
            gap * 0.65f,
            Text.WithAlpha((byte)(52f * a01)),
            BlendMode.Alpha);
        if (fraction <= 0f)
        {
            return;
        }

        // The fill is centred at -halfWidth + barWidth with half-width barWidth, so its left edge
        // stays fixed at -halfWidth. With halfWidth 26.8 and fraction 0.5, it spans -26.8 to 0.
        // The gap minimum keeps a small fraction at least as long as it is tall.
        float barWidth = MathF.Max(gap, halfWidth * fraction);
        canvas.DrawSlice(
            batch,
            _surfaces.Rounded,
            -halfWidth + barWidth,
            y,
            barWidth,
            gap,
            Accent.WithAlpha(alpha),
            BlendMode.Alpha);
    }

    /// <summary>
    /// Lays out the title and optional detail lines as one block, vertically centred on the anchor
    /// line and placed beside the badge.
    /// </summary>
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
        // Without a title no label is drawn, even if a detail string is present.
        if (view.Title.Length == 0)
        {
            return;
        }

        UiFont display = _display ?? body;
        UiFont detail = _display ?? body;
        const float titleSize = 23f;
        const float detailSize = 15f;
        bool twoLines = view.Detail.Length > 0;
        float titleHeight = InkHeight(display, view.Title.AsSpan(), titleSize);
        float detailHeight = twoLines ? InkHeight(detail, view.Detail.AsSpan(), detailSize) : 0f;
        float blockGap = twoLines ? 7f : 0f;
        // The block's ink height is centred on zero. For example, title 16, gap 7 and detail 10
        // give blockTop -16.5, and the detail ink starts at -16.5 + 16 + 7 = 6.5.
        float blockTop = -((titleHeight + blockGap + detailHeight) * 0.5f);
        float titleWidth = display.MeasureWidth(view.Title.AsSpan(), titleSize);
        float detailWidth = twoLines ? detail.MeasureWidth(view.Detail.AsSpan(), detailSize) : 0f;
        float widest = MathF.Max(titleWidth, detailWidth);

        // The label defaults to the object's right, but when that edge would leave the safe
        // area the whole block mirrors about the anchor to its left, at the same padded inset.
        // The test is the block's own line width, so a window resize needs no retuning. The
        // icon itself stays centred on the pinned anchor.
        const float sideGap = 16f;
        // The label begins 16 units beyond the badge's half-width, so it clears both round badges
        // and wide capsules.
        float rightX = halfWidth + sideGap;
        float titleX = rightX;
        var sharedLayout = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        // If the projection fails, the label keeps its default right-hand side. Mirroring sets
        // titleX so the block's right edge ends rightX units left of the anchor.
        if (canvas.TryProject(rightX + widest, 0f, out float edgeX, out _)
            && edgeX > sharedLayout.SafeRect.Right)
        {
            titleX = -rightX - widest;
        }

        DrawCanvasWorldLabel(
            in canvas,
            batch,
            display,
            view.Title,
            titleX,
            InkTop(display, view.Title.AsSpan(), titleSize, blockTop),
            titleSize,
            Text.WithAlpha(alpha));
        // The detail line reuses titleX, so both lines share the same left edge on either side.
        if (twoLines)
        {
            DrawCanvasWorldLabel(
                in canvas,
                batch,
                detail,
                view.Detail,
                titleX,
                InkTop(detail, view.Detail.AsSpan(), detailSize, blockTop + titleHeight + blockGap),
                detailSize,
                Bgra32.FromRgba(214, 223, 231, alpha));
        }
    }

    /// <summary>
    /// A shadowed billboard label: a dark ink under the text and a glyph-outline halo around it, so
    /// it reads against bright sky and dark shadow alike.
    /// </summary>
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
        // The shadow pass uses 42% of the text alpha: 107 at full opacity. Its outline is 80% of
        // that, which is 85.
        byte shadow = (byte)(colour.A * 0.42f);
        bool density = font.Kind == FontAtlasKind.Density;
        // The shadow copy is offset down and right in proportion to the size: 1.15 and 1.61 units
        // at 23 points.
        canvas.DrawText(
            batch,
            font,
            text.AsSpan(),
            x + (size * 0.05f),
            y + (size * 0.07f),
            size,
            Bgra32.FromRgba(0, 0, 0, shadow),
            OutlineOnly(font, (byte)(shadow * 0.8f), 0.16f),
            outline: density);
        // The text pass is drawn second so it lands on top of its shadow. Outlines are only turned
        // on for density-kind atlases.
        canvas.DrawText(
            batch,
            font,
            text.AsSpan(),
            x,
            y,
            size,
            colour,
            OutlineOnly(font, (byte)(colour.A * 0.72f), 0.15f),
            outline: density);
    }

    /// <summary>Plain SDF text with a black outline of the given alpha and thickness.</summary>
    private static SdfTextParams OutlineOnly(UiFont font, byte outlineAlpha, float thickness) =>
        SdfTextParams.Plain(font.Atlas.SdfPadding).WithOutline(Bgra32.FromRgba(0, 0, 0, outlineAlpha), thickness);

    /// <summary>
    /// Block metrics for centring: ink centre line, ink-to-box-top distance, and vertical extent. The
    /// design face's ascent leaves internal leading below round capitals, so an em-box anchor sits
    /// visibly above the block - and by a different amount for each legend in it.
    /// </summary>
    private static float InkCentre(UiFont font, ReadOnlySpan<char> text, float size)
    {
        (float top, float bottom) = Ink(font, text, size);
        // The midpoint of the ink's top and bottom, measured from the baseline in the font's
        // glyph-offset convention.
        return (top + bottom) * 0.5f;
    }

    private static float InkHeight(UiFont font, ReadOnlySpan<char> text, float size)
    {
        (float top, float bottom) = Ink(font, text, size);
        // Clamped at zero; for text with no drawable glyphs the fallback extent gives the font's
        // ascent.
        return MathF.Max(0f, bottom - top);
    }

    private static float InkTop(UiFont font, ReadOnlySpan<char> text, float size, float inkTop)
    {
        float inkTopOffset = Ink(font, text, size).Top;
        // The code treats the y given to DrawText as the box top, with the baseline one ascent
        // below it. Subtracting the ink offset and the ascent makes the visible glyph tops land on
        // inkTop.
        return inkTop - inkTopOffset - font.Ascent(size);
    }

    /// <summary>
    /// Scans every glyph that has a bitmap and keeps the smallest scaled top offset and the largest
    /// scaled bottom. Glyphs without bitmaps, such as spaces, are skipped.
    /// </summary>
    private static (float Top, float Bottom) Ink(UiFont font, ReadOnlySpan<char> text, float size)
    {
        float scale = font.ScaleFor(size);
        float top = float.PositiveInfinity;
        float bottom = float.NegativeInfinity;
        foreach (char ch in text)
        {
            GlyphInfo glyph = font.GetGlyph(ch);
            if (!glyph.HasBitmap)
            {
                continue;
            }

            top = MathF.Min(top, glyph.OffsetY * scale);
            bottom = MathF.Max(bottom, (glyph.OffsetY + glyph.Height) * scale);
        }

        // If no glyph had a bitmap (empty or all-blank text), the ink falls back to the span from
        // -ascent to the baseline.
        return float.IsFinite(top) ? (top, bottom) : (-font.Ascent(size), 0f);
    }

    /// <summary>
    /// The interaction-progress bar, centred near the bottom of the safe area: a thin white
    /// track with an accent fill, under a small "INTERACTING" caption.
    /// </summary>
    public void DrawInteractionProgress(SpriteBatch batch, float progress, int screenWidth, int screenHeight)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (_theme is null)
        {
            return;
        }

        // Uses the same clamped layout as Draw, so the bar follows the same safe area.
        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        UiPainter painter = batch.Create(context);
        // The bar is 430 design units wide, but never more than 52% of the safe width, and is
        // centred horizontally.
        float width = MathF.Min(context.Px(430f), context.SafeRect.Width * 0.52f);
        float left = context.SafeRect.X + ((context.SafeRect.Width - width) * 0.5f);
        float barY = context.SafeRect.Bottom - context.Px(118f);
        painter.DrawLabel(
            _theme.Mono,
            "INTERACTING".AsSpan(),
            new UiVec2(left, barY),
            context.Px(11f),
            Accent,
            letterSpacing: 0.28f);
        // The meter sits 25 units below the caption's top and is 6 units tall; DrawMeter clamps
        // progress to [0, 1].
        DrawMeter(painter, new UiRect(left, barY + context.Px(25f), width, context.Px(6f)), progress, Accent);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Clearing the fonts and theme makes IsReady false and turns every later draw call into an
        // early return.
        _body = null;
        _display = null;
        _theme = null;
        _surfaces?.Dispose();
        _surfaces = null;
        _badge?.Dispose();
        _badge = null;
    }

    /// <summary>
    /// Draws the top-left objective card: an accent rail, a caption, and wrapped objective text
    /// over a gradient that fades out to the right.
    /// </summary>
    private static void DrawObjectives(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        IReadOnlyList<MissionObjective> objectives)
    {
        MissionObjective? selected = RemasteredHudPresentation.PrimaryObjective(objectives);
        // Nothing is drawn only when there are no objectives at all. With objectives listed but
        // none selected, the card shows the completion text.
        if (selected is null && objectives.Count == 0)
        {
            return;
        }

        float left = context.SafeRect.X + context.Px(34f);
        float top = context.SafeRect.Y + context.Px(30f);
        float width = MathF.Min(context.Px(470f), context.SafeRect.Width * 0.36f);
        float rail = context.Px(3f);
        float textX = left + context.Px(18f);
        float label = context.Px(11f);
        float body = context.Px(22f);
        // Uses the selected objective's Text when it is non-empty, otherwise its TextResource. A
        // null selection, or a null resource, gives "OBJECTIVES COMPLETE".
        string text = selected?.Text.Length > 0 ? selected.Text : selected?.TextResource ?? "OBJECTIVES COMPLETE";
        // Wraps to the card width minus the text indent, so the body never runs past the card's
        // right edge.
        string lines = type.Body.WrapText(text, body, width - (textX - left));
        float labelHeight = type.Mono.LineHeight(label);
        // Card height is caption line height + 8 + wrapped text height + 6. The surface then adds
        // 8 units above and below, and 40 to the width.
        float height = labelHeight + context.Px(8f) + type.Body.Measure(lines.AsSpan(), body).Y + context.Px(6f);
        var surface = new UiRect(left, top - context.Px(8f), width + context.Px(40f), height + context.Px(16f));
        Span<UiGradientStop> fade =
        [
            new UiGradientStop(0f, UiPalette.InkAt(0.55f)),
            new UiGradientStop(1f, UiPalette.InkAt(0f)),
        ];
        painter.FillGradient(surface, fade, UiGradientDirection.Right);
        painter.FillRect(new UiRect(left, surface.Y, rail, surface.Height), Accent);
        painter.DrawLabel(
            type.Mono,
            "MISSION OBJECTIVE".AsSpan(),
            new UiVec2(textX, top),
            label,
            Accent,
            letterSpacing: 0.28f);
        painter.DrawText(
            type.Body,
            lines.AsSpan(),
            new UiVec2(textX, top + labelHeight + context.Px(8f)),
            body,
            Text);
    }

    /// <summary>
    /// Draws the bottom-left health block: a caption, a large two-digit percentage, a value meter
    /// and a ten-pip row, all in the colour chosen for the clamped value.
    /// </summary>
    private static void DrawVitals(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        float health)
    {
        float panelWidth = context.Px(326f);
        float panelHeight = context.Px(74f);
        float left = context.SafeRect.X + context.Px(34f);
        float top = context.SafeRect.Bottom - context.Px(38f) - panelHeight;
        float value = Math.Clamp(health, 0f, 1f);
        Bgra32 colour = RemasteredHudPresentation.HealthColour(value);

        painter.DrawLabel(
            type.Mono,
            "HEALTH".AsSpan(),
            new UiVec2(left, top),
            context.Px(11f),
            Muted,
            letterSpacing: 0.28f);

        float scoreSize = context.Px(52f);
        var scoreRect = new UiRect(left, top + context.Px(18f), context.Px(92f), scoreSize * 0.85f);
        // The "00" format pads to two digits: 0.07 shows "07" and full health shows "100".
        painter.DrawLabel(
            type.Display,
            $"{(int)MathF.Round(value * 100f):00}".AsSpan(),
            new UiVec2(left, UiRowStyle.CapsCenterY(type.Display, scoreSize, scoreRect)),
            scoreSize,
            colour,
            letterSpacing: 0.02f);

        // The meter and the pip row sit to the score's right.
        float x0 = left + context.Px(92f);
        float meterY = top + context.Px(56f);
        float meterWidth = panelWidth - context.Px(92f);
        DrawMeter(painter, new UiRect(x0, meterY, meterWidth, context.Px(4f)), value, colour);

        float pipWidth = 19.8f;
        float pipGap = 2f;
        float pipHeight = 4f;
        // Pips round up, so any health above zero lights at least one: 0.01 gives 1 and 0.5 gives
        // 5.
        int filled = (int)MathF.Ceiling(value * 10f);
        KitDraw.Segments(
            painter,
            new UiVec2(x0, meterY + context.Px(9f)),
            filled,
            10,
            pipWidth,
            pipGap,
            pipHeight,
            UiPalette.Fade(colour, 0.7f));
    }

    /// <summary>
    /// Draws the bottom-right weapon panel: class caption, name with an underline, optional state,
    /// and the clip and reserve counts. Nothing is drawn when no weapon is held.
    /// </summary>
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

        float right = context.SafeRect.Right - context.Px(34f);
        float bottom = context.SafeRect.Bottom - context.Px(118f);
        float panelLeft = right - context.Px(380f);
        // The name column ends short of the ammo counters on the right.
        float gutter = context.Px(26f);
        float ammoWidth = context.Px(176f);
        // The name column runs from the panel's left to 202 units short of its right edge, leaving
        // room for the ammo counters.
        float nameRight = right - ammoWidth - gutter;
        float nameSize = context.Px(30f);
        var line1 = $"{RemasteredHudPresentation.WeaponClass(weapon).ToUpperInvariant()}".AsSpan();
        var labelSize = (float)context.Px(11f);
        painter.DrawLabel(
            type.Mono,
            line1,
            new UiVec2(panelLeft, bottom),
            labelSize,
            Muted,
            letterSpacing: 0.28f);
        var textRect = new UiRect(panelLeft, bottom + context.Px(20f), nameRight - panelLeft, nameSize * 0.85f);
        painter.DrawLabel(
            type.Heading,
            weapon.DisplayName.ToUpperInvariant().AsSpan(),
            new UiVec2(panelLeft, UiRowStyle.CapsCenterY(type.Heading, nameSize, textRect)),
            nameSize,
            Text,
            letterSpacing: 0.06f);
        // Underline under the name, a two-pixel accent rule.
        painter.FillRect(
            new UiRect(panelLeft, bottom + context.Px(55f), Math.Max(context.Px(42f), nameRight - panelLeft), context.Px(2f)),
            Accent.WithAlpha(185));

        // Weapon state, marked with an accent diamond under the name.
        string state = RemasteredHudPresentation.WeaponStateLabel(snapshot.WeaponState);
        // An empty state label draws neither the diamond nor the text.
        if (state.Length > 0)
        {
            painter.FillDiamond(
                new UiVec2(panelLeft + context.Px(3f), bottom + context.Px(71f)),
                context.Px(6f),
                Accent);
            painter.DrawLabel(
                type.Mono,
                state.ToUpperInvariant().AsSpan(),
                new UiVec2(panelLeft + context.Px(14f), bottom + context.Px(64f)),
                labelSize,
                Accent,
                letterSpacing: 0.18f);
        }

        // Ammo: the rounds in the clip beside the reserve.
        (string current, string reserve) = RemasteredHudPresentation.AmmoColumns(
            weapon,
            snapshot.RoundsInClip,
            snapshot.ReserveAmmo);

        float numberSize = context.Px(48f);
        // The reserve column sits at the weapon panel's own right edge and aligns to that
        // edge; the active count grows away from it, toward the divider.
        float reserveWidth = UiPainter.MeasureLabel(type.Display, reserve.AsSpan(), numberSize, 0.02f);
        // The reserve number is right-aligned to the panel edge by measuring it with the same
        // letter spacing it is drawn with.
        float reserveLeft = right - reserveWidth;
        float rowsTop = bottom + context.Px(18f);
        // The rect has zero x and width; it is used only to give CapsCenterY the row's top and
        // height.
        var ammoRect = new UiRect(0f, rowsTop, 0f, numberSize * 0.85f);
        // Each caption is right-aligned over its column by measuring it first; countColumn is then
        // reused for the MAG caption.
        float countColumn = UiPainter.MeasureLabel(type.Mono, "RESERVE".AsSpan(), labelSize, 0.28f);
        painter.DrawLabel(
            type.Mono,
            "RESERVE".AsSpan(),
            new UiVec2(right - countColumn, bottom),
            labelSize,
            Muted,
            letterSpacing: 0.28f);
        painter.DrawLabel(
            type.Display,
            reserve.AsSpan(),
            new UiVec2(reserveLeft, UiRowStyle.CapsCenterY(type.Display, numberSize, ammoRect)),
            numberSize,
            Muted,
            letterSpacing: 0.02f);
        float activeWidth = UiPainter.MeasureLabel(type.Display, current.AsSpan(), numberSize, 0.02f);
        // The clip count ends 30 units left of the reserve column, and the hairline below is
        // placed halfway into that gap.
        float activeRight = reserveLeft - context.Px(30f);
        countColumn = UiPainter.MeasureLabel(type.Mono, "MAG".AsSpan(), labelSize, 0.28f);
        painter.DrawLabel(
            type.Mono,
            "MAG".AsSpan(),
            new UiVec2(activeRight - countColumn, bottom),
            labelSize,
            Accent,
            letterSpacing: 0.28f);
        painter.DrawLabel(
            type.Display,
            current.AsSpan(),
            new UiVec2(activeRight - activeWidth, UiRowStyle.CapsCenterY(type.Display, numberSize, ammoRect)),
            numberSize,
            Text,
            letterSpacing: 0.02f);
        // One hairline between the clip and reserve counts.
        painter.FillRect(
            new UiRect(reserveLeft - context.Px(15f), rowsTop + context.Px(4f), context.Px(1f), context.Px(34f)),
            UiPalette.White(0.18f));
    }

    private static void DrawCrosshair(
        UiPainter painter,
        LayoutContext context,
        WeaponType? weapon,
        bool sniperScoped)
    {
        // The presentation rules decide visibility from the weapon and the scope state; when they
        // say no, no ticks are drawn.
        if (!RemasteredHudPresentation.ShowsCrosshair(weapon, sniperScoped))
        {
            return;
        }

        float cx = context.SafeRect.X + (context.SafeRect.Width * 0.5f);
        float cy = context.SafeRect.Y + (context.SafeRect.Height * 0.5f);
        float gap = context.Px(7f);
        float length = context.Px(7f);
        // Stroke is at least one pixel, so the ticks do not vanish at small scales.
        float stroke = MathF.Max(1f, context.Px(1.5f));
        Bgra32 tick = Text.WithAlpha(220);
        // Four ticks, each 7 units long, start 7 units from the centre on the left, right, top and
        // bottom. An accent square of stroke size marks the centre.
        painter.FillRect(new UiRect(cx - gap - length, cy - (stroke * 0.5f), length, stroke), tick);
        painter.FillRect(new UiRect(cx + gap, cy - (stroke * 0.5f), length, stroke), tick);
        painter.FillRect(new UiRect(cx - (stroke * 0.5f), cy - gap - length, stroke, length), tick);
        painter.FillRect(new UiRect(cx - (stroke * 0.5f), cy + gap, stroke, length), tick);
        painter.FillRect(new UiRect(cx - (stroke * 0.5f), cy - (stroke * 0.5f), stroke, stroke), Accent);
    }

    private static void DrawInteraction(
        UiPainter painter,
        LayoutContext context,
        UiTheme type,
        string actionSprite)
    {
        // An action sprite with no label gives an empty verb, and nothing is drawn.
        string verb = RemasteredHudPresentation.InteractionLabel(actionSprite);
        if (verb.Length == 0)
        {
            return;
        }

        float labelSize = context.Px(16f);
        string label = verb.ToUpperInvariant();
        UiVec2 capSize = KitDraw.MeasureKeyCap(context, type, "E", 11f);
        float labelWidth = UiPainter.MeasureLabel(type.Heading, label.AsSpan(), labelSize, letterSpacing: 0.16f);
        // The keycap, a 10-unit gap and the label are measured as one group so the whole group can
        // be centred horizontally.
        float groupWidth = capSize.X + context.Px(10f) + labelWidth;
        float left = context.SafeRect.X + ((context.SafeRect.Width - groupWidth) * 0.5f);
        // The hint sits 47 units below the safe area's vertical centre, under the crosshair.
        float top = context.SafeRect.Y + (context.SafeRect.Height * 0.5f) + context.Px(47f);
        UiRect cap = KitDraw.KeyCap(painter, type, "E", new UiVec2(left, top), KeyCapStyle.Minimal, elementHeight: 11f);
        // The label is vertically centred on the drawn keycap's rect, not on the measured size.
        painter.DrawLabel(
            type.Heading,
            label.AsSpan(),
            new UiVec2(cap.Right + context.Px(10f), UiRowStyle.CapsCenterY(type.Heading, labelSize, cap)),
            labelSize,
            Text,
            letterSpacing: 0.16f);
    }

    /// <summary>Thin value rail: a faint white track with a solid fill over it.</summary>
    private static void DrawMeter(UiPainter painter, UiRect rect, float value, Bgra32 colour)
    {
        painter.FillRect(rect, UiPalette.White(0.10f));
        // Value is clamped to [0, 1]; the fill is skipped at zero so no zero-width rect is drawn.
        float width = rect.Width * Math.Clamp(value, 0f, 1f);
        if (width > 0f)
        {
            painter.FillRect(new UiRect(rect.X, rect.Y, width, rect.Height), colour);
        }
    }

    private static Bgra32 BadgeFace => Bgra32.FromRgb(13, 16, 21);
    private static Bgra32 Text => UiPalette.Text;
    private static Bgra32 Muted => UiPalette.TextSecondary;

    /// <summary>Remaster health/action accent: <see cref="UiPalette.Accent"/>, the one amber the UI shares.</summary>
    private static Bgra32 Accent => UiPalette.Accent;

    /// <summary>Green zone signal: <see cref="UiPalette.Success"/>, the one green the UI shares.</summary>
    private static Bgra32 Signal => UiPalette.Success;

    /// <summary>
    /// Interface members forward to the public methods, so both entry points run the same
    /// early-return checks.
    /// </summary>
    void IRemasteredHudPresenter.Draw(SpriteBatch batch, in RemasteredHudSnapshot snapshot, int screenWidth, int screenHeight) =>
        Draw(batch, in snapshot, screenWidth, screenHeight);

    void IRemasteredHudPresenter.DrawInteractionPrompt(
        SpriteBatch batch,
        in InteractionPromptView view,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int screenWidth,
        int screenHeight) => DrawInteractionPrompt(batch, in view, in eye, horizontalTangent, aspectRatio, screenWidth, screenHeight);
}
