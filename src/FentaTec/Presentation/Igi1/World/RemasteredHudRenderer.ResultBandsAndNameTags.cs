/*
 * Draws parts of the game HUD: labelled progress strips, mode hints with an optional key cap,
 * full-width result bands with faded ends, and name plates projected from world anchors onto the
 * screen. The drawing methods take a caller-supplied Px function that scales layout units to
 * pixels, and they take shadow and rounded-corner slices from _surfaces, using default slices when
 * it is null. Each name tag is projected through a WorldCanvas built from the camera. It is
 * dropped if it is out of reach or off screen, then sized and faded by distance and drawn as
 * shadow, plate, accent bar and label, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Drawing;

namespace FentaTec.Presentation.Igi1.World;

internal sealed partial class RemasteredHudRenderer : IRemasteredHudPresenter, IDisposable
    {
        // Panel and row colours.
        private static Bgra32 BoardFace => Bgra32.FromRgba(13, 15, 18, 246);
        /// <summary>
        /// Low-alpha white fills (12 and 22 of 255) lighten whatever lies beneath them instead of
        /// painting a fixed grey.
        /// </summary>
        private static Bgra32 RowFace => Bgra32.FromRgba(255, 255, 255, 12);
        private static Bgra32 Hairline => Bgra32.FromRgba(255, 255, 255, 22); // a border, never a fill
        private static Bgra32 BoardEdge => Bgra32.FromRgba(34, 36, 39, 246); // #222427
        private static Bgra32 Alive => Bgra32.FromRgb(74, 222, 128);  // a live silhouette
        private static Bgra32 Down => Bgra32.FromRgb(251, 176, 59);
        private static Bgra32 Bad => Bgra32.FromRgb(232, 92, 80);  // a mate out of the fight

        // A labelled progress strip: the label and its percentage above a filled track.
        private void ProgressBar(UiPainter painter, UiTheme type, string label, float progress, float centre, float y, Bgra32 colour, Func<float, float> Px)
        {
            // The backing band reaches 14 px past the track on each side and starts 10 px above y.
            // Its 54 px height covers the label row and the track, which runs from y+22 to y+30.
            float barWidth = Px(340); float barX = centre - barWidth * .5f;
            var band = new UiRect(barX - Px(14), y - Px(10), barWidth + Px(28), Px(54));
            var shadowSlice = _surfaces?.Shadow ?? default;
            painter.DrawShadow(band, ref shadowSlice, Bgra32.FromRgba(0, 0, 0, 110), Px(12), default);
            painter.FillCutRect(band, Px(10), UiCorners.TopRight | UiCorners.BottomLeft, StripFace);

            painter.DrawLabel(type.Heading, label.AsSpan(), new UiVec2(barX, y - Px(2)), Px(13), UiPalette.TextBright, .16f);
            // The percentage is clamped to 0..1 and then truncated, not rounded, so 0.999 shows
            // 99% and any value above 1 shows 100%.
            string percent = $"{(int)(Math.Clamp(progress, 0f, 1f) * 100f)}%";
            float percentWidth = UiPainter.MeasureLabel(type.Mono, percent.AsSpan(), Px(13), 0f);
            // The percentage is right-aligned by subtracting its measured width. It is measured
            // and drawn with the same zero tracking, so the two widths match.
            painter.DrawLabel(type.Mono, percent.AsSpan(), new UiVec2(barX + barWidth - percentWidth, y - Px(2)), Px(13), colour, 0f);

            // A hairline well, then the same rectangle with an authored end-cap.
            var track = new UiRect(barX, y + Px(22), barWidth, Px(8));
            painter.FillRect(track, Bgra32.FromRgba(255, 255, 255, 26));
            // The fill uses the same clamp as the text, so the bar and the number agree: progress
            // 0.5 on a 340-unit track fills 170 units.
            var fill = new UiRect(barX, track.Y, barWidth * Math.Clamp(progress, 0f, 1f), track.Height);
            painter.FillGradient(fill, [new UiGradientStop(0f, colour.WithAlpha(170)), new UiGradientStop(1f, colour)]);
            // The end cap is 2 px wide and sits just inside the fill's right edge, standing 3 px
            // above and below the track. At zero progress it lies 2 px left of the track start.
            painter.FillRect(new UiRect(fill.Right - Px(2), track.Y - Px(3), Px(2), track.Height + Px(6)), UiPalette.TextBright);
        }

        // The mode hint: a verb, an optional inverted key cap, then the action, on one cut strip.
        private void Hint(UiPainter painter, UiTheme type, ModeHint hint, string key, float centre, float y, Func<float, float> Px)
        {
            float small = Px(15); // desktop floor number 1
            float verbWidth = UiPainter.MeasureLabel(type.Heading, hint.Verb, small, letterSpacing: .12f);
            float keyTextWidth = hint.Keyed ? UiPainter.MeasureLabel(type.Heading, key, small, 0f) : 0;
            // The cap is at least KeyCapHeight wide, or the key text plus 14 px of padding if that
            // is wider, so short keys stay square-ish and long ones grow.
            float cap = hint.Keyed ? Math.Max(Px(KeyCapHeight), keyTextWidth + Px(14)) : 0;
            float actionWidth = UiPainter.MeasureLabel(type.Heading, hint.Action, small, letterSpacing: .12f);
            float gap = Px(10);
            // A keyed hint adds a second gap and the cap between verb and action. The band then
            // adds 16 px of padding on each side and is centred on centre.
            float contentWidth = hint.Keyed ? verbWidth + gap + cap + gap + actionWidth : verbWidth + gap + actionWidth;
            var band = new UiRect(centre - contentWidth * .5f - Px(16), y - Px(8), contentWidth + Px(32), Px(42));
            painter.FillCutRect(band, Px(9), UiCorners.TopRight | UiCorners.BottomLeft, StripFace);
            float x = band.X + Px(16);
            painter.DrawLabel(type.Heading, hint.Verb.AsSpan(), new UiVec2(x, y + Px(3)), small, UiPalette.TextSecondary, .12f);
            x += verbWidth + gap;
            if (hint.Keyed)
            {
                // The key mark, inverted: white face, dark type.
                var capRect = new UiRect(x, y - Px(1), cap, Px(26));
                var roundedSlice = _surfaces?.Rounded ?? default;
                painter.FillRoundedRect(capRect, ref roundedSlice, UiPalette.TextBright, Px(5));
                // The key text is centred inside the cap by offsetting it half of the cap's spare
                // width.
                painter.DrawLabel(type.Heading, key.AsSpan(), new UiVec2(capRect.X + (cap - keyTextWidth) * .5f, y + Px(3)), small, Bgra32.FromRgb(10, 12, 16), 0f);
                x += cap + gap;
            }
            painter.DrawLabel(type.Heading, hint.Action.AsSpan(), new UiVec2(x, y + Px(3)), small, UiPalette.TextBright, .12f);
        }

        private static void ResultBand(UiPainter painter, UiTheme type, ResultCard result,
                                       bool match, float centre, UiRect safe, Func<float, float> Px, bool raised = false)
        {
            // Colour follows the sign of Outcome. A positive outcome uses Victory for a match and
            // Ally otherwise, a negative one uses Enemy, and zero uses secondary text.
            Bgra32 colour = result.Outcome > 0 ? (match ? Victory : Ally) : result.Outcome < 0 ? Enemy : UiPalette.TextSecondary;
            float height = Px(match ? MatchCardHeight : 118);
            // A raised band sits a fixed distance below the safe area's top; otherwise its top is
            // 30% of the way down the safe area.
            var band = new UiRect(safe.X, raised ? safe.Y + Px(IntermissionCardTop) : safe.Y + safe.Height * .30f, safe.Width, height);
            Band(painter, band, Bgra32.FromRgba(6, 8, 11, 200));
            // The 2 px top and bottom rules also pass through Band, so they fade at the ends like
            // the body.
            Band(painter, new UiRect(band.X, band.Y, band.Width, Px(2)), colour.WithAlpha(230));
            Band(painter, new UiRect(band.X, band.Bottom - Px(2), band.Width, Px(2)), colour.WithAlpha(230));
            float titleSize = Px(match ? IntermissionCardTop : 58);
            Centred(painter, type.Display, result.Title, centre, band.Y + Px(match ? 18 : 14), titleSize, colour, .08f);
            // The detail line is drawn only when there is text, 36 px above the band's bottom
            // edge.
            if (result.Detail.Length > 0)
                Centred(painter, type.Heading, result.Detail, centre, band.Bottom - Px(36), Px(16), UiPalette.TextBright, .2f);
        }

        // A horizontal band that fades out at both ends rather than ending on a line.
        private static void Band(UiPainter painter, UiRect band, Bgra32 colour)
        {
            Bgra32 clear = colour.WithAlpha(0);
            // Alpha is zero at both ends and full from 25% to 75%, so the middle half of the band
            // is solid.
            painter.FillGradient(band, [
                new UiGradientStop(0f, clear), new UiGradientStop(.25f, colour),
                new UiGradientStop(.75f, colour), new UiGradientStop(1f, clear)
            ]);
        }

        private static void Centred(UiPainter painter, UiFont font, string text, float centre, float y,
                                    float size, Bgra32 colour, float tracking)
        {
            // The text is measured with the same tracking it is drawn with, so the centring offset
            // is exact.
            float width = UiPainter.MeasureLabel(font, text, size, tracking);
            painter.DrawLabel(font, text.AsSpan(), new UiVec2(centre - width * .5f, y), size, colour, tracking);
        }

        private static string Clip(UiFont font, string text, float size, float width)
        {
            // Text that fits at .14 tracking is returned unchanged. Otherwise characters are
            // dropped from the end one at a time, with an ellipsis appended. For "ABCDE" the
            // trials are "ABCD…", "ABC…" and "AB…", and the original text is returned if none of
            // them fit.
            if (UiPainter.MeasureLabel(font, text, size, .14f) <= width) return text;
            for (int take = text.Length - 1; take > 1; take--)
            {
                string trial = text[..take] + "…";
                if (UiPainter.MeasureLabel(font, trial, size, .14f) <= width) return trial;
            }
            return text;
        }

        /// <summary>
        /// Ranks of zero or below give "-". A rank ending in 11, 12 or 13 modulo 100 takes TH (112
        /// gives "112TH"). Otherwise the last digit decides: 21 gives "21ST", 22 gives "22ND", 104
        /// gives "104TH".
        /// </summary>
        private static string Place(int rank) => rank switch
        {
            <= 0 => "-",
            int value when value % 100 is 11 or 12 or 13 => $"{value}TH",
            int value => (value % 10) switch { 1 => $"{value}ST", 2 => $"{value}ND", 3 => $"{value}RD", _ => $"{value}TH" }
        };

        // Name tags: world labels projected above each tagged actor, on a rounded plate
        // with an accent bar, fading out with distance.
        public void DrawNameTags(SpriteBatch batch, IReadOnlyList<WorldNameTag> tags,
            in Camera3D eye, float horizontalTangent, float aspectRatio, int screenWidth, int screenHeight)
        {
            ArgumentNullException.ThrowIfNull(batch); ArgumentNullException.ThrowIfNull(tags);
            // The body font is preferred and the display font is the fallback; with neither, no
            // tags are drawn.
            UiFont? nameFont = _body ?? _display;
            if (nameFont is null) return;
            // Screen sizes are floored at 1 so a zero-sized target still gives a valid layout.
            var layout = new LayoutContext(Math.Max(1, screenWidth), Math.Max(1, screenHeight), null, new Thickness(0), 1, 1);
            var painter = batch.Create(layout);
            // Both slices are copied into locals once and passed by ref to every draw in the loop.
            var roundedSlice = _surfaces?.Rounded ?? default; var shadowSlice = _surfaces?.Shadow ?? default;
            foreach (WorldNameTag tag in tags)
            {
                if (string.IsNullOrWhiteSpace(tag.Name)) continue;
                var canvas = new WorldCanvas(tag.AnchorMetres, eye, horizontalTangent, aspectRatio,
                    screenWidth, screenHeight, MetresPerUnit);
                double distance = canvas.DistanceMetres;
                // A tag is skipped if it lies beyond NameTagReachMetres or TryProject reports no
                // screen point for its anchor.
                if (distance > NameTagReachMetres || !canvas.TryProject(0f, 0f, out float x, out float y)) continue;
                // Size falls off gently with distance, and the plate is sized to its text
                // so a long name is never cut.
                double reach = Math.Clamp((distance - NameTagNearMetres) / (NameTagReachMetres - NameTagNearMetres), 0d, 1d);
                float size = NameTagSize * (1f - (1f - NameTagFarScale) * (float)reach);
                // vitality stays at 1 until the tag is within NameTagFadeMetres of the reach
                // limit, then falls linearly to 0 there. It scales every alpha below.
                float vitality = (float)Math.Clamp((NameTagReachMetres - distance) / NameTagFadeMetres, 0d, 1d);
                float pointsize = layout.Px(size);
                float padX = pointsize * .62f, barWidth = MathF.Max(2f, pointsize * .16f);
                // Beyond close range the tag also carries the distance in metres.
                string text = distance <= NameTagDistanceMetres
                    ? tag.Name
                    : string.Create(CultureInfo.InvariantCulture, $"{tag.Name}  {distance:0} m");
                // The plate width is the text width plus padding on both sides plus the accent
                // bar, so the text is never clipped.
                float width = nameFont.MeasureWidth(text.AsSpan(), pointsize) + padX * 2 + barWidth;
                float pillHeight = pointsize * 1.75f;
                // The plate's bottom sits above the projected anchor by a 6 px gap that shrinks in
                // proportion to the tag's size.
                var pill = new UiRect(x - width * .5f, y - pillHeight - layout.Px(6 * size / NameTagSize), width, pillHeight);
                // Culling runs after sizing, so a plate that is only partly on screen is still
                // drawn.
                if (pill.Right < 0 || pill.X > screenWidth || pill.Bottom < 0 || pill.Y > screenHeight) continue;
                float radius = pillHeight * .22f;
                painter.DrawShadow(pill, ref shadowSlice, Bgra32.FromRgba(0, 0, 0, (byte)(110 * vitality)),
                    layout.Px(6), new UiVec2(0, layout.Px(1.5f)));
                painter.FillRoundedRect(pill, ref roundedSlice, UiPalette.InkAt(.82f).WithAlpha((byte)(205 * vitality)), radius,
                    UiBlend.AlphaBlend);
                painter.FillRect(new UiRect(pill.X, pill.Y + pillHeight * .2f, barWidth, pillHeight * .6f),
                    Accent.WithAlpha((byte)(255 * vitality)));
                // The label starts after the bar and its padding and is vertically centred on the
                // plate's cap height.
                painter.DrawLabel(nameFont, text.AsSpan(), new UiVec2(pill.X + barWidth + padX, UiRowStyle.CapsCenterY(nameFont, pointsize, pill)),
                    pointsize, Text.WithAlpha((byte)(255 * vitality)), .02f);
            }
        }

        // Scoreboard remove-button rectangles, by player ordinal.
        public IReadOnlyList<(int Index, float X, float Y, float W, float H)> ScoreboardRemoveButtons => _removeButtons;
    }
