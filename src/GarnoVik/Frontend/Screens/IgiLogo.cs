/*
 * Shows a title logo in a fixed 640 by 120 box, centered horizontally. On the first draw it
 * searches a list of paths for a PNG, decodes the first one it can load, and turns it into a
 * texture through the theme's image factory. The result is cached whether or not a texture was
 * made. A valid texture is drawn centered and fitted to the bounds at a 2.5 width-to-height ratio.
 * Otherwise three text labels are drawn from theme fonts, centered around the box's horizontal
 * middle.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

public sealed class IgiLogo : UiElement
{
    private readonly UiTheme _theme;
    private UiImage _logoTexture = UiImage.None;
    /// <summary>
    /// Set on the first lookup, so the file search and decode run at most once, even when no path
    /// exists or every load fails.
    /// </summary>
    private bool _attempted;

    public IgiLogo(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        Width = 640;
        Height = 120;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    private UiImage GetLogoTexture()
    {
        if (_attempted) return _logoTexture;
        _attempted = true;

        // Paths are tried in order, and the first one that loads wins. Relative entries resolve
        // against the process's current directory.
        string[] paths =
        [
            "/menu_images/logo.png",
            "menu_images/logo.png",
            "/game/menu_images/logo.png",
            "GarnoVik/menu_images/logo.png",
            "/Assets/menu_images/logo.png",
            "Assets/menu_images/logo.png",
            "apps/GarnoVik.Web/wwwroot/menu_images/logo.png"
        ];

        foreach (var p in paths)
        {
            // Any exception from the existence check, the decode or the image creation is
            // swallowed, and the loop moves on to the next path.
            try
            {
                if (System.IO.File.Exists(p))
                {
                    var (pixels, width, height) = GarnoVik.Core.Graphics.PngReader.Read(p);
                    var factory = _theme.ImageFactory;
                    // If the theme has no image factory, the decoded pixels are dropped and the
                    // search continues, so later paths may be read as well.
                    if (factory is not null)
                    {
                        _logoTexture = factory.CreateImage(width, height, pixels);
                        break;
                    }
                }
            }
            catch { }
        }

        return _logoTexture;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        return new UiVec2(context.Px(Width), context.Px(Height));
    }

    protected override void OnDraw(UiPainter painter)
    {
        var b = Bounds;
        if (b.IsEmpty) return;

        var logo = GetLogoTexture();
        if (logo.IsValid)
        {
            // The logo is fitted by height first and narrowed only if that overflows. For bounds
            // of 640x120, h is 120 and w is 300, which fits, so x is offset by 170. For bounds of
            // 200x120, w would be 300, so it becomes 200 and h becomes 80.
            float targetAspect = 2.5f; // 600x240
            float h = b.Height;
            float w = h * targetAspect;

            if (w > b.Width)
            {
                w = b.Width;
                h = w / targetAspect;
            }

            float x = b.X + (b.Width - w) * 0.5f;
            float y = b.Y + (b.Height - h) * 0.5f;

            painter.DrawSprite(logo, new UiRect(x, y, w, h), UiRect.Unit, Bgra32.White, UiBlend.Alpha);
        }
        else
        {
            // Every fallback label is measured and then centered on cx, and vertical offsets go
            // through Px so they scale with the layout.
            float cx = b.X + b.Width * 0.5f;

            // 1. "P R O J E C T" - Wide letter-spaced tactical branding label
            var projectText = "P  R  O  J  E  C  T".AsSpan();
            float projectSize = painter.Context.Px(20);
            var projectMetrics = _theme.Heading.Measure(projectText, projectSize);
            float projectX = cx - projectMetrics.X * 0.5f;
            painter.DrawText(_theme.Heading, projectText, new UiVec2(projectX, b.Y + painter.Context.Px(4)), projectSize, Bgra32.FromRgb(200, 230, 200), UiBlend.Alpha);

            // 2. "I . G . I ." - Massive mission insignia title
            var igiText = "I . G . I .".AsSpan();
            float igiSize = painter.Context.Px(64);
            var igiMetrics = _theme.Display.Measure(igiText, igiSize);
            float igiX = cx - igiMetrics.X * 0.5f;
            // The title sits 26 scaled units below the top. Its shadow is drawn first at a fixed
            // 3-pixel offset that is not scaled by Px, so the main text covers it.
            float igiY = b.Y + painter.Context.Px(26);

            // Heavy drop shadow for deep HUD depth
            painter.DrawText(_theme.Display, igiText, new UiVec2(igiX + 3, igiY + 3), igiSize, Bgra32.FromRgba(0, 0, 0, 200), UiBlend.Alpha);
            // Text in premium tactical pale-green
            painter.DrawText(_theme.Display, igiText, new UiVec2(igiX, igiY), igiSize, Bgra32.FromRgb(220, 250, 220), UiBlend.Alpha);

            // 3. "V1.0" - Bright build badge placed next to IGI
            var verText = "V1.0".AsSpan();
            // The badge is placed from the title's measured right edge plus 8 scaled units and
            // lowered 36 units, so its position follows the title's width rather than the center.
            float verSize = painter.Context.Px(18);
            // Place it to the right of the IGI text
            painter.DrawText(_theme.Mono, verText, new UiVec2(igiX + igiMetrics.X + painter.Context.Px(8), igiY + painter.Context.Px(36)), verSize, Bgra32.FromRgb(125, 255, 155), UiBlend.Alpha);
        }
    }
}
