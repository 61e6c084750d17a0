/*
 * Draws the watch panel for pinned console variables. Each draw refreshes a reused entry list from
 * the watch list and registry, then lays out one row per entry: the name goes in a fixed-width
 * column and the value beside it, with an unresolved entry shown in dimmed and danger colours.
 * PreferredHeight reserves at least one row, so the empty-state hint still has room.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Host.DevTools;

/// <summary>Lists the pinned console variables with their current values.</summary>
public sealed class WatchBody : UiElement
{
    /// <summary>
    /// This is the name column's width in character cells. Names are fitted to one fewer cell, so
    /// at least one blank cell separates them from the values.
    /// </summary>
    private const int NameColumns = 26;
    private readonly ConsoleWatchList _watch;
    private readonly CVarRegistry _registry;
    private readonly DevConsoleTheme _theme;
    private readonly List<ConsoleWatchEntry> _entries = [];

    /// <summary>Initializes a new instance of the <see cref="WatchBody"/> class.</summary>
    public WatchBody(ConsoleWatchList watch, CVarRegistry registry, DevConsoleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(watch);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(theme);
        _watch = watch;
        _registry = registry;
        _theme = theme;
    }

    /// <summary>Gets how tall the panel wants to be for what is pinned.</summary>
    public float PreferredHeight =>
        MathF.Max(1f, _watch.Names.Count) * _theme.RowHeight + _theme.Unit * 4f;

    /// <inheritdoc />
    protected override void OnDraw(UiPainter painter)
    {
        // _entries is handed to Read as the target for this frame's values, so the list object is
        // reused rather than reallocated on every draw.
        _watch.Read(_registry, _entries);
        float row = _theme.RowHeight;
        float x = MathF.Round(Bounds.X + _theme.Gutter);
        float y = MathF.Round(Bounds.Y + _theme.Unit * 2f);
        if (_entries.Count == 0)
        {
            painter.DrawText(_theme.BodyFont,
                "nothing pinned — try  watch r_vsync",
                new UiVec2(x, y + _theme.Unit * 2f), _theme.BodySize,
                _theme.Ui.TextDisabled);
            return;
        }
        for (int i = 0; i < _entries.Count; i++)
        {
            ConsoleWatchEntry entry = _entries[i];
            UiRect bounds = new(Bounds.X, y, Bounds.Width, row);
            // Odd rows get a faint stripe, the text colour at alpha 8, which makes alternate rows
            // easier to follow.
            if ((i & 1) == 1)
            {
                painter.FillRect(bounds, _theme.Ui.Text.WithAlpha(8));
            }
            UiFont font = _theme.BodyFont;
            // This centres the text line in the row: with a 24-pixel row and 16-pixel line height,
            // the text starts 4 pixels down.
            float textY = MathF.Round(bounds.Y + (bounds.Height - font.LineHeight(_theme.BodySize)) * 0.5f);
            painter.DrawText(font, TextFit.ToColumns(entry.Name, NameColumns - 1),
                new UiVec2(x, textY), _theme.BodySize,
                entry.IsResolved ? _theme.Ui.TextMuted : _theme.Ui.TextDisabled);
            // Values start a fixed NameColumns cells to the right of the name origin, so they line
            // up whatever the name's length.
            painter.DrawText(font, entry.Value,
                new UiVec2(MathF.Round(x + _theme.Cell * NameColumns), textY), _theme.BodySize,
                entry.IsResolved ? _theme.Ui.Text : _theme.Ui.Danger);
            y = MathF.Round(y + row);
        }
    }
}
