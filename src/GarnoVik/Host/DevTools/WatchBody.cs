/*
 * Draws a table of watched names and their values. Entries are read through the watch list and
 * registry on each draw into a reused list. Odd rows get a faint stripe, names are cut to a fixed
 * column width, and unresolved entries use the disabled and danger colours. With no entries, a
 * hint line is drawn instead.
 */
using System.Numerics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Host.DevTools;

/// <summary>
/// The watch surface: each pinned name against its current value, striped rows.
/// </summary>
public sealed class WatchBody : UiElement
{
    /// <summary>
    /// Names are fitted to 25 columns and values start at column 26, leaving one cell of gap.
    /// </summary>
    private const int NameColumns = 26;

    private readonly ConsoleWatchList _watch;
    private readonly CVarRegistry _registry;
    private readonly DevConsoleTheme _theme;
    private readonly List<ConsoleWatchEntry> _entries = new();

    public WatchBody(ConsoleWatchList watch, CVarRegistry registry, DevConsoleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(watch);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(theme);
        _watch = watch;
        _registry = registry;
        _theme = theme;
    }

    /// <summary>
    /// At least one row is reserved so the empty hint fits. With 3 names, RowHeight 20 and Unit 4,
    /// this is 60 + 16 = 76.
    /// </summary>
    public float PreferredHeight => MathF.Max(1f, _watch.Names.Count) * _theme.RowHeight + _theme.Unit * 4f;

    protected override void OnDraw(UiPainter painter)
    {
        _watch.Read(_registry, _entries);

        float rowHeight = _theme.RowHeight;
        float left = MathF.Round(Bounds.X + _theme.Gutter);
        float y = MathF.Round(Bounds.Y + _theme.Unit * 2f);

        if (_entries.Count == 0)
        {
            painter.DrawText(_theme.BodyFont, "nothing pinned — try  watch r_vsync".AsSpan(),
                new UiVec2(left, y + _theme.Unit * 2f), _theme.BodySize, _theme.Ui.TextDisabled);
            return;
        }

        for (int i = 0; i < _entries.Count; i++)
        {
            ConsoleWatchEntry entry = _entries[i];
            var row = new UiRect(Bounds.X, y, Bounds.Width, rowHeight);
            // Only odd rows get the stripe, a fill in the text colour at alpha 8.
            if ((i & 1) == 1)
                painter.FillRect(row, _theme.Ui.Text.WithAlpha(8), UiBlend.Over);

            // Centres the font's line height inside the row and rounds to whole pixels.
            float text = MathF.Round(row.Y + (row.Height - _theme.BodyFont.LineHeight(_theme.BodySize)) * 0.5f);
            painter.DrawText(_theme.BodyFont, TextFit.ToColumns(entry.Name, NameColumns - 1).AsSpan(),
                new UiVec2(left, text), _theme.BodySize,
                entry.IsResolved ? _theme.Ui.TextMuted : _theme.Ui.TextDisabled);
            painter.DrawText(_theme.BodyFont, entry.Value.AsSpan(),
                new UiVec2(MathF.Round(left + _theme.Cell * NameColumns), text), _theme.BodySize,
                entry.IsResolved ? _theme.Ui.Text : _theme.Ui.Danger);

            y = MathF.Round(y + rowHeight);
        }
    }
}
