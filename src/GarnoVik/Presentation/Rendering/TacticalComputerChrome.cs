using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Layout of the tactical computer's chrome: a header, a footer, the rail that
/// lists the pages, a status strip below the rail and the area a page draws in.
/// </summary>
internal readonly record struct TacticalComputerChrome(
    UiRect Header,
    UiRect Footer,
    UiRect Rail,
    UiRect Status,
    UiRect Page,
    bool PageVisible,
    float RowHeight,
    float RailPad,
    float Gutter)
{
    /// <summary>Rectangle of the child at <paramref name="index"/> in <see cref="Rail"/>.</summary>
    public UiRect PageRow(int index) => new(Rail.X + RailPad, Rail.Y + RailPad + (RowHeight * index), Rail.Width - (RailPad * 2f), RowHeight);

    /// <summary>True where the pointer is over any part of the interface.</summary>
    public bool OverInterface(float x, float y)
        => Contains(Header, x, y) || Contains(Footer, x, y) || Contains(Rail, x, y)
            || Contains(Status, x, y) || (PageVisible && Contains(Page, x, y));

    /// <summary>Lays out the chrome for a viewport and a number of pages.</summary>
    public static TacticalComputerChrome Measure(LayoutContext context, bool pageVisible, int pageCount)
    {
        float pad = context.Px(28f);
        float width = (float)context.Viewport.X;
        float height = (float)context.Viewport.Y;
        float header = context.Px(72f);
        float sidebar = context.Px(268f);
        float footer = context.Px(54f);
        float row = context.Px(44f);
        float railPad = context.Px(12f);

        // The rail grows with the page count: 5 pages at scale 1 give 5*44 + 2*12 = 244 pixels
        // tall, and zero pages leave only the padding.
        var rail = new UiRect(pad, header + pad, sidebar, (row * pageCount) + (railPad * 2f));

        // The status strip hangs 14 scaled pixels under the rail, so it moves down as pages are
        // added.
        var status = new UiRect(pad, rail.Bottom + context.Px(14f), sidebar, context.Px(178f));
        float pageX = rail.Right + pad;
        // The page keeps a minimum of 200 scaled pixels on each side, so on a small viewport it
        // runs past the right or bottom edge instead of collapsing to zero or going negative.
        var page = new UiRect(pageX, header + pad, MathF.Max(context.Px(200f), width - pageX - pad), MathF.Max(context.Px(200f), height - footer - pad - header - pad));
        return new TacticalComputerChrome(new UiRect(0f, 0f, width, header), new UiRect(0f, height - footer, width, footer), rail, status, page, pageVisible, row, railPad, pad);
    }

    /// <summary>
    /// Edges are inclusive, so a point on a shared border counts as inside both rectangles.
    /// </summary>
    public static bool Contains(UiRect rect, float x, float y)
        => x >= rect.X && x <= rect.Right && y >= rect.Y && y <= rect.Bottom;
}
