/*
 * Paints the HUD's overlay cards and holds the renderer's setup and per-frame draw path: the
 * spectate caption, the net graph plate, the combat damage arcs, report and hit marker, the
 * controls hint, and the full controls board. Each draw method builds a LayoutContext from the
 * screen size, clamped to at least one pixel each way, and wraps the caller's SpriteBatch in a
 * painter. A local Dy turns design units into pixels through context.Px. Load must succeed before
 * text can be drawn: until it sets _theme, every method that draws text returns early or skips its
 * text. DrawCombat's arcs and marker do not need the theme and draw regardless. Draw paints the
 * per-frame HUD in a fixed call order into a batch whose Begin and End the caller owns.
 */
using System.Globalization;
using System.Numerics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Presentation.Text;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using InteractionBadgeSprite = FentaTec.Presentation.Rendering.InteractionBadgeSprite;


namespace FentaTec.Presentation.Igi1.World;
/// <summary>
/// The remaster HUD, painted through the shared UI toolkit rather than the
/// original-atlas blits. It reads the same <see cref="RemasteredHudSnapshot"/> the legacy
/// HUD reads, so the player view loop is untouched.
/// </summary>
internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable {
    // Key caps: a faint white face under a brighter edge.
    private static FentaTec.Core.Graphics.Bgra32 CapFace { get; } = FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 18);

    private static FentaTec.Core.Graphics.Bgra32 CapEdge { get; } = FentaTec.Core.Graphics.Bgra32.FromRgba(255, 255, 255, 70);
    /// <summary>
    /// Centres a two-line card near the bottom of the safe area; its caption and hint both switch
    /// on watched.Killer.
    /// </summary>
    public void DrawSpectating(FentaTec.Rendering.SpriteBatch batch, FentaTec.Game.Multiplayer.Modes.SpectateTarget watched, int screenWidth, int screenHeight) {
        System.ArgumentNullException.ThrowIfNull(batch);

        if (_theme is not { } theme) {
            return;
        }

        var context = new FentaTec.UI.Layout.LayoutContext(System.Math.Max(1, screenWidth), System.Math.Max(1, screenHeight), null);
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);
        FentaTec.UI.Layout.UiRect safe = context.SafeRect;
        float centre = safe.X + safe.Width * 0.5f;

        // For a killer the distance is formatted with the invariant culture and rounded to whole
        // metres, so a Metres of 37.6 gives "KILLED BY  NAME  ·  38 M".
        string caption = !watched.Killer
            ? "SPECTATING  " + watched.Name.ToUpperInvariant()
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"KILLED BY  {watched.Name.ToUpperInvariant()}  ·  {watched.Metres:0} M");
        string hint = watched.Killer ? "FIRE: WATCH YOUR SIDE" : "FIRE: NEXT PLAYER";
        float captionSize = Dy(22), hintSize = Dy(12);
        // The card is sized to the wider of the two labels. Each label is measured with the same
        // size and letter spacing used when it is drawn, so the sizing and the centring agree.
        float width = System.Math.Max(UiPainter.MeasureLabel(theme.Heading, caption.AsSpan(), captionSize, 0.08f), UiPainter.MeasureLabel(theme.Mono, hint.AsSpan(), hintSize, 0.14f));
        // The card starts Dy(22) left of the wider label and adds Dy(TeamBar) to its width. Its
        // top sits Dy(MatchCardHeight) above the safe bottom.
        var card = new FentaTec.UI.Layout.UiRect(centre - width * 0.5f - Dy(22), safe.Bottom - Dy(MatchCardHeight), width + Dy(TeamBar), Dy(64));
        Band(painter, card, StripFace);
        // Each label is measured again and centred on its own, so the shorter line sits centred
        // under the longer one. The caption takes the Enemy colour when the player was killed.
        painter.DrawLabel(theme.Heading, caption.AsSpan(), new FentaTec.UI.Layout.UiVec2(centre - UiPainter.MeasureLabel(theme.Heading, caption.AsSpan(), captionSize, 0.08f) * 0.5f, card.Y + Dy(9)), captionSize, watched.Killer ? Enemy : UiPalette.TextBright, 0.08f);
        painter.DrawLabel(theme.Mono, hint.AsSpan(), new FentaTec.UI.Layout.UiVec2(centre - UiPainter.MeasureLabel(theme.Mono, hint.AsSpan(), hintSize, 0.14f) * 0.5f, card.Y + Dy(40)), hintSize, UiPalette.TextMuted, 0.14f);

        // Captures this call's context, so every size in the method scales with the current
        // screen.
        float Dy(float design) => context.Px(design);
    }
    /// <summary>
    /// Lists the lines in a monospace plate on the right of the safe area, 62% of the way down.
    /// </summary>
    public void DrawNetGraph(FentaTec.Rendering.SpriteBatch batch, System.Collections.Generic.IReadOnlyList<string> lines, int screenWidth, int screenHeight) {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(lines);

        // An empty list returns before Max, which would throw on an empty sequence.
        if (lines.Count == 0 || _theme is not { } theme) {
            return;
        }

        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);
        UiRect safe = context.SafeRect;
        float size = Dy(13), row = Dy(18);
        // The plate is the widest measured line plus Dy(24): Dy(12) of padding on each side,
        // matching the text's Dy(12) inset. A widest line of 200 px gives a plate of 224 px at a
        // scale of 1.
        float width = lines.Max(a => UiPainter.MeasureLabel(theme.Mono, a.AsSpan(), size, 0.04f)) + Dy(24);
        // The height is one row per line plus Dy(16) of padding. In design units, three lines give
        // 3 × 18 + 16 = 70.
        var plate = new UiRect(safe.Right - width - Dy(16), safe.Y + safe.Height * 0.62f, width, row * lines.Count + Dy(16));
        Band(painter, plate, StripFace);
        for (int i = 0; i < lines.Count; i++) {
            painter.DrawLabel(theme.Mono, lines[i].AsSpan(), new FentaTec.UI.Layout.UiVec2(plate.X + Dy(12), plate.Y + Dy(8) + row * i), size, UiPalette.TextBody, 0.04f);
        }

        float Dy(float design) => context.Px(design);
    }
    /// <summary>
    /// There is no theme guard at the top, because only the damage report needs fonts. The arcs and
    /// the hit marker draw even before Load.
    /// </summary>
    public void DrawCombat(FentaTec.Rendering.SpriteBatch batch, FentaTec.Game.Multiplayer.Modes.CombatHud hud, int screenWidth, int screenHeight) {
        System.ArgumentNullException.ThrowIfNull(batch);
        System.ArgumentNullException.ThrowIfNull(hud);

        var context = new FentaTec.UI.Layout.LayoutContext(System.Math.Max(1, screenWidth), System.Math.Max(1, screenHeight), null);
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);
        FentaTec.UI.Layout.UiRect safe = context.SafeRect;
        var centre = new FentaTec.UI.Layout.UiVec2(safe.X + safe.Width * 0.5f, safe.Y + safe.Height * 0.5f);
        float ring = Dy(118);
        foreach (FentaTec.Game.Multiplayer.Modes.DamageMark arc in hud.Marks) {
            // The arc's alpha is 220 times the strength clamped to 0..1, so a strength of 0.5
            // gives 110.
            byte alpha = (byte)(220 * System.Math.Clamp(arc.Strength, 0f, 1f));
            // The wide band spans ±0.34 rad around the hit angle, from ring out to ring + Dy(30).
            // It is given a full-alpha and a zero-alpha colour, so it fades across its width.
            painter.FillArc(centre, ring, ring + Dy(30), arc.Angle - 0.34f, arc.Angle + 0.34f, DamageRed.WithAlpha(alpha), DamageRed.WithAlpha(0), FentaTec.UI.Drawing.UiBlend.Premultiplied);
            // A thin Dy(3) rim covers 80% of the band's span (0.272 = 0.8 × 0.34) and is 30 alpha
            // brighter, capped at 255.
            painter.FillArc(centre, ring, ring + Dy(3), arc.Angle - 0.272f, arc.Angle + 0.272f, DamageRed.WithAlpha((byte)System.Math.Min(255, alpha + 30)), FentaTec.UI.Drawing.UiBlend.Premultiplied);
        }

        if (hud.Report is { } report) {
            if (_theme is { } theme) {
                // Dealt and Taken are multiplied by 100 and rounded to whole numbers, so a Dealt
                // of 0.456 reads "46".
                string label = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"DAMAGE DEALT {report.Dealt * 100f:0}   ·   TAKEN {report.Taken * 100f:0}   ·   HITS {report.Hits}");
                float size = Dy(NameTagSize);
                float width = UiPainter.MeasureLabel(theme.Mono, label.AsSpan(), size, 0.12f);
                // The plate sits 66% down the safe area and is padded by Dy(18) on each side of
                // the measured label.
                var plate = new FentaTec.UI.Layout.UiRect(centre.X - width * 0.5f - Dy(18), safe.Y + safe.Height * 0.66f, width + Dy(36), Dy(38));
                Band(painter, plate, StripFace);
                painter.DrawLabel(theme.Mono, label.AsSpan(), new FentaTec.UI.Layout.UiVec2(centre.X - width * 0.5f, plate.Y + Dy(10)), size, UiPalette.TextBright, 0.12f);
            }
        }

        if (hud.Marker is { } marker) {
            FentaTec.Core.Graphics.Bgra32 tint = marker.Killed ? HitKill : HitWhite;
            // The stroke fades with the marker's strength: a strength of 0.5 gives an alpha of
            // 127.
            FentaTec.Core.Graphics.Bgra32 lit = tint.WithAlpha((byte)(255 * System.Math.Clamp(marker.Strength, 0f, 1f)));
            float reach = Dy(marker.Head ? 9 : 7);
            // The arms lengthen as the marker fades: at a Strength of 1 they keep their base
            // length, and at 0 they gain Dy(4).
            float length = Dy(marker.Head ? 22 : NameTagSize) + Dy(4) * (1 - marker.Strength);
            float thick = Dy(marker.Killed ? 3 : 2.2f);
            for (int i = 0; i < 4; i++) {
                // 0.7853982 is π/4, so the four arms fall at 45°, 135°, 225° and 315°. Paired with
                // the (sin, −cos) axis, 0 rad would point up the screen, so the arms form a
                // diagonal cross that leaves a gap of radius reach at the centre.
                float angle = 0.7853982f + i * (float)Math.PI * 0.5f;
                var axis = new FentaTec.UI.Layout.UiVec2(MathF.Sin(angle), -MathF.Cos(angle));
                painter.StrokeSoft(new FentaTec.UI.Layout.UiVec2(centre.X + axis.X * reach, centre.Y + axis.Y * reach), new FentaTec.UI.Layout.UiVec2(centre.X + axis.X * length, centre.Y + axis.Y * length), thick, lit, FentaTec.UI.Drawing.UiBlend.Premultiplied);
            }
        }

        float Dy(float design) => context.Px(design);
    }

    /// <summary>Hold-to-read prompt, translucent so the mission behind shows through.</summary>
    public void DrawControlsHint(FentaTec.Rendering.SpriteBatch batch, string holdKey, float opacity, int screenWidth, int screenHeight) {
        System.ArgumentNullException.ThrowIfNull(batch);

        // With an opacity of zero or below, nothing is drawn.
        if (_theme is not { } theme || opacity <= 0) {
            return;
        }

        var context = new FentaTec.UI.Layout.LayoutContext(System.Math.Max(1, screenWidth), System.Math.Max(1, screenHeight), null);
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);
        // The clamped opacity fades every later fill and label in this method. The PopOpacity
        // below must pair with this push so that the fade does not leak to later users of the
        // painter.
        painter.PushOpacity(System.Math.Clamp(opacity, 0, 1));
        float labelSize = Dy(14);
        const string label = "HOLD FOR CONTROLS";
        float keyWidth = KeyCapWidth(theme, holdKey, context);
        float labelWidth = UiPainter.MeasureLabel(theme.Heading, label.AsSpan(), labelSize, 0.12f);
        // Card width = key + label + Dy(36): Dy(8) before the key, Dy(12) between key and label,
        // and Dy(16) left over on the right.
        var card = new FentaTec.UI.Layout.UiRect(context.SafeRect.X + Dy(24), context.SafeRect.Y + Dy(24), keyWidth + labelWidth + Dy(36), Dy(42));
        // Falls back to a default surface while _surfaces is unset.
        painter.FillRoundedRect(card, _surfaces?.Rounded ?? default, BoardFace.WithAlpha(190), Dy(6), UiBlend.Premultiplied);
        float cursor = card.X + Dy(8);
        KeyCap(painter, theme, context, holdKey, cursor, card.Y + Dy(7));
        painter.DrawLabel(theme.Heading, label.AsSpan(), new FentaTec.UI.Layout.UiVec2(cursor + keyWidth + Dy(12), FentaTec.UI.Widgets.UiRowStyle.CapsCenterY(theme.Heading, labelSize, card)), labelSize, UiPalette.TextMuted, 0.12f);
        painter.PopOpacity();

        float Dy(float design) => context.Px(design);
    }

    /// <summary>The read-through: what everything does, drawn over the dead space.</summary>
    public void DrawControls(FentaTec.Rendering.SpriteBatch batch, FentaTec.Presentation.Hud.ControlsHelp help, int screenWidth, int screenHeight) {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(help);

        // An empty section list returns here. This also keeps the Max call below from throwing on
        // an empty sequence.
        if (_theme is not { } theme || help.Sections.Count == 0) {
            return;
        }

        var context = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight));
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);

        // One column per section, across the dead space the mission never uses.
        int columns = help.Sections.Count;
        // Every column is laid out for the longest section, so the board's height fits all of
        // them.
        int rows = help.Sections.Max(s => s.Lines.Count);
        float width = Dy(ControlsWidth);
        UiRect safe = context.SafeRect;
        // The design width is capped at 94% of the safe width, so narrow screens shrink the board
        // instead of clipping it.
        width = MathF.Min(width, safe.Width * 0.94f);
        // Sums the board's parts: header, section heads, one row per line, a Dy(24) gap and the
        // footer.
        float height = Dy(ControlsHeader) + Dy(ControlsSectionHead) + (rows * Dy(ControlsRow)) + Dy(24) + Dy(ControlsFooter);
        float left = context.SafeRect.X + (context.SafeRect.Width - width) * 0.5f;
        // The board sits 40% of the way into the spare height, so it rests above centre, and never
        // closer than Dy(20) to the safe top.
        float top = context.SafeRect.Y + MathF.Max(Dy(20), (context.SafeRect.Height - height) * 0.4f);
        float edge = Dy(34);

        // The inlaid board: an edge line holding the inset plate.
        var frame = new UiRect(left, top, width, height);
        // The edge colour fills the whole frame, and the face is inset by at least one pixel on
        // each side, so the edge shows as a thin border. The inner radius shrinks by the same
        // amount to keep the corners concentric.
        float line = MathF.Max(1, Dy(1));
        painter.FillRoundedRect(frame, _surfaces?.Rounded ?? default, BoardEdge, Dy(10), UiBlend.Premultiplied);
        painter.FillRoundedRect(new UiRect(frame.X + line, frame.Y + line, frame.Width - line * 2, frame.Height - line * 2), _surfaces?.Rounded ?? default, BoardFace, Dy(10) - line, UiBlend.Premultiplied);

        // The title tab on the header, and beside it the match mode when there is one.
        var head = new UiRect(left, top, width, Dy(ControlsHeader));
        float titleSize = Dy(16);
        // The tab fits the measured "CONTROLS" title plus Dy(24), with the title inset Dy(12).
        float tabWidth = UiPainter.MeasureLabel(theme.Heading, "CONTROLS".AsSpan(), titleSize, 0.1f) + Dy(24);
        var tab = new UiRect(left + edge, head.Y + (head.Height - Dy(36)) * 0.5f, tabWidth, Dy(36));
        painter.FillRect(tab, Accent, UiBlend.Premultiplied);
        painter.DrawLabel(theme.Heading, "CONTROLS".AsSpan(), new FentaTec.UI.Layout.UiVec2(tab.X + Dy(12), FentaTec.UI.Widgets.UiRowStyle.CapsCenterY(theme.Heading, titleSize, tab)), titleSize, FentaTec.Core.Graphics.Bgra32.FromRgb(20, 16, 10), 0.1f);
        // An empty Mode skips the MATCH stat, leaving only the tab.
        if (help.Mode.Length > 0) {
            Stat(painter, theme, context, tab.Right + Dy(22), head, "MATCH", help.Mode, Text, true, Dy(26));
        }

        painter.FillRect(new UiRect(left, head.Bottom, width, 1), Hairline, UiBlend.Premultiplied);

        // Each tab starts its own column on a ruled header, the way a page tab does.
        float cell = Dy(KeyCapHeight);
        // Columns split what is left after the two edges and one cell-wide gutter between each
        // pair of columns. For example, a width of 900, an edge of 34, a cell of 28 and three
        // columns give (900 − 68 − 56) / 3 ≈ 258.7 per column.
        float colWidth = (width - edge * 2 - cell * (columns - 1)) / columns;
        float labelSize = Dy(14), bodySize = Dy(18);
        for (int column = 0; column < columns; column++) {
            ControlsSection section = help.Sections[column];
            float x = left + edge + column * (colWidth + cell);
            float colRight = x + colWidth;
            var sectionArea = new UiRect(x, head.Bottom + Dy(8), colWidth, Dy(ControlsSectionHead));
            float headerY = UiRowStyle.CapsCenterY(theme.Heading, labelSize, sectionArea);
            painter.DrawLabel(theme.Heading, section.Title.AsSpan(), new FentaTec.UI.Layout.UiVec2(x, headerY), labelSize, Accent, 0.14f);
            painter.FillRect(new UiRect(x, sectionArea.Bottom - Dy(4), colWidth, 1), Hairline, UiBlend.Premultiplied);

            // Every other row gets a faint face so a long list keeps its seams.
            float y = sectionArea.Bottom;
            for (int lineIndex = 0; lineIndex < section.Lines.Count; lineIndex++) {
                ControlsLine entry = section.Lines[lineIndex];
                var row = new UiRect(x - Dy(8), y, colWidth + Dy(16), Dy(ControlsRow));
                // Only the even rows (0, 2, 4 …) get a face, so the shading alternates.
                if (lineIndex % 2 == 0) {
                    painter.FillRoundedRect(row, _surfaces?.Rounded ?? default, RowFace.WithAlpha(8), Dy(4), UiBlend.Premultiplied);
                }

                // Keys right-align against the column; the action takes what is left.
                float cursor = colRight;
                float keyTop = row.Y + (row.Height - Dy(KeyCapHeight)) * 0.5f;
                // Keys are walked from last to first, moving leftwards from the column's right
                // edge with a Dy(5) gap. The last key touches the edge, and the keys still read in
                // list order.
                for (int key = entry.Keys.Count - 1; key >= 0; key--) {
                    float keyWidth = KeyCapWidth(theme, entry.Keys[key], context);
                    KeyCap(painter, theme, context, entry.Keys[key], cursor - keyWidth, keyTop);
                    cursor -= keyWidth + Dy(5);
                }

                // The action gets what remains left of the keys, less a Dy(8) gap. A negative room
                // makes Fit return the text untrimmed.
                float room = cursor - x - Dy(8);
                // The action is drawn with zero letter spacing, which matches Fit measuring it
                // with plain MeasureWidth.
                string action = Fit(theme.Body, entry.Action, bodySize, room);
                painter.DrawLabel(theme.Body, action.AsSpan(), new FentaTec.UI.Layout.UiVec2(x, UiRowStyle.CapsCenterY(theme.Body, bodySize, row)), bodySize, UiPalette.TextBright, 0f);
                y += Dy(ControlsRow);
            }
        }

        // The footer band is the last Dy(ControlsFooter) of the frame, with a hairline along its
        // top.
        float bottom = top + height - Dy(ControlsFooter);
        painter.FillRect(new UiRect(left, bottom, width, 1), Hairline, UiBlend.Premultiplied);
        const string footer = "CHANGE ANY KEY IN SETTINGS  ›  CONTROLS";
        var footerArea = new UiRect(left, bottom, width, Dy(ControlsFooter));
        float footerSize = Dy(14);
        float footerY = UiRowStyle.CapsCenterY(theme.Heading, footerSize, footerArea);
        painter.DrawLabel(theme.Heading, footer.AsSpan(), new FentaTec.UI.Layout.UiVec2(left + edge, footerY), footerSize, UiPalette.TextMuted, 0.12f);
        float holdWidth = KeyCapWidth(theme, help.HoldKey, context);
        // The hold key is right-aligned inside the edge, and "HOLD" is right-aligned Dy(12) to its
        // left on the footer's text line.
        float holdLeft = left + width - edge - holdWidth;
        KeyCap(painter, theme, context, help.HoldKey, holdLeft, footerArea.Y + (footerArea.Height - Dy(KeyCapHeight)) * 0.5f);
        RightLabel(painter, theme.Heading, "HOLD", holdLeft - Dy(12), footerY, footerSize, UiPalette.TextMuted);

        float Dy(float design) => context.Px(design);
    }

    /// <summary>One key cap, sized by its label's measured width.</summary>
    private static void KeyCap(UiPainter painter, UiTheme theme, LayoutContext context, string key, float left, float top) {
        // Width comes from KeyCapWidth, the same call the callers use for layout, so each cap
        // lands exactly where they advanced their cursor.
        float width = KeyCapWidth(theme, key, context);
        float height = context.Px(KeyCapHeight);
        var cap = new UiRect(left, top, width, height);
        painter.FillRect(cap, CapFace, UiBlend.Premultiplied);
        // The border is at least one pixel wide, so it stays visible at small scales.
        Outline(painter, cap, CapEdge, MathF.Max(1, context.Px(1)));
        float size = context.Px(14);
        float textWidth = UiPainter.MeasureLabel(theme.Heading, key.AsSpan(), size, 0.06f);
        // The key text is centred both ways within the cap.
        painter.DrawLabel(theme.Heading, key.AsSpan(), new FentaTec.UI.Layout.UiVec2(left + (width - textWidth) * 0.5f, FentaTec.UI.Widgets.UiRowStyle.CapsCenterY(theme.Heading, size, cap)), size, UiPalette.TextBright, 0.06f);
    }

    private static float KeyCapWidth(UiTheme type, string key, LayoutContext context) {
        float text = UiPainter.MeasureLabel(type.Heading, key.AsSpan(), context.Px(14), 0.06f);
        // A cap is never narrower than it is tall. A one-letter key gets a square cap, while
        // longer text gets its width plus Dy(16) of padding.
        return MathF.Max(context.Px(KeyCapHeight), text + context.Px(16));
    }

    /// <summary>Truncates a line that would overrun its column.</summary>
    private static string Fit(UiFont font, string text, float size, float room) {
        // Text is returned whole when it already fits, or when there is no positive room to fit it
        // into.
        if (room <= 0 || font.MeasureWidth(text.AsSpan(), size) <= room) {
            return text;
        }
        // Drops one character at a time from the end, trims trailing whitespace and appends "…"
        // until the result fits. For example, "Throw grenade" might become "Throw gr…". At least
        // one character is always kept before the ellipsis.
        for (int cut = text.Length - 1; cut > 0; cut--) {
            string trimmed = string.Concat(text.AsSpan(0, cut).TrimEnd(), "…");
            if (font.MeasureWidth(trimmed.AsSpan(), size) <= room) {
                return trimmed;
            }
        }
        // Returns empty when even one character plus the ellipsis overruns the room.
        return string.Empty;
    }

    /// <summary>Top inset of the message band, in design units.</summary>
    public float MessageTopInset => MessageTopInsetDesign;

    /// <summary>
    /// Each list holds screen rectangles (X, Y, W, H) tagged with a team number or an id, and
    /// starts empty.
    /// </summary>
    private readonly System.Collections.Generic.List<(int Team, float X, float Y, float W, float H)> _buyRows = [];
    private readonly System.Collections.Generic.List<(int Id, float X, float Y, float W, float H)> _voteCards = [];
    private readonly System.Collections.Generic.List<(int Id, float X, float Y, float W, float H)> _removeButtons = [];
    private readonly System.Collections.Generic.List<(int Id, float X, float Y, float W, float H)> _teamCards = [];

    /// <summary>
    /// Only stores the device and the logger. No font or surface exists until Load runs.
    /// </summary>
    public RemasteredHudRenderer(IGraphicsDevice device, IFentaTecLogger logger) {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _logger = logger;
    }

    /// <summary>Whether the fonts are loaded and the renderer can draw.</summary>
    public bool IsReady => _body is not null;

    /// <summary>Loads the typography and surfaces; false when no interface font can be loaded.</summary>
    public bool Load() {
        // Loading after Dispose throws rather than recreating resources.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Checks that the fonts are present before trying to load them, so a missing font folder
        // logs a warning instead of throwing.
        if (!UiFontLibrary.TypographyAvailable) {
            _logger.Warning("Hud", $"No interface font at {UiFontLibrary.FontsDirectory}; remaster HUD cannot draw.");
            return false;
        }

        // Only IOException and InvalidDataException are caught and logged as a false result; any
        // other exception reaches the caller.
        try {
            IgiTypography typography = UiFontLibrary.Typography(_device);
            _theme = typography.CreateTheme();
            _body = typography.Body;
            _display = typography.Display;
            _surfaces = RhiSurfaceExtensions.Create(_device);
            _badge = InteractionBadgeSprite.Create(_device);
            return true;
        }
        catch (Exception error) when (error is IOException or InvalidDataException) {
            _logger.Warning("Hud", $"Could not load the remaster HUD fonts: {error.Message}");
            return false;
        }
    }

    /// <summary>Paints one frame into the caller's batch. The caller owns Begin/End.</summary>
    public void Draw(FentaTec.Rendering.SpriteBatch batch, in RemasteredHudSnapshot snapshot, int screenWidth, int screenHeight) {
        System.ArgumentNullException.ThrowIfNull(batch);

        // Nothing is drawn until Load has set a theme.
        if (_theme is not { } theme) {
            return;
        }

        var context = new FentaTec.UI.Layout.LayoutContext(System.Math.Max(1, screenWidth), System.Math.Max(1, screenHeight), null);
        var painter = FentaTec.UI.RhiPainterExtensions.Create(batch, context);
        // The elements are painted in call order, from the compass through to the interaction
        // badge.
        HudCompassStrip.Draw(painter, context, theme, snapshot.HeadingRadians);
        DrawObjectives(painter, context, theme, snapshot.Objectives);
        DrawVitals(painter, context, theme, snapshot.HealthFraction);
        DrawWeapon(painter, context, theme, in snapshot);
        DrawCrosshair(painter, context, snapshot.Weapon, snapshot.SniperScoped);
        // The interaction badge is skipped while the snapshot marks its prompt as shown in the
        // world.
        if (!snapshot.WorldInteractionPrompt) {
            DrawInteraction(painter, context, theme, snapshot.ActionSprite);
        }
    }
}
