namespace FentaTec.Presentation.Rendering;

using System.Runtime.InteropServices;
using FentaTec.UI.Layout;

/// <summary>Measured geometry for the original 760x720 tactical computer.</summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct TacticalComputerChrome(
    UiRect Top,
    UiRect Bottom,
    UiRect Map,
    UiRect Page,
    bool PageVisible,
    float Unit,
    float Line)
{
    /// <summary>Original computer height.</summary>
    public const float DesignHeight = 720f;
    /// <summary>Original machine page width.</summary>
    public const float PageWidth = 760f;

    /// <summary>Scale an original design unit.</summary>
    public float Px(float design) => design * Unit;
    /// <summary>Content inset.</summary>
    public float Gutter => Px(16f);
    /// <summary>True over the top bar, the bottom bar, or the page when it is visible.</summary>
    public bool OverInterface(float x, float y) =>
        Contains(Top, x, y) || Contains(Bottom, x, y) || PageVisible && Contains(Page, x, y);

    /// <summary>Native unit for the logical height. Scale-up is allowed, shrinking never obscures content.</summary>
    public static float UnitFor(float height) => MathF.Max(0.75f, height / DesignHeight);

    /// <summary>Measure native tabs and filled-region seams. Does not retain spans or clocks.</summary>
    public static TacticalComputerChrome Measure(float width, float height, float line, bool pageVisible,
        ReadOnlySpan<float> tabWidths, Span<UiRect> tabs, float pixelDensity = 1f)
    {
        // Hardware-analogous density: retain labels as panel elements, not tiny glyphs.
        float unit = MathF.Max(UnitFor(height), pixelDensity >= 1.5f ? pixelDensity * 0.9f : 0f);
        // Bar heights are rounded to whole pixels so the seams align. The line height is added
        // unscaled.
        float topHeight = MathF.Round(line + 16f * unit);
        float bottomHeight = MathF.Round(line + 12f * unit);
        UiRect top = new(0, 0, width, topHeight);
        UiRect bottom = new(0, height - bottomHeight, width, bottomHeight);
        // The map fills the gap between the bars, clamped to zero height when the bars overlap on
        // very short screens.
        UiRect map = new(0, top.Bottom, width, MathF.Max(0, bottom.Y - top.Bottom));
        float cursor = 16f * unit;
        float tabInset = 4f * unit;
        // Tabs or widths beyond the shorter span are left untouched.
        for (int i = 0; i < tabs.Length && i < tabWidths.Length; i++)
        {
            // Adds 20 units of padding. A 60 px label at unit 1.5 gives round(90) = 90.
            float tabWidth = MathF.Round(tabWidths[i] + 20f * unit);
            // The cursor is rounded only when placing a tab, so fractional advances add up without
            // rounding drift. Tabs span the top bar minus the inset above and below.
            tabs[i] = new UiRect(MathF.Round(cursor), tabInset, tabWidth, topHeight - tabInset * 2);
            cursor += tabWidth + 6f * unit;
        }
        // Page width is capped at 760 scaled units and shrinks to leave a 20-unit margin each
        // side, never going below zero. With width 1280 and unit 1 it is min(760, 1240) = 760,
        // centred at x 260.
        float margin = 20f * unit, pageWidth = MathF.Min(PageWidth * unit, MathF.Max(0, width - margin * 2));
        UiRect page = new(MathF.Round((width - pageWidth) * 0.5f), map.Y + margin, pageWidth, MathF.Max(0, map.Height - margin * 2));
        return new TacticalComputerChrome(top, bottom, map, page, pageVisible, unit, line);
    }

    /// <summary>Closed edge tests shared by click, hover, and paint-through action resolution.</summary>
    public static bool Contains(UiRect rect, float x, float y) =>
        x >= rect.X && x <= rect.Right && y >= rect.Y && y <= rect.Bottom;
}
