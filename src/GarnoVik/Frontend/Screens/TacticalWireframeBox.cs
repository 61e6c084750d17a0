/*
 * Draws a fixed-size box for one mission: a dark fill, the mission's PNG thumbnail if one can be
 * loaded, and a green outline with corner brackets on top. When there is no thumbnail, a crosshair
 * and caption are drawn instead. Thumbnails are loaded from disk on demand and kept per mission
 * id, failures included, so each id is searched for once. Drawing also triggers the first load for
 * the current id, which covers the default mission 1 when SetMission was never called.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

/// <summary>Green wireframe frame showing a mission thumbnail, or targeting crosshairs when no thumbnail is available.</summary>
internal sealed class TacticalWireframeBox : UiElement
{
    private readonly UiTheme _theme;
    /// <summary>
    /// Defaults to 1, so a box drawn before any SetMission call still has an id to load.
    /// </summary>
    private int _missionId = 1;
    private UiImage _thumbnail = UiImage.None;
    /// <summary>
    /// Failed loads are stored as UiImage.None too, so switching back to a mission never repeats
    /// its file search.
    /// </summary>
    private readonly Dictionary<int, UiImage> _thumbnailCache = new();

    public TacticalWireframeBox(UiTheme theme) => _theme = theme;

    public void SetMission(int missionId)
    {
        _missionId = missionId;
        // On a miss, TryGetValue leaves _thumbnail at its default, which the load result then
        // replaces.
        if (!_thumbnailCache.TryGetValue(missionId, out _thumbnail))
        {
            _thumbnail = TryLoadThumbnail(missionId);
            _thumbnailCache[missionId] = _thumbnail;
        }
    }

    /// <summary>
    /// Tries each candidate path in order and returns the first image built; a missing file, a read
    /// error or a missing image factory just moves on to the next path. For mission 3, the second
    /// candidate is mission_images/mission3.png, relative to the working directory.
    /// </summary>
    private UiImage TryLoadThumbnail(int missionId)
    {
        string[] paths =
        {
            $"/mission_images/mission{missionId}.png",
            $"mission_images/mission{missionId}.png",
            $"/game/mission_images/mission{missionId}.png",
            $"GarnoVik/mission_images/mission{missionId}.png",
            $"/Assets/mission_images/mission{missionId}.png",
            $"Assets/mission_images/mission{missionId}.png",
            $"apps/GarnoVik.Web/wwwroot/mission_images/mission{missionId}.png"
        };

        foreach (var p in paths)
        {
            // Any exception from the existence check or from PNG decoding is swallowed, so one bad
            // path does not stop the search.
            try
            {
                if (System.IO.File.Exists(p))
                {
                    var (pixels, w, h) = PngReader.Read(p);
                    if (_theme.ImageFactory is { } factory)
                    {
                        return factory.CreateImage(w, h, pixels);
                    }
                }
            }
            catch { }
        }
        return UiImage.None;
    }

    /// <summary>
    /// Uses the element's own Width and Height scaled to pixels and ignores the available space.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(context.Px(Width), context.Px(Height));

    protected override void OnDraw(UiPainter painter)
    {
        var r = Bounds;
        if (r.IsEmpty) return;

        // 1. Draw deep tactical dark background frame
        painter.FillRect(r, Bgra32.FromRgb(6, 14, 8), UiBlend.Over);

        // This only loads when the id has no cache entry yet, because SetMission returns any
        // cached result, a cached failure included. It is skipped while the theme has no image
        // factory, so no failure gets cached before an image could be built.
        if (!_thumbnail.IsValid && _theme.ImageFactory != null)
        {
            SetMission(_missionId);
        }

        if (_thumbnail.IsValid)
        {
            // The thumbnail is stretched over the whole box using the full texture rectangle,
            // underneath the border drawn next.
            painter.DrawSprite(_thumbnail, r, UiRect.Unit, Bgra32.White);
        }

        // 2. Draw glowing holographic blueprint outer border
        float border = painter.Context.Px(1.5f);
        var neon = Bgra32.FromRgb(60, 220, 95);

        // Outer wireframe box
        painter.StrokeRect(r, border, neon, UiBlend.Over);

        // Outer corner brackets (L shapes at the 4 corners)
        float cornerLen = painter.Context.Px(16);

        // Top-Left
        painter.StrokeSoft(new UiVec2(r.X, r.Y + cornerLen), new UiVec2(r.X, r.Y), border, neon);
        // Each corner bracket is two strokes of cornerLen meeting at the corner point, laid over
        // the outline.
        painter.StrokeSoft(new UiVec2(r.X, r.Y), new UiVec2(r.X + cornerLen, r.Y), border, neon);

        // Top-Right
        painter.StrokeSoft(new UiVec2(r.Right - cornerLen, r.Y), new UiVec2(r.Right, r.Y), border, neon);
        painter.StrokeSoft(new UiVec2(r.Right, r.Y), new UiVec2(r.Right, r.Y + cornerLen), border, neon);

        // Bottom-Left
        painter.StrokeSoft(new UiVec2(r.X, r.Bottom - cornerLen), new UiVec2(r.X, r.Bottom), border, neon);
        painter.StrokeSoft(new UiVec2(r.X, r.Bottom), new UiVec2(r.X + cornerLen, r.Bottom), border, neon);

        // Bottom-Right
        painter.StrokeSoft(new UiVec2(r.Right - cornerLen, r.Bottom), new UiVec2(r.Right, r.Bottom), border, neon);
        painter.StrokeSoft(new UiVec2(r.Right, r.Bottom), new UiVec2(r.Right, r.Bottom - cornerLen), border, neon);

        // The crosshair and caption appear only as the placeholder when there is no thumbnail.
        if (!_thumbnail.IsValid)
        {
            // 3. Draw stylized central crosshairs
            float centerX = r.X + (r.Width * 0.5f);
            float centerY = r.Y + (r.Height * 0.5f);
            float crossSize = painter.Context.Px(24);

            painter.StrokeSoft(new UiVec2(centerX - crossSize, centerY), new UiVec2(centerX + crossSize, centerY), border, Bgra32.FromRgba(60, 220, 95, 120));
            painter.StrokeSoft(new UiVec2(centerX, centerY - crossSize), new UiVec2(centerX, centerY + crossSize), border, Bgra32.FromRgba(60, 220, 95, 120));

            // 4. Draw monospaced vector readout text
            string label = "[ TACTICAL RECON ]";
            float fontSize = painter.Context.Px(18);
            float textW = _theme.Mono.Measure(label.AsSpan(), fontSize).X;
            // The caption is centred by its measured width and placed 12 scaled units below the
            // crosshair's lower end; in a box from x 0 to 200, a 120-wide caption starts at x 40.
            painter.DrawText(_theme.Mono, label.AsSpan(), new UiVec2(centerX - (textW * 0.5f), centerY + crossSize + painter.Context.Px(12)), fontSize, Bgra32.FromRgba(78, 255, 120, 180));
        }
    }
}
