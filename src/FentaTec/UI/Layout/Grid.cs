/*
 * Places visible children into cells of a table whose column and row tracks are fixed, sized to
 * their content, or given weighted shares of the leftover space. Track sizes come from
 * ResolveTracks, which reads children's DesiredSize for Auto tracks, so children are measured
 * before the tracks are resolved. Arranging resolves columns first and then measures each child
 * again at its column-span width before resolving rows. Out-of-range placements are pulled onto
 * the last track and spans are cut to fit, so a child always lands inside the grid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.UI.Drawing;

namespace FentaTec.UI.Layout;

/// <summary>
/// Table layout: explicit track definitions, per-child row/column placement with optional spans, and
/// <see cref="GridLength.Star"/> proportional columns.
/// </summary>
public class Grid : UiElement
{
    public IList<GridLength> ColumnDefinitions { get; } = new List<GridLength>();

    public IList<GridLength> RowDefinitions { get; } = new List<GridLength>();

    public float ColumnSpacing { get; set; }

    public float RowSpacing { get; set; }

    public Thickness Padding { get; set; }

    /// <summary>
    /// Cell placement per child. A child missing from this map is arranged at row 0, column 0, but
    /// it is ignored when Auto tracks are sized.
    /// </summary>
    private readonly Dictionary<UiElement, Cell> _cells = new();

    /// <summary>Adds a child at a cell (e.g. <c>Add(img, row: 0, column: 2)</c>).</summary>
    public UiElement Add(UiElement child, int row, int column, int rowSpan = 1, int columnSpan = 1)
    {
        AddChild(child);
        // Negative indices become 0 and spans below 1 become 1. Indices beyond the defined tracks
        // are kept here and clamped only at arrange time.
        _cells[child] = new Cell(Math.Max(0, row), Math.Max(0, column), Math.Max(1, rowSpan), Math.Max(1, columnSpan));
        return child;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var pad = context.Px(Padding);
        float cSpacing = context.Px(ColumnSpacing);
        float rSpacing = context.Px(RowSpacing);
        var inner = new UiVec2(MathF.Max(0f, available.X - pad.Horizontal), MathF.Max(0f, available.Y - pad.Vertical));

        // With no definitions, a single star track fills the whole axis.
        var columns = ColumnDefinitions.Count > 0 ? ColumnDefinitions.ToArray() : new[] { GridLength.Star };
        var rows = RowDefinitions.Count > 0 ? RowDefinitions.ToArray() : new[] { GridLength.Star };

        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Children are measured against the whole inner box here, not their cell, so their
            // desired sizes feed Auto tracks in the calls below.
            child.Measure(context, inner);
        }

        float[] colSizes = ResolveTracks(columns, inner.X, cSpacing, context, horizontal: true);
        float[] rowSizes = ResolveTracks(rows, inner.Y, rSpacing, context, horizontal: false);

        // Star tracks take all remaining space, so with any star track the desired size grows to
        // the available size.
        float w = Sum(colSizes) + cSpacing * Math.Max(0, colSizes.Length - 1);
        float h = Sum(rowSizes) + rSpacing * Math.Max(0, rowSizes.Length - 1);
        return new UiVec2(w + pad.Horizontal, h + pad.Vertical);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var inner = contentRect.Deflate(context.Px(Padding));
        float cSpacing = context.Px(ColumnSpacing);
        float rSpacing = context.Px(RowSpacing);

        var columns = ColumnDefinitions.Count > 0 ? ColumnDefinitions.ToArray() : new[] { GridLength.Star };
        var rows = RowDefinitions.Count > 0 ? RowDefinitions.ToArray() : new[] { GridLength.Star };

        float[] colSizes = ResolveTracks(columns, inner.Width, cSpacing, context, horizontal: true);
        // Measure into the resolved column width so text/microfont children wrap to the span's width.
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var cell = CellOf(child);
            // A column past the last track falls back to the last one, and the span is cut so it
            // never reads past the end of colSizes.
            int col = Math.Min(cell.Column, colSizes.Length - 1);
            int span = Math.Min(cell.ColumnSpan, colSizes.Length - col);
            child.Measure(context, new UiVec2(SpanSize(colSizes, col, span, cSpacing), inner.Height));
        }
        // Rows are resolved after the width-constrained measure so that Auto rows see the heights
        // of children that now wrap. Auto columns above still used the first-pass widths.
        float[] rowSizes = ResolveTracks(rows, inner.Height, rSpacing, context, horizontal: false);
        // Offsets and spans include the spacing, so cells line up with gaps between tracks but not
        // at the edges.
        float[] colOffsets = Offsets(inner.X, colSizes, cSpacing);
        float[] rowOffsets = Offsets(inner.Y, rowSizes, rSpacing);

        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var cell = CellOf(child);
            int col = Math.Min(cell.Column, colSizes.Length - 1);
            int row = Math.Min(cell.Row, rowSizes.Length - 1);
            int colSpan = Math.Min(cell.ColumnSpan, colSizes.Length - col);
            int rowSpan = Math.Min(cell.RowSpan, rowSizes.Length - row);

            float x = colOffsets[col];
            float y = rowOffsets[row];
            float width = SpanSize(colSizes, col, colSpan, cSpacing);
            float height = SpanSize(rowSizes, row, rowSpan, rSpacing);
            child.Arrange(new UiRect(x, y, width, height));
        }
    }

    private Cell CellOf(UiElement child) => _cells.TryGetValue(child, out var cell) ? cell : new Cell(0, 0, 1, 1);

    private static float Sum(float[] values)
    {
        float s = 0f;
        foreach (var v in values) s += v;
        return s;
    }

    /// <summary>
    /// Returns each track's start position, with a running cursor advanced by size plus gap. For
    /// example, start 10, sizes [100, 50] and gap 8 give [10, 118].
    /// </summary>
    private static float[] Offsets(float start, float[] sizes, float gap)
    {
        var offsets = new float[sizes.Length];
        float cursor = start;
        for (int i = 0; i < sizes.Length; i++)
        {
            offsets[i] = cursor;
            cursor += sizes[i] + gap;
        }
        return offsets;
    }

    /// <summary>
    /// Sums the spanned tracks plus the gaps inside the span. Columns 0 to 1 of [100, 50] with gap
    /// 8 give 158.
    /// </summary>
    private static float SpanSize(float[] sizes, int start, int span, float gap)
    {
        float s = 0f;
        for (int i = 0; i < span; i++) s += sizes[start + i];
        return s + gap * Math.Max(0, span - 1);
    }

    private float[] ResolveTracks(GridLength[] tracks, float available, float gap, LayoutContext context, bool horizontal)
    {
        var sizes = new float[tracks.Length];
        // The gaps between tracks are reserved before any star track gets space.
        float taken = gap * Math.Max(0, tracks.Length - 1);
        float totalStars = 0f;

        for (int i = 0; i < tracks.Length; i++)
        {
            switch (tracks[i].Unit)
            {
                case GridUnit.Absolute:
                    // Absolute lengths are in design units and are scaled to pixels here.
                    sizes[i] = context.Px(tracks[i].Value);
                    taken += sizes[i];
                    break;
                case GridUnit.Auto:
                    sizes[i] = AutoTrackSize(i, horizontal);
                    taken += sizes[i];
                    break;
                case GridUnit.Star:
                    // Negative weights count as 0, and if every weight is 0 the star tracks keep a
                    // size of 0.
                    totalStars += MathF.Max(0f, tracks[i].Value);
                    break;
            }
        }

        if (totalStars > 0f)
        {
            // The leftover is split by weight and never goes below 0, so fixed tracks that
            // overflow squeeze star tracks to 0. For example, available 400, gap 10, and tracks
            // Absolute(100) at scale 1, Star and Stars(3) reserve 120, leaving 280 split into 70
            // and 210.
            float remaining = MathF.Max(0f, available - taken);
            for (int i = 0; i < tracks.Length; i++)
            {
                if (tracks[i].Unit == GridUnit.Star)
                    sizes[i] = remaining * (MathF.Max(0f, tracks[i].Value) / totalStars);
            }
        }
        return sizes;
    }

    /// <summary>
    /// Takes the largest desired size among visible, single-span children placed via Add in this
    /// track, or 0 if there are none. The index compared is the stored one, not the clamped one.
    /// </summary>
    private float AutoTrackSize(int track, bool horizontal)
    {
        float size = 0f;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed || !_cells.TryGetValue(child, out var cell)) continue;
            int index = horizontal ? cell.Column : cell.Row;
            int span = horizontal ? cell.ColumnSpan : cell.RowSpan;
            if (index == track && span == 1)
                size = MathF.Max(size, horizontal ? child.DesiredSize.X : child.DesiredSize.Y);
        }
        return size;
    }

    private readonly record struct Cell(int Row, int Column, int RowSpan, int ColumnSpan);
}
