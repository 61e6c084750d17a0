using FentaTec.Core.Graphics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The developer overlay: panels of text lines on a dark backing (top left for the debug panel,
/// top right for the performance panel) and screen marks drawn over the 3D view.
/// </summary>
public sealed class DebugOverlayRenderer : IDisposable
{
    private static readonly Bgra32 Backing = new(0, 0, 0, 160);
    private static readonly Bgra32 Text = new(255, 255, 255, 255);

    private BitmapTextRenderer? _font;

    /// <summary>Draws with the given bitmap font, whose sprite it owns.</summary>
    public DebugOverlayRenderer(BitmapTextRenderer font) => _font = font ?? throw new ArgumentNullException(nameof(font));

    /// <summary>True while the overlay has its font.</summary>
    public bool IsReady => _font is not null;

    /// <summary>The gap between two panels and between a panel and the screen edge: 1/120 of the shorter side, at least 4 pixels.</summary>
    public static float PanelGapPixels(int width, int height) => MathF.Max(4f, MathF.Min(width, height) / 120f);

    /// <summary>Draws the lines as a panel at the top left; returns the panel's height below the top edge (0 when nothing was drawn).</summary>
    public float Draw(SpriteBatch batch, IReadOnlyList<string> lines, int width, int height)
        => DrawPanel(batch, lines, width, height, rightAligned: false, top: 0f);

    /// <summary>Draws the lines as a panel at the top right, <paramref name="stackBelow"/> pixels down.</summary>
    public void DrawTopRight(SpriteBatch batch, IReadOnlyList<string> lines, int width, int height, float stackBelow)
        => DrawPanel(batch, lines, width, height, rightAligned: true, top: stackBelow);

    /// <summary>Draws marks in window pixels: a mark with no label as a run of dots from its start to its end, shrinking from one radius to the other; a labelled one as its text at its start.</summary>
    public void DrawScreenMarks(SpriteBatch batch, IReadOnlyList<ScreenMark> marks, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(marks);
        if (_font is not { } font)
            return;

        foreach (ScreenMark mark in marks)
        {
            if (mark.Label is { } label)
            {
                font.Draw(batch, label, mark.From.X, mark.From.Y, mark.Color);
                continue;
            }

            float dx = mark.To.X - mark.From.X, dy = mark.To.Y - mark.From.Y;
            float length = MathF.Sqrt((dx * dx) + (dy * dy));
            float step = MathF.Max(1f, MathF.Min(mark.FromRadius, mark.ToRadius));
            int dots = Math.Clamp((int)(length / step) + 1, 1, 4096);
            for (int i = 0; i <= dots; i++)
            {
                float t = i / (float)dots;
                float x = mark.From.X + (dx * t), y = mark.From.Y + (dy * t);
                // Dots off the window are skipped.
                if (x < 0 || y < 0 || x > width || y > height)
                    continue;
                float r = MathF.Max(1f, mark.FromRadius + ((mark.ToRadius - mark.FromRadius) * t));
                batch.FillRect(new RectF(x - r, y - r, r * 2f, r * 2f), mark.Color);
            }
        }
    }

    public void Dispose()
    {
        _font?.Font.Dispose();
        _font = null;
    }

    private float DrawPanel(SpriteBatch batch, IReadOnlyList<string> lines, int width, int height, bool rightAligned, float top)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(lines);
        if (_font is not { } font || lines.Count == 0)
            return 0f;

        float gap = PanelGapPixels(width, height);
        float panelWidth = 0f;
        foreach (string line in lines)
            panelWidth = MathF.Max(panelWidth, font.Measure(line).Width);
        float panelHeight = lines.Count * font.LineHeight;

        float x = rightAligned ? width - gap - panelWidth : gap;
        float y = top + gap;
        batch.FillRect(new RectF(x - (gap * 0.5f), y - (gap * 0.5f), panelWidth + gap, panelHeight + gap), Backing);
        foreach (string line in lines)
        {
            font.Draw(batch, line, x, y, Text);
            y += font.LineHeight;
        }

        // The height reaches to the bottom of the backing.
        return top + gap + panelHeight + (gap * 0.5f);
    }
}
