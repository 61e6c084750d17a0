using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// A label/value grid in the style of editor inspectors: a two-column list of rows, each naming a property beside an
/// editor holding its value, optionally grouped under collapsible <see cref="Section"/> headings and split by a
/// divider the user drags.
/// </summary>
/// <remarks>
/// The binding is by refresh callbacks, not events: each update pass re-reads every row whose editor has neither the
/// focus nor a pointer capture, so a value changed elsewhere (undo, a second view) appears without wiring each
/// property's changed event, while a row being edited keeps what the user is working on.
/// </remarks>
public sealed class PropertyGrid : EditorElement
{
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Ordinal comparison: titles differing only in case are tracked as separate sections.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    private readonly ScrollModel _scroll = new();
    private float _labelFraction = 0.38f;
    private bool _dividerHeld;

    /// <summary>Initialises a new instance of the <see cref="PropertyGrid"/> class.</summary>
    /// <param name="theme">The colours/font to draw with.</param>
    public PropertyGrid(EditorTheme theme) : base(theme) { }

    /// <summary>Gets or sets the line shown when there are no rows.</summary>
    public string EmptyText { get; set; } = "Nothing selected";

    /// <summary>Gets or sets what the row menu's "Revert All Changes" runs; <c>null</c> leaves that item out.</summary>
    public Action? RevertAll { get; set; }

    /// <summary>Gets the number of rows, sections included.</summary>
    public int Count => _entries.Count;

    /// <inheritdoc/>
    public override EditorCursor Cursor =>
        _dividerHeld || NearDivider(Root?.PointerPosition ?? default) ? EditorCursor.ResizeHorizontal : EditorCursor.Arrow;

    /// <summary>
    /// A row is the theme's row height plus 4px. Every row offset, height and wheel step is a
    /// multiple of this.
    /// </summary>
    private float Row => Theme.RowHeight + Theme.Px(4f);

    // ---- rows -----------------------------------------------------------------------------------------------------

    /// <summary>Empties the grid.</summary>
    public void Clear()
    {
        _entries.Clear();
        // The editors are detached along with the entries. Collapse state and scroll position are
        // kept.
        ClearChildren();
    }

    /// <summary>Adds a collapsible group header above the rows added after it, until the next header.</summary>
    /// <param name="title">The group title.</param>
    public void Section(string title) => _entries.Add(new Entry(title, null, null, true));

    /// <summary>Adds a row for a text value. The grid re-runs <paramref name="get"/> on each update while the
    /// editor is neither focused nor capturing.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Receives each committed value; <c>null</c> disables the row.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public TextField Text(string label, Func<string> get, Action<string>? set = null, string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // The initial value is read once here; later reads come from the refresh callback.
        var field = new TextField(Theme) { Text = get(), IsEnabled = set != null };
        if (set != null)
        {
            field.Committed += set;
        }

        Add(label, field, () => field.Text = get(), tooltip);
        return field;
    }

    /// <summary>Adds a row for a <see cref="ComboField"/>: a free-text value with a suggestion list. The model is
    /// re-read as for <see cref="Text"/>.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Receives each committed value.</param>
    /// <param name="suggest">The suggestion list; see <see cref="ComboField.Suggest"/>.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public ComboField Combo(
        string label,
        Func<string> get,
        Action<string> set,
        Func<IReadOnlyList<ComboItem>> suggest,
        string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        // Unlike the other rows, this one is always enabled and always subscribes set.
        var field = new ComboField(Theme) { Text = get(), Suggest = suggest };
        field.Committed += set;
        Add(label, field, () => field.Text = get(), tooltip);
        return field;
    }

    /// <summary>Adds a row for a number. The callbacks follow the <see cref="Text"/> contract: disabled when
    /// <paramref name="set"/> is <c>null</c>, and the model is re-read while the row isn't being edited. The second
    /// argument of <paramref name="set"/> is the field's flag for whether the value is final.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Receives each change; <c>null</c> disables the row.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public NumberField Number(string label, Func<double> get, Action<double, bool>? set, string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        var field = new NumberField(Theme) { Value = get(), IsEnabled = set != null };
        if (set != null)
        {
            field.ValueChanged += set;
        }

        Add(label, field, () => field.Value = get(), tooltip);
        return field;
    }

    /// <summary>Adds a row for a fixed-width vector — coordinates, per-axis scales — holding the component count the
    /// current value has. The callbacks follow the <see cref="Text"/> contract; <paramref name="set"/> receives the
    /// whole vector, freshly read, with the changed axis already updated, and, as in <see cref="Number"/>, the
    /// field's flag for whether the value is final.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="get">Reads the current value; the row's component count is this value's count.</param>
    /// <param name="set">Receives each change with the whole vector; <c>null</c> disables the row.</param>
    /// <param name="labels">The per-axis tags; see <see cref="VectorField.Labels"/>.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public VectorField Vector(
        string label,
        Func<IReadOnlyList<double>> get,
        Action<double[], bool> ?set,
        IReadOnlyList<string> ?labels = null,
        string ?tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        var current = get();
        // The component count is fixed from this first reading of get.
        var field = new VectorField(Theme, current.Count, labels) { Values = current, IsEnabled = set != null };
        if (set != null)
        {
            field.ValueChanged += (axis, value, final) =>
            {
                // The vector is re-read here rather than taken from the field, so the other axes
                // carry the model's current values. ToArray gives the setter its own array,
                // leaving the list returned by get untouched.
                var vector = get().ToArray();
                // The axis index comes from the field, which was built with the component count of
                // the first reading of get.
                vector[axis] = value;
                set(vector, final);
            };
        }

        Add(label, field, () => field.Values = get(), tooltip);
        return field;
    }

    /// <summary>Adds a row for a boolean, as a <see cref="CheckBox"/> with no caption. The callbacks follow the
    /// <see cref="Text"/> contract; <paramref name="set"/> receives the box's new state each time it changes.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="get">Reads the current value.</param>
    /// <param name="set">Receives each change; <c>null</c> disables the row.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public CheckBox Bool(string label, Func<bool> get, Action<bool>? set, string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        var box = new CheckBox(Theme, string.Empty) { IsChecked = get(), IsEnabled = set != null };
        if (set != null)
        {
            box.CheckedChanged += set;
        }

        Add(label, box, () => box.IsChecked = get(), tooltip);
        return box;
    }

    /// <summary>Adds a row for one member of a closed set — an enum or a fixed vocabulary — as a
    /// <see cref="Dropdown"/>. The callbacks follow the <see cref="Text"/> contract; <paramref name="set"/> receives
    /// each changed selection index.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="options">The closed set, in selection-index order.</param>
    /// <param name="get">Reads the current selection index.</param>
    /// <param name="set">Receives the changed selection; <c>null</c> disables the row.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    public Dropdown Choice(string label, IReadOnlyList<string> options, Func<int> get, Action<int>? set, string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(get);
        var dropdown = new Dropdown(Theme) { Options = options, SelectedIndex = get(), IsEnabled = set != null };
        if (set != null)
        {
            dropdown.SelectionChanged += set;
        }

        Add(label, dropdown, () => dropdown.SelectedIndex = get(), tooltip);
        return dropdown;
    }

    /// <summary>Marks the row most recently added with the test for whether its value differs from its source and
    /// the action that writes the source back. While the test holds, the row carries an accent marker and its label
    /// is drawn in full text colour; <paramref name="revert"/> is what the row's right-click menu offers. A section
    /// as the last entry is left unmarked.</summary>
    /// <param name="isModified">The test.</param>
    /// <param name="revert">What the menu's "Revert to Saved Value" runs.</param>
    public void Revertible(Func<bool> isModified, Action revert)
    {
        ArgumentNullException.ThrowIfNull(isModified);
        ArgumentNullException.ThrowIfNull(revert);
        // The list pattern fails on an empty list and on a trailing section, so marking then does
        // nothing instead of throwing.
        if (_entries is [.., { IsSection: false }])
        {
            _entries[^1].IsModified = isModified;
            _entries[^1].Revert = revert;
        }
    }

    /// <summary>Marks the row most recently added with the test for whether its value is ambiguous — a shared row
    /// over several selected objects whose readings disagree — drawing a "mixed" mark at the end of its label while
    /// the test holds. Sections are never marked.</summary>
    /// <param name="isMixed">The test.</param>
    public void Mixed(Func<bool> isMixed)
    {
        ArgumentNullException.ThrowIfNull(isMixed);
        // Same guard as Revertible: an empty list or a trailing section is left unmarked.
        if (_entries is [.., { IsSection: false }])
        {
            _entries[^1].IsMixed = isMixed;
        }
    }

    /// <summary>Takes ownership of an arbitrary editor as a row, for a value the typed methods don't cover.
    /// <paramref name="refresh"/> is the model read run on each update while the editor isn't being edited;
    /// <paramref name="tooltip"/> supplies the editor's tooltip unless it already has one of its own;
    /// <paramref name="lines"/> gives the row height — more than one places the editor under the label, across the
    /// row's width.</summary>
    /// <param name="label">The property name.</param>
    /// <param name="editor">The editor the grid now owns.</param>
    /// <param name="refresh">The model read; <c>null</c> leaves the editor showing whatever it last held.</param>
    /// <param name="tooltip">The editor's tooltip, unless it already has one of its own.</param>
    /// <param name="lines">The row's height in row units, at least one.</param>
    public void Add(string label, EditorElement editor, Action? refresh = null, string? tooltip = null, int lines = 1)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // ??= only fills an empty tooltip; one the editor already has is kept. The entry records
        // the passed tooltip either way.
        editor.Tooltip ??= tooltip;
        // Lines below one are raised to one, so zero or negative counts give a normal row.
        _entries.Add(new Entry(label, editor, refresh, false) { Tooltip = tooltip, Lines = Math.Max(1, lines) });
        AddChild(editor);
    }

    // ---- layout ---------------------------------------------------------------------------------------------------

    /// <inheritdoc/>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Measure each editor at the value column's width and the control height.
        var width = float.IsFinite(available.X) ? available.X : Theme.Px(320f);
        foreach (var entry in _entries)
        {
            // Editors are measured at the value column's share of the width. Multi-line rows are
            // still measured at one control height.
            entry.Editor?.Measure(context, new UiVec2(width * (1f - _labelFraction), Theme.ControlHeight));
        }

        // Under unbounded height the grid asks for its full content height. Otherwise it fills
        // what it is offered and scrolls.
        return new UiVec2(width, float.IsFinite(available.Y) ? available.Y : ContentHeight());
    }

    /// <inheritdoc/>
    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // The scrollable extent is the row total plus one padding. An empty grid still measures
        // that padding.
        _scroll.Measure(ContentHeight() + Theme.Padding, contentRect.Height);
        var divider = DividerX(contentRect);
        var right = contentRect.Right - Theme.Px(12f);
        foreach (var (entry, top, hidden) in Walk(contentRect.Y))
        {
            if (entry.Editor is not { } editor)
            {
                continue;
            }

            if (hidden)
            {
                // Editors in collapsed sections get an empty rect as well as being hidden, so no
                // stale layout is left from before the fold.
                editor.Arrange(UiRect.Empty);
                editor.Visibility = Visibility.Hidden;
            }
            else
            {
                var height = RowHeightOf(entry);
                // Rows scrolled wholly outside the content rect are still arranged but set hidden.
                // A row partly in view stays visible and is clipped instead.
                editor.Visibility = top + height < contentRect.Y || top > contentRect.Bottom
                    ? Visibility.Hidden
                    : Visibility.Visible;
                if (entry.Lines > 1)
                {
                    // Under the label, across the row's width.
                    var left = contentRect.X + Theme.Px(14f);
                    // The editor starts one Row below the row top, under the label. It takes the
                    // rest of the row height less a 4px bottom gap, clamped at zero. With Row = 28
                    // and Lines = 2 that is 84 − 28 − 4 = 52.
                    editor.Arrange(new UiRect(left, top + Row, Math.Max(0f, right - left), Math.Max(0f, height - Row - Theme.Px(4f))));
                }
                else
                {
                    // A single-line editor is centred vertically in its Row and rounded to a whole
                    // pixel. With Row = 28 and ControlHeight = 22 it sits 3px below the row top.
                    var y = MathF.Round(top + ((Row - Theme.ControlHeight) * 0.5f));
                    // The editor begins 6px right of the divider and stops 12px short of the right
                    // edge. Its width never goes below zero.
                    editor.Arrange(new UiRect(divider + Theme.Px(6f), y, Math.Max(0f, right - divider - Theme.Px(6f)), Theme.ControlHeight));
                }
            }
        }
    }

    // ---- refresh and scrolling ------------------------------------------------------------------------------------

    /// <inheritdoc/>
    protected override void OnUpdate(float elapsedSeconds)
    {
        foreach (var entry in _entries)
        {
            // A row is re-read only when its editor has neither focus nor capture, and no
            // descendant is capturing. This keeps a refresh from overwriting a value mid-edit or
            // mid-drag. The recursive check covers composite editors whose inner parts hold the
            // capture.
            if (entry.Editor is { } editor && !editor.IsFocusWithin && !editor.IsCapturing && !AnyChildCapturing(editor))
            {
                entry.Refresh?.Invoke();
            }
        }
    }

    /// <summary>
    /// This recurses through the whole subtree, not just the direct children.
    /// </summary>
    private static bool AnyChildCapturing(UiElement element) =>
        element.Children.Any(child => (child is EditorElement editor && editor.IsCapturing) || AnyChildCapturing(child));

    /// <summary>
    /// The divider is rounded to a whole pixel so the label and value columns meet on a pixel edge.
    /// </summary>
    private float DividerX(UiRect rect) => MathF.Round(rect.X + (rect.Width * _labelFraction));

    private bool NearDivider(UiVec2 point)
    {
        // The divider grab zone is 3px either side of the line, and only inside the grid's bounds.
        return Bounds.Contains(point) && MathF.Abs(point.X - DividerX(Bounds)) <= Theme.Px(3f);
    }

    /// <summary>
    /// The total height is the same whatever the starting top, because the scroll offset moves
    /// every row equally. Hidden rows add nothing.
    /// </summary>
    private float ContentHeight() => Walk(0f).Where(row => !row.Hidden).Sum(row => RowHeightOf(row.Entry));

    /// <summary>
    /// A multi-line row spends one Row on the label and Lines rows on the editor beneath it. With
    /// Row = 28 and Lines = 2 that is 28 × 3 = 84.
    /// </summary>
    private float RowHeightOf(Entry entry) => entry.Lines <= 1 ? Row : Row * (entry.Lines + 1);

    private string? SectionAt(UiVec2 point)
    {
        foreach (var (entry, top, hidden) in Walk(Bounds.Y))
        {
            if (entry.IsSection && !hidden && point.Y >= top && point.Y < top + Row)
            {
                return entry.Label;
            }
        }

        return null;
    }

    private IEnumerable<(Entry Entry, float Top, bool Hidden)> Walk(float top)
    {
        // Every walk starts 4px below the given top and is shifted up by the scroll offset.
        // Layout, drawing, hit tests and menus share this one walk, so they agree on where each
        // row is.
        var y = top + Theme.Px(4f) - _scroll.Offset;
        var collapsed = false;
        foreach (var entry in _entries)
        {
            if (entry.IsSection)
            {
                // Collapse state is keyed by section title, so sections with equal titles fold and
                // unfold together. Clear leaves this set alone, so a title keeps its folded state
                // across a rebuild.
                collapsed = _collapsed.Contains(entry.Label);
                yield return (entry, y, false);
                y += Row;
            }
            else if (collapsed)
            {
                // Rows under a collapsed section are reported at the current y without advancing
                // it. They take no height and are flagged hidden.
                yield return (entry, y, true);
            }
            else
            {
                yield return (entry, y, false);
                y += RowHeightOf(entry);
            }
        }
    }

    // ---- drawing and input ----------------------------------------------------------------------------------------

    /// <inheritdoc/>
    protected override bool ClipsChildren => true;

    /// <inheritdoc/>
    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Panel);
        if (_entries.Count == 0)
        {
            var width = Theme.Font.MeasureWidth(EmptyText, Theme.TextSize);
            // The empty text is centred horizontally, 24px below the top; the extra pixel of width
            // avoids clipping the last glyph.
            EditorDraw.Label(painter, Theme, EmptyText, new UiRect(Bounds.Center.X - (width * 0.5f), Bounds.Y + Theme.Px(24f), width + 1f, Row), Theme.TextDisabled);
            return;
        }

        painter.PushClip(Bounds);
        var divider = DividerX(Bounds);
        foreach (var (entry, top, hidden) in Walk(Bounds.Y))
        {
            // Rows outside the visible bounds are skipped, so their modified and mixed tests do
            // not run while off-screen.
            if (hidden || top + RowHeightOf(entry) < Bounds.Y || top > Bounds.Bottom)
            {
                continue;
            }

            if (entry.IsSection)
            {
                var collapsed = _collapsed.Contains(entry.Label);
                var band = new UiRect(Bounds.X, top, Bounds.Width, Row);
                painter.FillRect(band.Deflate(new Thickness(0f, Theme.Px(1f))), Theme.Chrome);
                painter.DrawChevron(new UiVec2(band.X + Theme.Px(12f), band.Center.Y), Theme.Px(3.5f), collapsed ? UiDirection.Right : UiDirection.Down, Theme.Hairline * 1.5f, Theme.TextMuted);
                EditorDraw.Label(painter, Theme, entry.Label, new UiRect(band.X + Theme.Px(22f), band.Y, band.Width - Theme.Px(30f), band.Height), Theme.Text, true);
            }
            else
            {
                // The label spans from 14px in to 4px short of the divider.
                var labelRect = new UiRect(Bounds.X + Theme.Px(14f), top, divider - Bounds.X - Theme.Px(18f), Row);
                // The modified test runs on every draw of a visible row, so it should be cheap.
                var modified = entry.IsModified?.Invoke() ?? false;
                if (modified)
                {
                    painter.FillRect(
                        new UiRect(Bounds.X + Theme.Px(4f), top + Theme.Px(5f), Theme.Px(2f), Row - Theme.Px(10f)),
                        Theme.Accent);
                }

                // The label brightens on hover only while the pointer is over the grid and inside
                // the label rect.
                var hovered = IsPointerOver && labelRect.Contains(Root?.PointerPosition ?? default);
                // Non-section entries are only created by Add, which rejects a null editor, so the
                // editor is present here.
                var color = entry.Editor!.IsEnabled
                    ? (modified || hovered ? Theme.Text : Theme.TextMuted)
                    : Theme.TextDisabled;
                if (entry.IsMixed?.Invoke() ?? false)
                {
                    const string unit = "mixed";
                    var unitWidth = Theme.SmallFont.MeasureWidth(unit, Theme.SmallTextSize);
                    var unitY = MathF.Round(top + ((Row - Theme.SmallFont.LineHeight(Theme.SmallTextSize)) * 0.5f));
                    painter.DrawText(Theme.SmallFont, unit, new UiVec2(labelRect.Right - unitWidth, unitY), Theme.SmallTextSize, Theme.TextDisabled);
                    // The label is narrowed by the mark's width plus 6px, so its text stops before
                    // the "mixed" mark.
                    labelRect = labelRect with { Width = labelRect.Width - unitWidth - Theme.Px(6f) };
                }

                EditorDraw.Label(painter, Theme, entry.Label, labelRect, color);
            }
        }

        painter.PopClip();
    }

    /// <inheritdoc/>
    protected override void OnDrawOverlay(UiPainter painter) =>
        _scroll.DrawVertical(painter, Theme, Bounds, IsPointerOver ? Root?.PointerPosition : null);

    /// <inheritdoc/>
    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        if (e.Button == MouseButton.Right)
        {
            return OpenRowMenu(e.Position);
        }

        if (e.Button != MouseButton.Left)
        {
            return false;
        }

        // Hit order matters: the scrollbar thumb wins over the divider, and the divider wins over
        // a section header. A press on the divider line over a header therefore starts a resize,
        // not a toggle.
        if (_scroll.TryGrab(Theme, Bounds, e.Position))
        {
            return true;
        }

        if (NearDivider(e.Position))
        {
            _dividerHeld = true;
            return true;
        }

        if (SectionAt(e.Position) is { } section)
        {
            // Remove returns false when the title was not collapsed, so one click toggles the
            // state either way.
            if (!_collapsed.Remove(section))
            {
                _collapsed.Add(section);
            }

            return true;
        }

        return false;
    }

    /// <inheritdoc/>
    protected internal override void OnPointerMove(in PointerEvent e)
    {
        if (_scroll.FollowGrab(Theme, Bounds, e.Position))
        {
            return;
        }

        if (_dividerHeld && Bounds.Width > 0f)
        {
            // The divider fraction is clamped to 0.15–0.7 of the width. With width 400 and the
            // pointer 20px in, 0.05 becomes 0.15. The width check keeps a zero-width grid from
            // dividing by zero.
            _labelFraction = Math.Clamp((e.Position.X - Bounds.X) / Bounds.Width, 0.15f, 0.7f);
        }
    }

    /// <inheritdoc/>
    protected internal override void OnPointerUp(in PointerEvent e)
    {
        // Any button release ends both a divider drag and a scrollbar grab.
        _dividerHeld = false;
        _scroll.ReleaseGrab();
    }

    /// <summary>Opens the right-click menu over the row containing <paramref name="point"/>: "Revert to Saved
    /// Value" for a revertible row (disabled while its test finds it unmodified) and, when <see cref="RevertAll"/>
    /// is set, "Revert All Changes" (disabled while no row is modified). Rows with no revert action get no
    /// menu.</summary>
    /// <param name="point">The window-space pointer position.</param>
    private bool OpenRowMenu(UiVec2 point)
    {
        if (Root is not { } root)
        {
            return false;
        }

        Entry? entry = null;
        // The loop does not break, so if ranges ever overlapped the last matching row would win.
        // Sections and hidden rows never match.
        foreach (var (candidate, top, hidden) in Walk(Bounds.Y))
        {
            if (!hidden && !candidate.IsSection && point.Y >= top && point.Y < top + RowHeightOf(candidate))
            {
                entry = candidate;
            }
        }

        // Rows without a revert action get no menu at all, even when RevertAll is set. Returning
        // false lets the press fall through.
        var revert = entry?.Revert;
        if (revert is null)
        {
            return false;
        }

        // Every row's modified test runs each time the menu opens, to decide whether "Revert All
        // Changes" is enabled.
        var anyModified = _entries.Any(e => e.IsModified?.Invoke() ?? false);
        List<MenuItem> items =
        [
            MenuItem.Command("Revert to Saved Value", revert, entry!.IsModified?.Invoke() ?? false),
        ];
        if (RevertAll is { } revertAll)
        {
            items.Add(MenuItem.Command("Revert All Changes", revertAll, anyModified));
        }

        MenuPopup.OpenAt(root, point, items);
        return true;
    }

    /// <inheritdoc/>
    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers) =>
        _scroll.Wheel(notches, Row * 3f);

    private sealed record Entry(string Label, EditorElement? Editor, Action? Refresh, bool IsSection)
    {
        /// <summary>Gets the tooltip the row was added with.</summary>
        public string? Tooltip { get; init; }

        /// <summary>Gets or sets the test for whether this row's value differs from its source; while it holds the
        /// row carries an accent marker.</summary>
        public Func<bool>? IsModified { get; set; }

        /// <summary>Gets or sets the test for whether this row's value is ambiguous — a shared row whose readings
        /// disagree; while it holds the row's label carries a "mixed" mark.</summary>
        public Func<bool>? IsMixed { get; set; }

        /// <summary>Gets or sets what the row's revert does — what its right-click menu runs; <c>null</c> leaves the row without one.</summary>
        public Action? Revert { get; set; }

        /// <summary>Gets the row's height in row units, at least one; rows taller than one place the editor under the label.</summary>
        public int Lines { get; init; } = 1;
    }
}
