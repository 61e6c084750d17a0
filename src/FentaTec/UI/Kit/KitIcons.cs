/*
 * Paints each KitIcon glyph as strokes, filled rectangles, triangles and arc bands through a
 * UiPainter, centred on a point inside a square of side size. Draw derives a half-extent and a
 * stroke width from size, draws some glyphs itself from those two values, and hands every other
 * enum value to DrawEditorIcon. DrawEditorIcon places its glyphs on a 24-unit design grid scaled
 * onto the square, reusing the stroke width Draw computed so that all glyphs share one line
 * weight. Ring approximates circles for Gear and Search with 20 straight chords. No state is kept
 * between calls; each call rebuilds its geometry from its arguments.
 */
using System;
using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Kit;

/// <summary>
/// Primitive vector glyphs. They are painted, not sampled from a font, so they stay crisp at
/// any DPI and can be tinted like text. Each occupies a square of side <c>size</c>.
/// </summary>
public static class KitIcons
{
    /// <summary>
    /// Entry point for all glyphs. Geometry is expressed as fractions of half, so a glyph grows or
    /// shrinks about center. Nothing is cached, so each frame pays the full cost of the strokes it
    /// issues.
    /// </summary>
    public static void Draw(UiPainter painter, KitIcon icon, UiVec2 center, float size, Bgra32 color)
    {
        // Guarded first so that a null painter fails before any geometry is computed.
        ArgumentNullException.ThrowIfNull(painter);

        // Distance from the centre to each edge of the glyph's square; for size 24 this is 12.
        float half = size * 0.5f;
        // Line weight is 9% of size but never thinner than one pixel: size 24 gives 2.16, size 8
        // gives 0.72, which is raised to 1.0.
        float stroke = MathF.Max(1.0f, size * 0.09f);
        float cx = center.X, cy = center.Y;

        {
            // Left unassigned on purpose. The compiler requires u to be definitely assigned before
            // any call to At, so any case that uses At must set u first, as Microphone does.
            float u;
            // Maps a point on the 24-unit design grid, whose middle (12,12) lands on the centre.
            // With size 24, u is 1 and At(9,5) gives (cx-3, cy-7).
            UiVec2 At(float x, float y) => new(cx + (x - 12.0f) * u, cy + (y - 12.0f) * u);
            switch (icon)
            {
                // Two strokes meeting at the vertex (cx - 0.25·half, cy + 0.7·half); the second
                // ends on the opposite side of cy, 0.7·half away.
                case KitIcon.Check:
                    painter.StrokeLine(new UiVec2(cx - half, cy), new UiVec2(cx - half * 0.25f, cy + half * 0.7f), stroke, color);
                    painter.StrokeLine(new UiVec2(cx - half * 0.25f, cy + half * 0.7f), new UiVec2(cx + half, cy - half * 0.7f), stroke, color);
                    break;

                // The body spans -0.55·half to +0.75·half vertically, and a solid tab rises above
                // its left part.
                case KitIcon.Folder:
                    {
                        UiRect body = UiRect.FromEdges(cx - half, cy - half * 0.55f, cx + half, cy + half * 0.75f);
                        painter.StrokeRect(body, stroke, color, UiBlend.Alpha);
                        // The tab's lower edge is pushed one stroke into the body, so it overlaps
                        // the body's stroked top edge and leaves no seam between them.
                        painter.FillRect(UiRect.FromEdges(cx - half, cy - half * 0.8f, cx - half * 0.15f, cy - half * 0.55f + stroke),
                            color, UiBlend.Alpha);
                    }
                    break;

                // Eight spokes, 45° apart, run from 0.55·half out to half and are drawn 1.6 times
                // thicker than the normal stroke.
                case KitIcon.Gear:
                    const int Teeth = 8;
                    for (int i = 0; i < Teeth; i++)
                    {
                        (float s, float c) = MathF.SinCos(i * MathF.PI * 2.0f / Teeth);
                        painter.StrokeLine(new UiVec2(cx + c * half * 0.55f, cy + s * half * 0.55f),
                            new UiVec2(cx + c * half, cy + s * half), stroke * 1.6f, color);
                    }
                    // The ring at 0.62·half lies beyond the spokes' inner ends, so it crosses each
                    // spoke and ties them into one wheel.
                    Ring(painter, center, half * 0.62f, stroke, color);
                    break;

                case KitIcon.Close:
                    // Corner-to-corner diagonals that reach the full square.
                    painter.StrokeLine(new UiVec2(cx - half, cy - half), new UiVec2(cx + half, cy + half), stroke, color);
                    painter.StrokeLine(new UiVec2(cx + half, cy - half), new UiVec2(cx - half, cy + half), stroke, color);
                    break;

                case KitIcon.Minimize:
                    // A bar as wide as size and one stroke tall, centred vertically on cy.
                    painter.FillRect(new UiRect(cx - half, cy - stroke * 0.5f, size, stroke), color, UiBlend.Alpha);
                    break;

                case KitIcon.Maximize:
                    // An outline of the whole square.
                    painter.StrokeRect(UiRect.FromEdges(cx - half, cy - half, cx + half, cy + half), stroke, color, UiBlend.Alpha);
                    break;

                case KitIcon.Search:
                    // The lens is offset by -0.2·half on both axes with radius 0.6·half, so its
                    // rim along the diagonal sits near +0.22·half. The handle therefore starts
                    // just outside it at +0.25·half and runs to the corner, 1.2 strokes thick.
                    Ring(painter, new UiVec2(cx - half * 0.2f, cy - half * 0.2f), half * 0.6f, stroke, color);
                    painter.StrokeLine(new UiVec2(cx + half * 0.25f, cy + half * 0.25f), new UiVec2(cx + half, cy + half), stroke * 1.2f, color);
                    break;

                case KitIcon.Plus:
                    // Horizontal bar, then vertical bar, each size long and one stroke thick,
                    // crossing at the centre.
                    painter.FillRect(new UiRect(cx - half, cy - stroke * 0.5f, size, stroke), color, UiBlend.Alpha);
                    painter.FillRect(new UiRect(cx - stroke * 0.5f, cy - half, stroke, size), color, UiBlend.Alpha);
                    break;

                case KitIcon.ArrowUp:
                    // The shaft stops one stroke short of the edge on the head side. The chevron,
                    // drawn at 0.9 of size, is centred 0.45·half toward that edge. The other three
                    // arrows repeat this with the axis or sign changed.
                    painter.StrokeLine(new UiVec2(cx, cy + half), new UiVec2(cx, cy - half + stroke), stroke, color);
                    painter.DrawChevron(new UiVec2(cx, cy - half * 0.45f), size * 0.9f, UiDirection.Up, stroke, color);
                    break;

                case KitIcon.ArrowDown:
                    // Mirror of ArrowUp about cy.
                    painter.StrokeLine(new UiVec2(cx, cy - half), new UiVec2(cx, cy + half - stroke), stroke, color);
                    painter.DrawChevron(new UiVec2(cx, cy + half * 0.45f), size * 0.9f, UiDirection.Down, stroke, color);
                    break;

                case KitIcon.ArrowRight:
                    // Same construction as ArrowUp, turned onto the x axis.
                    painter.StrokeLine(new UiVec2(cx - half, cy), new UiVec2(cx + half - stroke, cy), stroke, color);
                    painter.DrawChevron(new UiVec2(cx + half * 0.45f, cy), size * 0.9f, UiDirection.Right, stroke, color);
                    break;

                case KitIcon.ArrowLeft:
                    // Mirror of ArrowRight about cx.
                    painter.StrokeLine(new UiVec2(cx + half, cy), new UiVec2(cx - half + stroke, cy), stroke, color);
                    painter.DrawChevron(new UiVec2(cx - half * 0.45f, cy), size * 0.9f, UiDirection.Left, stroke, color);
                    break;

                case KitIcon.Star:
                    // Ten vertices on the stack, so drawing the star makes no heap allocation.
                    Span<UiVec2> p = stackalloc UiVec2[10];
                    for (int i = 0; i < 10; i++)
                    {
                        // Even indices take the outer radius and odd ones take 0.4 of it. With
                        // steps of π/5 (36°) starting at -π/2, i=0 lands at (cx, cy-half) and i=1
                        // at -54° with reach 0.4·half.
                        float reach = (i % 2 == 0) ? half : half * 0.4f;
                        (float s, float c) = MathF.SinCos(i * MathF.PI / 5.0f - MathF.PI * 0.5f);
                        p[i] = new UiVec2(cx + c * reach, cy + s * reach);
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        // The modulo joins p[9] back to p[0] and closes the outline.
                        painter.StrokeLine(p[i], p[(i + 1) % 10], stroke, color);
                    }
                    break;

                case KitIcon.ChevronRight:
                    // A bare chevron at full size, with no shaft.
                    painter.DrawChevron(center, size, UiDirection.Right, stroke, color);
                    break;

                case KitIcon.ChevronLeft:
                    painter.DrawChevron(center, size, UiDirection.Left, stroke, color);
                    break;

                case KitIcon.Microphone:
                    // A rounded mic head, a U-cradle and a stand, in a 24×24 design box.
                    u = size / 24.0f;                 // design units → pixels
                    // Half the stroke, used as the arc band's inner and outer offsets so the band
                    // is exactly one stroke wide about the radius. At size 24 this is 1.08, so the
                    // head caps span radii 1.92 to 4.08 px.
                    float ms = stroke * 0.5f;
                    // Head: capsule x 9..15, y 2..15 (radius 3).
                    painter.FillArc(At(12, 5), 3 * u - ms, 3 * u + ms, -MathF.PI / 2, MathF.PI / 2, color, UiBlend.Alpha);  // top cap at y = 5
                    // Same radius and band as the top cap; only the centre and angle range differ.
                    painter.FillArc(At(12, 12), 3 * u - ms, 3 * u + ms, MathF.PI / 2, 3 * MathF.PI / 2, color, UiBlend.Alpha); // bottom cap at y = 12
                    // The capsule's side walls sit at x 9 and 15, which is 12 ± 3, so they meet
                    // the caps' ends.
                    painter.StrokeLine(At(9, 5), At(9, 12), stroke, color);
                    // The right wall, mirroring the left about x = 12.
                    painter.StrokeLine(At(15, 5), At(15, 12), stroke, color);
                    // A radius of 7 about x = 12 makes the cradle span x 5 to 19.
                    painter.FillArc(At(12, 11), 7 * u - ms, 7 * u + ms, MathF.PI / 2, 3 * MathF.PI / 2, color, UiBlend.Alpha); // cradle 5..19 at y = 11
                    // The short uprights at x 5 and 19 extend the cradle's ends from y 11 up to y
                    // 9.
                    painter.StrokeLine(At(5, 9), At(5, 11), stroke, color);
                    painter.StrokeLine(At(19, 9), At(19, 11), stroke, color);
                    // Stand from y 18 to 22, then a foot 8 units wide centred on it.
                    painter.StrokeLine(At(12, 18), At(12, 22), stroke, color);
                    painter.StrokeLine(At(8, 22), At(16, 22), stroke, color);
                    break;

                default:
                    // Any glyph not handled above goes here with the same stroke, so its line
                    // weight matches the glyphs drawn in Draw.
                    DrawEditorIcon(painter, icon, center, size, stroke, color);
                    break;
            }
        }
    }

    /// <summary>
    /// Full-circle stroked ring, sampled as a 20-segment polygon.
    /// </summary>
    private static void Ring(UiPainter painter, UiVec2 center, float radius, float stroke, Bgra32 color)
    {
        // Each chord joins angles i and i+1 in steps of 18°. The last chord (i = 19) ends at 2π,
        // which is the first chord's start, so the ring closes.
        const int Segments = 20;
        for (int i = 0; i < Segments; i++)
        {
            (float s0, float c0) = MathF.SinCos(i * MathF.PI * 2.0f / Segments);
            (float s1, float c1) = MathF.SinCos((i + 1) * MathF.PI * 2.0f / Segments);
            // The radius passes through the chord endpoints, so the straight edges fall slightly
            // inside the true circle.
            painter.StrokeLine(
                new UiVec2(center.X + c0 * radius, center.Y + s0 * radius),
                new UiVec2(center.X + c1 * radius, center.Y + s1 * radius),
                stroke, color);
        }
    }

    /// <summary>
    /// The remaining glyphs. Each is drawn inside a design box of 24 units to the square,
    /// scaled by <paramref name="size"/>.
    /// </summary>
    private static void DrawEditorIcon(UiPainter painter, KitIcon icon, UiVec2 center, float size,
        float stroke, Bgra32 color)
    {
        // Pixels per design unit; size 48 gives 2.
        float u = size / 24.0f;
        // Same mapping as At in Draw, except that u is always assigned here.
        UiVec2 At(float x, float y) => new(center.X + (x - 12.0f) * u, center.Y + (y - 12.0f) * u);
        void Line(float x0, float y0, float x1, float y1) =>
            painter.StrokeLine(At(x0, y0), At(x1, y1), stroke, color);
        // Uses the first corner as the origin and the coordinate differences as width and height,
        // so each call lists the smaller x and y first. With size 48, Box(4,4,20,20) starts at
        // (cx-16, cy-16) and is 32×32 px.
        void Box(float x0, float y0, float x1, float y1) =>
            painter.StrokeRect(new UiRect(At(x0, y0).X, At(x0, y0).Y,
                (x1 - x0) * u, (y1 - y0) * u), stroke, color, UiBlend.Alpha);
        // Same layout rule as Box, but solid.
        void Fill(float x0, float y0, float x1, float y1) =>
            painter.FillRect(new UiRect(At(x0, y0).X, At(x0, y0).Y,
                (x1 - x0) * u, (y1 - y0) * u), color, UiBlend.Alpha);
        // Draws a band one stroke wide centred on the scaled radius. With the range 0 to 2π it
        // makes a full ring; small radii come out nearly solid, as with List's 1.2-unit bullets at
        // size 24, whose inner radius is 1.2 - 1.08 = 0.12 px.
        void Arc(float x, float y, float radius, float from, float to)
        {
            // Half the stroke, not half the size as in Draw.
            float half = stroke * 0.5f;
            painter.FillArc(At(x, y), radius * u - half, radius * u + half, from, to,
                color, UiBlend.Alpha);
        }

        // Enum values missing from this switch fall through without drawing anything.
        switch (icon)
        {
            // An arc ending in an arrowhead.
            case KitIcon.Undo:
                // The arc's radius of 6 about (13,13) passes through (13,7), where the straight
                // tail starts. The tail runs left to x 5 and carries the chevron head at 6.5.
                Arc(13, 13, 6, -MathF.PI / 2, 3 * MathF.PI / 4);
                Line(13, 7, 5, 7);
                painter.DrawChevron(At(6.5f, 7), size * 0.4f, UiDirection.Left, stroke, color);
                break;

            case KitIcon.Redo:
                // Redo mirrors Undo about x = 12: the centre moves to 11, the tail runs to 19 and
                // the head sits at 17.5, which is 24 - 6.5.
                Arc(11, 13, 6, MathF.PI / 4, 3 * MathF.PI / 2);
                Line(11, 7, 19, 7);
                painter.DrawChevron(At(17.5f, 7), size * 0.4f, UiDirection.Right, stroke, color);
                break;

            case KitIcon.Save:
                // Outer body, then a solid shutter on the top edge, then a label box that shares
                // the body's bottom edge at y 20.
                Box(4, 4, 20, 20);
                Fill(8, 4, 16, 9);
                Box(7, 13, 17, 20);
                break;

            case KitIcon.Play:
                // The apex at (20,12) sits on the centre line, and the back edge is at x 7.
                painter.FillTriangle(At(7, 4), At(20, 12), At(7, 20), color);
                break;

            case KitIcon.Pause:
                // Two bars 4 units wide with a 4-unit gap, centred on x 12.
                Fill(6, 5, 10, 19);
                Fill(14, 5, 18, 19);
                break;

            case KitIcon.Stop:
                // A 12-unit square centred in the box.
                Fill(6, 6, 18, 18);
                break;

            case KitIcon.Select:
                // The pointer head is solid; the tail is a single stroke below it.
                painter.FillTriangle(At(6, 3), At(18, 14), At(6, 19), color);
                Line(11, 14, 15, 21);
                break;

            case KitIcon.Move:
                // Cross arms span 3 to 21. Each chevron sits 2 units in from an arm's end.
                Line(12, 3, 12, 21);
                Line(3, 12, 21, 12);
                painter.DrawChevron(At(12, 5), size * 0.35f, UiDirection.Up, stroke, color);
                painter.DrawChevron(At(12, 19), size * 0.35f, UiDirection.Down, stroke, color);
                painter.DrawChevron(At(5, 12), size * 0.35f, UiDirection.Left, stroke, color);
                painter.DrawChevron(At(19, 12), size * 0.35f, UiDirection.Right, stroke, color);
                break;

            // An open circle with an arrowhead at the gap.
            case KitIcon.Rotate:
                // The arc covers 34π/20 (1.7π) and leaves a 0.3π gap, where the chevron is placed.
                Arc(12, 12, 8, -7 * MathF.PI / 20, 27 * MathF.PI / 20);
                painter.DrawChevron(At(18.5f, 6.5f), size * 0.35f, UiDirection.Up, stroke, color);
                break;

            case KitIcon.Scale:
                // The box sits bottom-left. The diagonal and the two 6-unit lines form an arrow
                // pointing to the corner (20,4).
                Box(4, 8, 16, 20);
                Line(10, 14, 20, 4);
                Line(14, 4, 20, 4);
                Line(20, 4, 20, 10);
                break;

            case KitIcon.Cube:
                // Six lines trace the hexagonal outline. The last three meet at (12,12), forming
                // the three visible edges that meet at the near corner.
                Line(12, 3, 20, 7.5f);
                Line(20, 7.5f, 20, 16.5f);
                Line(20, 16.5f, 12, 21);
                Line(12, 21, 4, 16.5f);
                Line(4, 16.5f, 4, 7.5f);
                Line(4, 7.5f, 12, 3);
                Line(4, 7.5f, 12, 12);
                Line(20, 7.5f, 12, 12);
                Line(12, 12, 12, 21);
                break;

            case KitIcon.Trash:
                // Lid, then a three-line handle on top, then the body hanging from the lid line at
                // y 6, then two slats.
                Line(4, 6, 20, 6);
                Line(9, 6, 9, 3.5f);
                Line(9, 3.5f, 15, 3.5f);
                Line(15, 3.5f, 15, 6);
                Box(6, 6, 18, 21);
                Line(10, 10, 10, 17);
                Line(14, 10, 14, 17);
                break;

            case KitIcon.Copy:
                // The front sheet as a box; the back sheet shows only two edges of an L that meets
                // at (4,4).
                Box(8, 8, 20, 20);
                Line(4, 16, 4, 4);
                Line(4, 4, 16, 4);
                break;

            case KitIcon.Eye:
                // Two radius-11 arcs, centred 8 units below and above the middle, each spanning
                // 0.7π, form the lids. A full ring of radius 2.5 forms the pupil.
                Arc(12, 20, 11, -17 * MathF.PI / 20, -3 * MathF.PI / 20);
                Arc(12, 4, 11, 3 * MathF.PI / 20, 17 * MathF.PI / 20);
                Arc(12, 12, 2.5f, 0, 2 * MathF.PI);
                break;

            // The conventional angle brackets.
            case KitIcon.Script:
                // Brackets at x 7 and 17 are set symmetrically about the centre, with a slash
                // between them.
                painter.DrawChevron(At(7, 12), size * 0.5f, UiDirection.Left, stroke, color);
                painter.DrawChevron(At(17, 12), size * 0.5f, UiDirection.Right, stroke, color);
                Line(14, 5, 10, 19);
                break;

            case KitIcon.Image:
                // The frame, then a four-segment ridge line inside it, then a sun ring of radius
                // 1.5.
                Box(3, 5, 21, 19);
                Line(5, 17, 10, 11);
                Line(10, 11, 14, 15);
                Line(14, 15, 16, 13);
                Line(16, 13, 19, 17);
                Arc(16, 9, 1.5f, 0, 2 * MathF.PI);
                break;

            case KitIcon.Sound:
                // The speaker body, then a cone built as the quad (8,9), (13,4), (13,20), (8,15)
                // from two triangles that share the diagonal (8,9) to (13,20).
                Fill(4, 9, 8, 15);
                painter.FillTriangle(At(8, 9), At(13, 4), At(13, 20), color);
                painter.FillTriangle(At(8, 9), At(13, 20), At(8, 15), color);
                // Two wave arcs on the same centre, radii 4 and 7.5, each spanning ±7π/20.
                Arc(13, 12, 4, -7 * MathF.PI / 20, 7 * MathF.PI / 20);
                Arc(13, 12, 7.5f, -7 * MathF.PI / 20, 7 * MathF.PI / 20);
                break;

            case KitIcon.Person:
                // A head ring of radius 3.5, plus a half-circle shoulder band centred at y 21 on
                // the box's lower part.
                Arc(12, 7, 3.5f, 0, 2 * MathF.PI);
                Arc(12, 21, 7.5f, -MathF.PI / 2, MathF.PI / 2);
                break;

            case KitIcon.Light:
                // The bulb arc covers 1.5π. The neck lines at x 9 and 15 drop from 15 to 18 and
                // are capped by a base line and a shorter foot at y 21.
                Arc(12, 10, 6, 3 * MathF.PI / 4, 9 * MathF.PI / 4);
                Line(9, 15, 9, 18);
                Line(15, 15, 15, 18);
                Line(9, 18, 15, 18);
                Line(10, 21, 14, 21);
                break;

            case KitIcon.Camera:
                // Body box, plus a solid lens triangle whose tip touches the body's right edge at
                // mid-height.
                Box(3, 7, 16, 18);
                painter.FillTriangle(At(16, 12.5f), At(21, 8), At(21, 17), color);
                break;

            case KitIcon.Grid:
                Box(4, 4, 20, 20);
                // Lines at 9.3 and 14.7 divide the 16-unit interior into thirds: 4 + 16/3 ≈ 9.33
                // and 4 + 32/3 ≈ 14.67.
                Line(9.3f, 4, 9.3f, 20);
                Line(14.7f, 4, 14.7f, 20);
                Line(4, 9.3f, 20, 9.3f);
                Line(4, 14.7f, 20, 14.7f);
                break;

            case KitIcon.Globe:
                Arc(12, 12, 8.5f, 0, 2 * MathF.PI);
                // The equator spans 3.5 to 20.5, the diameter of the radius-8.5 ring.
                Line(3.5f, 12, 20.5f, 12);
                Arc(5, 12, 9.5f, 23 * MathF.PI / 100, 77 * MathF.PI / 100);
                // This meridian's centre and angle range mirror the previous one about x = 12: its
                // angles are the first one's plus π.
                Arc(19, 12, 9.5f, 123 * MathF.PI / 100, 177 * MathF.PI / 100);
                break;

            case KitIcon.Document:
                // The outline clips the top-right corner from (14,3) to (19,8). The last two lines
                // draw the fold.
                Line(5, 3, 14, 3);
                Line(14, 3, 19, 8);
                Line(19, 8, 19, 21);
                Line(19, 21, 5, 21);
                Line(5, 21, 5, 3);
                Line(14, 3, 14, 8);
                Line(14, 8, 19, 8);
                break;

            case KitIcon.Hierarchy:
                // Root box, then two child boxes. The branches leave the trunk at y 13 and 19.5,
                // the vertical midpoints of the children: (10.5 + 15.5)/2 and (17 + 22)/2. They
                // end at the children's left edges at x 12.
                Box(3, 3, 10, 8);
                Box(12, 10.5f, 21, 15.5f);
                Box(12, 17, 21, 22);
                Line(6.5f, 8, 6.5f, 19.5f);
                Line(6.5f, 13, 12, 13);
                Line(6.5f, 19.5f, 12, 19.5f);
                break;

            case KitIcon.History:
                // Clock face with an hour hand going up and a minute hand angled down-right from
                // the centre.
                Arc(12, 12, 8.5f, 0, 2 * MathF.PI);
                Line(12, 7, 12, 12);
                Line(12, 12, 15.5f, 14);
                break;

            case KitIcon.Terrain:
                // Two peaks as a polyline, closed by the base line at y 19.
                Line(2, 19, 9, 8);
                Line(9, 8, 13, 14);
                Line(13, 14, 16, 10);
                Line(16, 10, 22, 19);
                Line(2, 19, 22, 19);
                break;

            case KitIcon.Graph:
                // Three node rings of radius 2.5. The edge ends sit about 2.5 from the node
                // centres, so edges start at the rings instead of their middles. For example,
                // (7.4,6.6) is about 2.47 from (5,6).
                Arc(5, 6, 2.5f, 0, 2 * MathF.PI);
                Arc(19, 9, 2.5f, 0, 2 * MathF.PI);
                Arc(10, 19, 2.5f, 0, 2 * MathF.PI);
                Line(7.4f, 6.6f, 16.6f, 8.4f);
                Line(17.6f, 11, 11.5f, 17);
                Line(6, 8.3f, 9, 16.6f);
                break;

            case KitIcon.Target:
                // The ticks run from the box edge to 4.5 units from the centre, so each crosses
                // the radius-7 ring.
                Arc(12, 12, 7, 0, 2 * MathF.PI);
                Line(12, 2, 12, 7.5f);
                Line(12, 16.5f, 12, 22);
                Line(2, 12, 7.5f, 12);
                Line(16.5f, 12, 22, 12);
                break;

            case KitIcon.Sliders:
                // Two full-width tracks, each with a solid knob straddling it, at opposite ends.
                Line(3, 8, 21, 8);
                Line(3, 16, 21, 16);
                Fill(13.5f, 5, 17.5f, 11);
                Fill(6.5f, 13, 10.5f, 19);
                break;

            case KitIcon.Archive:
                // Lid box, a three-line body hanging from its bottom edge at y 9, and a handle
                // line.
                Box(3, 4, 21, 9);
                Line(5, 9, 5, 20);
                Line(5, 20, 19, 20);
                Line(19, 20, 19, 9);
                Line(9.5f, 13, 14.5f, 13);
                break;

            case KitIcon.Power:
                // The arc leaves a 0.4π gap centred on angle 0 of FillArc's angle measure. The
                // stem runs from y 3 to 11, on the arc's axis.
                Arc(12, 13, 8, MathF.PI / 5, 9 * MathF.PI / 5);
                Line(12, 3, 12, 11);
                break;

            case KitIcon.Lock:
                Box(5, 11, 19, 21);
                // The legs at x 7.5 and 16.5 are 12 ± 4.5, the shackle arc's radius, so they line
                // up with its ends.
                Arc(12, 11, 4.5f, -MathF.PI / 2, MathF.PI / 2);
                Line(7.5f, 8, 7.5f, 11);
                Line(16.5f, 8, 16.5f, 11);
                break;

            case KitIcon.Refresh:
                // The arc covers 1.6π. The two short lines meeting at (9.5,4.4) form the
                // arrowhead.
                Arc(12, 12, 8, 3 * MathF.PI / 10, 19 * MathF.PI / 10);
                Line(9.5f, 4.4f, 14, 3);
                Line(9.5f, 4.4f, 12.5f, 8);
                break;

            case KitIcon.Pencil:
                // A closed five-segment outline: tip, shaft sides and end.
                Line(5, 19, 6, 15);
                Line(6, 15, 16, 5);
                Line(16, 5, 19, 8);
                Line(19, 8, 9, 18);
                Line(9, 18, 5, 19);
                break;

            // A circle with an i inside.
            case KitIcon.Info:
                // Ring of radius 9 with a stem, plus a 2-unit solid square as the dot.
                Arc(12, 12, 9, 0, 2 * MathF.PI);
                Line(12, 11, 12, 17);
                Fill(11, 6.5f, 13, 8.5f);
                break;

            case KitIcon.Warning:
                // Three segments close the triangle, then the exclamation stem and a 2-unit dot.
                Line(12, 3, 22, 20);
                Line(22, 20, 2, 20);
                Line(2, 20, 12, 3);
                Line(12, 9.5f, 12, 14.5f);
                Fill(11, 16, 13, 18);
                break;

            case KitIcon.People:
                // Front figure as in Person, moved to x 9. The rear figure is smaller and gets
                // only a quarter-arc shoulder from 0 to π/2.
                Arc(9, 8, 3.5f, 0, 2 * MathF.PI);
                Arc(9, 21, 7, -MathF.PI / 2, MathF.PI / 2);
                Arc(17, 9, 2.8f, -MathF.PI / 10, 11 * MathF.PI / 10);
                Arc(17, 21, 6, 0, MathF.PI / 2);
                break;

            case KitIcon.Keyboard:
                // Frame, three key marks at y 10 and a 10-unit space bar at y 14.
                Box(2, 6, 22, 18);
                Line(6, 10, 8, 10);
                Line(11, 10, 13, 10);
                Line(16, 10, 18, 10);
                Line(7, 14, 17, 14);
                break;

            // A lightning stroke, drawn as its closed outline.
            case KitIcon.Bolt:
                // Six segments, the last returning to (14,2) to close the outline.
                Line(14, 2, 5, 13.5f);
                Line(5, 13.5f, 11.5f, 13.5f);
                Line(11.5f, 13.5f, 10, 22);
                Line(10, 22, 19, 10.5f);
                Line(19, 10.5f, 12.5f, 10.5f);
                Line(12.5f, 10.5f, 14, 2);
                break;

            case KitIcon.Bookmark:
                // A ribbon whose bottom has a V-notch rising to (12,16).
                Line(6, 3, 18, 3);
                Line(18, 3, 18, 21);
                Line(18, 21, 12, 16);
                Line(12, 16, 6, 21);
                Line(6, 21, 6, 3);
                break;

            // A flag on its pole.
            case KitIcon.Campaign:
                // The pole spans the full height. The flag has four edges with its fly end notched
                // inward at (15.5,8.5).
                Line(6, 2.5f, 6, 21.5f);
                Line(6, 4, 19, 4);
                Line(19, 4, 15.5f, 8.5f);
                Line(15.5f, 8.5f, 19, 13);
                Line(19, 13, 6, 13);
                break;

            // A bound book: the spine line runs down its left side.
            case KitIcon.Catalogue:
                // Cover box, spine at x 8.5, and two 4.5-unit text lines.
                Box(5, 3, 19, 21);
                Line(8.5f, 3, 8.5f, 21);
                Line(11.5f, 8, 16, 8);
                Line(11.5f, 12, 16, 12);
                break;

            // A check inside a ring.
            case KitIcon.Confirmations:
                // Ring of radius 9 with a two-stroke check whose vertex is at (10.5,15.5).
                Arc(12, 12, 9, 0, 2 * MathF.PI);
                Line(7.5f, 12.5f, 10.5f, 15.5f);
                Line(10.5f, 15.5f, 16.5f, 9);
                break;

            // Two arrows out to opposite corners.
            case KitIcon.Expand:
                // Each arrow is a diagonal plus two 6-unit head lines meeting at the corner:
                // (20,4) for the first, (4,20) for the second.
                Line(13.5f, 10.5f, 20, 4);
                Line(14, 4, 20, 4);
                Line(20, 4, 20, 10);
                Line(10.5f, 13.5f, 4, 20);
                Line(4, 14, 4, 20);
                Line(4, 20, 10, 20);
                break;

            case KitIcon.Extras:
                // Four boxes of 6.5 units separated by a 3-unit gutter, from 10.5 to 13.5.
                Box(4, 4, 10.5f, 10.5f);
                Box(13.5f, 4, 20, 10.5f);
                Box(4, 13.5f, 10.5f, 20);
                Box(13.5f, 13.5f, 20, 20);
                break;

            // A funnel.
            case KitIcon.Filter:
                // Six segments: the rim, the tapering sides and a spout that narrows from 4 units
                // at y 13.
                Line(3, 5, 21, 5);
                Line(21, 5, 14, 13);
                Line(14, 13, 14, 20);
                Line(14, 20, 10, 18);
                Line(10, 18, 10, 13);
                Line(10, 13, 3, 5);
                break;

            // Four corner brackets round an empty middle.
            case KitIcon.Frame:
                // Each corner has two 6-unit segments. The middle 6 units of every side are left
                // open.
                Line(3, 9, 3, 3);
                Line(3, 3, 9, 3);
                Line(15, 3, 21, 3);
                Line(21, 3, 21, 9);
                Line(21, 15, 21, 21);
                Line(21, 21, 15, 21);
                Line(9, 21, 3, 21);
                Line(3, 21, 3, 15);
                break;

            case KitIcon.Home:
                // Roof lines meet at (12,3.5). The walls stand at 5.5 and 18.5, and a door box
                // sits on the floor line at y 20.
                Line(3, 11.5f, 12, 3.5f);
                Line(12, 3.5f, 21, 11.5f);
                Line(5.5f, 9.5f, 5.5f, 20);
                Line(18.5f, 9.5f, 18.5f, 20);
                Line(5.5f, 20, 18.5f, 20);
                Box(10, 14, 14, 20);
                break;

            // An envelope.
            case KitIcon.Invite:
                // Envelope box. Its flap lines start at the top corners and meet at (12,13).
                Box(3, 6, 21, 18);
                Line(3, 6, 12, 13);
                Line(12, 13, 21, 6);
                break;

            // A hash: the sign a code is typed after.
            case KitIcon.InviteCode:
                // Two slanted uprights crossed by two horizontals.
                Line(10, 4, 8, 20);
                Line(16, 4, 14, 20);
                Line(4.5f, 9, 19.5f, 9);
                Line(4.5f, 15, 19.5f, 15);
                break;

            case KitIcon.List:
                // Bullets of radius 1.2 at rows 6, 12 and 18, each followed by an 11-unit line.
                Arc(5, 6, 1.2f, 0, 2 * MathF.PI);
                Arc(5, 12, 1.2f, 0, 2 * MathF.PI);
                Arc(5, 18, 1.2f, 0, 2 * MathF.PI);
                Line(9, 6, 20, 6);
                Line(9, 12, 20, 12);
                Line(9, 18, 20, 18);
                break;

            // A clipboard of lines.
            case KitIcon.MissionList:
                // The board box, then a clip filled from 2.5 to 5.5 that straddles the board's top
                // edge at y 4. The last text line is shorter than the others.
                Box(5, 4, 19, 21);
                Fill(9, 2.5f, 15, 5.5f);
                Line(8, 10, 16, 10);
                Line(8, 14, 16, 14);
                Line(8, 18, 13, 18);
                break;

            // The speaker of Sound with a cross where its waves would be.
            case KitIcon.Mute:
                // The speaker geometry is identical to Sound's, so the two glyphs line up when
                // swapped.
                Fill(4, 9, 8, 15);
                painter.FillTriangle(At(8, 9), At(13, 4), At(13, 20), color);
                painter.FillTriangle(At(8, 9), At(13, 20), At(8, 15), color);
                // A cross spanning 15.5 to 21 in x and 9 to 15 in y.
                Line(15.5f, 9, 21, 15);
                Line(21, 9, 15.5f, 15);
                break;

            // An open folder, its front flap tipped forward.
            case KitIcon.OpenFile:
                // Back panel with a tab step at (9,6) to (11,8). The flap is a quadrilateral whose
                // top edge at y 11 runs out to x 22.
                Line(3, 6, 3, 19);
                Line(3, 6, 9, 6);
                Line(9, 6, 11, 8);
                Line(11, 8, 19, 8);
                Line(19, 8, 19, 11);
                Line(3, 19, 6, 11);
                Line(6, 11, 22, 11);
                Line(22, 11, 18.5f, 19);
                Line(18.5f, 19, 3, 19);
                break;

            // Person, set left, with a plus beside it.
            case KitIcon.ProfilePlus:
                // Person's head and shoulders shifted left to x 9, with a plus centred at (19,9)
                // whose arms reach 4 units each way.
                Arc(9, 7, 3.5f, 0, 2 * MathF.PI);
                Arc(9, 21, 7.5f, -MathF.PI / 2, MathF.PI / 2);
                Line(19, 5, 19, 13);
                Line(15, 9, 23, 9);
                break;

            // A handheld radio with its aerial.
            case KitIcon.Radio:
                // Body box, an aerial rising from y 8 to 2.5 at x 9.5, and three grille lines.
                Box(7, 8, 17, 21);
                Line(9.5f, 8, 9.5f, 2.5f);
                Line(9.5f, 12, 14.5f, 12);
                Line(9.5f, 15, 14.5f, 15);
                Line(9.5f, 18, 14.5f, 18);
                break;

            // A path winding between two end points.
            case KitIcon.Route:
                // The path ends sit exactly 2.5 units, one ring radius, from each end ring's
                // centre: (8,18) against (5.5,18) and (16,6) against (18.5,6).
                Arc(5.5f, 18, 2.5f, 0, 2 * MathF.PI);
                Arc(18.5f, 6, 2.5f, 0, 2 * MathF.PI);
                Line(8, 18, 16, 18);
                Line(16, 18, 16, 12);
                Line(16, 12, 8, 12);
                Line(8, 12, 8, 6);
                Line(8, 6, 16, 6);
                break;

            case KitIcon.TriangleRight:
                // A solid triangle with its apex on the centre line at x 18.
                painter.FillTriangle(At(8, 5), At(18, 12), At(8, 19), color);
                break;

            // An arrow rising out of a tray.
            case KitIcon.Upload:
                // The shaft rises from y 16 to 4.5 and the chevron sits at y 7. The tray is a
                // three-sided U open at the top.
                Line(12, 16, 12, 4.5f);
                painter.DrawChevron(At(12, 7), size * 0.4f, UiDirection.Up, stroke, color);
                Line(4, 14, 4, 20);
                Line(4, 20, 20, 20);
                Line(20, 20, 20, 14);
                break;

            // A screen on its stand.
            case KitIcon.Viewport:
                // Screen box, a neck from y 17 to 20.5, and an 8-unit foot.
                Box(3, 4, 21, 17);
                Line(12, 17, 12, 20.5f);
                Line(8, 20.5f, 16, 20.5f);
                break;
        }
    }
}
