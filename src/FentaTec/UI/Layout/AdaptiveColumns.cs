namespace FentaTec.UI.Layout;

/// <summary>
/// Arranges its children as equal-width columns, or stacks them vertically when the available
/// width can't give every column at least <see cref="MinColumnWidth"/>.
/// </summary>
/// <remarks>
/// <para><b>Threshold.</b> The area stacks when the available width is less than the column
/// count times <see cref="MinColumnWidth"/> plus the spacing between them, both scaled by the
/// layout context.</para>
/// <para>Stacked, children keep their own measurement — the area simply grows tall and the
/// column it sits in can scroll.</para>
/// </remarks>
public class AdaptiveColumns : UiElement
{
    /// <summary>
    /// Column width floor in logical pixels: how narrow each column may get before the area
    /// falls back to a single vertical stack.
    /// </summary>
    public float MinColumnWidth { get; set; } = 520f;

    /// <summary>Gap in logical pixels between columns (block spacing).</summary>
    public float Spacing { get; set; } = 20f;

    /// <summary>Whether the last measure stacked (diagnostic / for tests).</summary>
    public bool IsStacked { get; private set; }

    public UiElement Add(UiElement column)
    {
        AddChild(column);
        return column;
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        List<UiElement> columns = Columns();
        if (columns.Count == 0)
        {
            return UiVec2.Zero;
        }

        float spacing = context.Px(Spacing);
        // With Px scale 1 and three columns: 3 × 520 + 2 × 20 = 1600, so any width under 1600
        // stacks.
        IsStacked = available.X < columns.Count * context.Px(MinColumnWidth) + (columns.Count - 1) * spacing;

        if (IsStacked)
        {
            float height = 0;
            foreach (UiElement column in columns)
            {
                // Stacked columns are measured at full width with unbounded height; the area grows
                // rather than clipping.
                column.Measure(context, new UiVec2(available.X, float.PositiveInfinity));
                height += column.DesiredSize.Y;
            }

            // The stacked height includes spacing between columns, matching the y advance in
            // ArrangeContent.
            return new UiVec2(available.X, height + (columns.Count - 1) * spacing);
        }

        float width = ColumnWidth(available.X, columns.Count, spacing);
        float tallest = 0;
        foreach (UiElement column in columns)
        {
            column.Measure(context, new UiVec2(width, float.PositiveInfinity));
            tallest = MathF.Max(tallest, column.DesiredSize.Y);
        }

        return new UiVec2(available.X, tallest);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        List<UiElement> columns = Columns();
        float spacing = context.Px(Spacing);

        // Depends on IsStacked from the last measure, so Measure must run before Arrange.
        if (IsStacked)
        {
            float y = contentRect.Y;
            foreach (UiElement column in columns)
            {
                column.Arrange(new UiRect(contentRect.X, y, contentRect.Width, column.DesiredSize.Y));
                y += column.DesiredSize.Y + spacing;
            }
            return;
        }

        float width = ColumnWidth(contentRect.Width, columns.Count, spacing);
        float x = contentRect.X;
        foreach (UiElement column in columns)
        {
            column.Arrange(new UiRect(x, contentRect.Y, width, column.DesiredSize.Y));
            x += width + spacing;
        }
    }

    private static float ColumnWidth(float total, int count, float spacing)
    {
        // Clamped at 0 so spacing larger than the total width cannot give negative columns.
        return MathF.Max(0, (total - (count - 1) * spacing) / count);
    }

    private List<UiElement> Columns()
    {
        // Collapsed children take neither width nor spacing.
        return Children.Where(c => c.Visibility != Visibility.Collapsed).ToList();
    }
}
