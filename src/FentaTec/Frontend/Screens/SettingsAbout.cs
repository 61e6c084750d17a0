/*
 * Draws a side panel that explains one setting: a fixed eyebrow, the setting's name shrunk to fit,
 * its wrapped description, tinted tag badges that flow onto new rows, and an options list with the
 * current choice highlighted and labelled. Show stores the content and keeps the cached wrap when
 * nothing but the options or selection changed. Drawing runs the same layout routine twice: once
 * with no painter, only to find where the content ends so the background can be sized, then again
 * to draw it.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

// "About this setting": the full text of whichever setting the cursor is
// under, its tags (such as Basic, Advanced or Developer) and the options it
// can take, with the current one marked.
internal sealed class SettingsAbout : UiElement
{
    private readonly UiTheme _theme;
    private readonly List<(string Text, Bgra32 Tint)> _tags = [];
    private string _title = string.Empty;
    private string _body = string.Empty;
    private string _wrapped = string.Empty;
    /// <summary>
    /// Set to -1 so the first layout, and the first one after new text arrives, always wraps the
    /// text.
    /// </summary>
    private float _wrappedAt = -1f;
    /// <summary>
    /// Stored in upper case, which is why the comparison in Show ignores case.
    /// </summary>
    private string[] _options = [];
    /// <summary>
    /// Compared against option indices, so -1 or any index outside the list leaves every row
    /// unhighlighted.
    /// </summary>
    private int _current = -1;

    public SettingsAbout(UiTheme theme) => _theme = theme;

    public void Show(string title, string body,
        IReadOnlyList<(string Text, Bgra32 Tint)> tags, IReadOnlyList<string> options, int current)
    {
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(options);
        var heading = (title ?? string.Empty).ToUpperInvariant();
        _current = current;
        // The options change with the cursor as much as the text does.
        if (options.Count != _options.Length || !options.SequenceEqual(_options, StringComparer.OrdinalIgnoreCase))
            _options = options.Select(option => option.ToUpperInvariant()).ToArray();
        // An unchanged setting returns here before the wrap cache is reset, so moving only between
        // options or values costs no rewrap.
        if (heading == _title && body == _body && tags.Count == _tags.Count && tags.SequenceEqual(_tags)) return;
        _title = heading;
        _body = body ?? string.Empty;
        // Forces Lay to rewrap the new body even if the width is the same as before.
        _wrappedAt = -1f;
        _tags.Clear();
        _tags.AddRange(tags);
    }

    /// <summary>
    /// Takes all the space it is offered; the visible panel is trimmed to the content when drawn,
    /// not when measured.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        // Measuring pass: the panel ends 28 px below the content, but never below the element's
        // bounds.
        var bottom = MathF.Min(Bounds.Bottom, Lay(null, context) + context.Px(28f));
        var panel = new UiRect(Bounds.X, Bounds.Y, Bounds.Width, bottom - Bounds.Y);
        painter.FillRect(panel, Bgra32.FromRgba(12, 14, 15, 199));
        painter.StrokeRect(panel, context.Px(1f), UiPalette.White(0.12f));
        // Drawn after the background so the text lands on top of it.
        Lay(painter, context);
    }

    // Laid out where it is drawn: how tall it comes out depends on how many
    // lines the text takes.
    private float Lay(UiPainter? painter, LayoutContext context)
    {
        // Returns the y just below the last thing placed; with a null painter nothing is drawn,
        // but every step still advances y the same way.
        float padding = context.Px(28f), x = Bounds.X + padding,
            width = Bounds.Width - padding * 2f, y = Bounds.Y + padding;
        var heading = context.Px(14f);
        var eyebrow = new UiRect(x, y, width, heading * 1.2f);
        painter?.DrawLabel(_theme.Heading, "ABOUT THIS SETTING".AsSpan(), new UiVec2(x, UiRowStyle.CapsCenterY(_theme.Heading, heading, eyebrow)), heading, _theme.TextMuted, 0.14f);
        y = eyebrow.Bottom + context.Px(14f);
        if (_title.Length == 0)
        {
            var hint = context.Px(17f);
            painter?.DrawText(_theme.Body, "Select a setting to see what it does.".AsSpan(), new UiVec2(x, y), hint, _theme.TextSecondary);
            return y + _theme.Body.LineHeight(hint);
        }
        // The setting's name runs alone under the eyebrow, shrunk to fit the
        // width; the tags go on their own row beneath.
        var size = context.Px(34f);
        var nameWidth = UiPainter.MeasureLabel(_theme.Display, _title.AsSpan(), size, 0.03f);
        // For example, a 500 px name in a 400 px width is drawn at 34 × 0.8 = 27.2 px.
        if (nameWidth > width && nameWidth > 0f) size *= width / nameWidth;
        // The row keeps the height of the unshrunk size, so a shrunk name does not pull up the
        // content below it.
        var featured = new UiRect(x, y, width, context.Px(34f) * 0.74f);
        painter?.DrawLabel(_theme.Display, _title.AsSpan(), new UiVec2(x, UiRowStyle.CapsCenterY(_theme.Display, size, featured)), size, _theme.Text, 0.03f);
        y = featured.Bottom + context.Px(14f);
        var bodySize = context.Px(17f);
        // Wrapped once per width; the measuring pass and the drawing pass
        // share the wrap.
        if (_wrappedAt != width)
        {
            _wrappedAt = width;
            _wrapped = _body.Length == 0 ? string.Empty : _theme.Body.WrapText(_body, bodySize, width);
        }
        if (_wrapped.Length > 0)
        {
            var lineHeight = _theme.Body.LineHeight(bodySize) * 1.18f;
            foreach (var line in _wrapped.Split('\n'))
            {
                // Lines that would cross the bottom padding are dropped, not squeezed in.
                if (y + lineHeight > Bounds.Bottom - padding) break;
                painter?.DrawText(_theme.Body, line.AsSpan(), new UiVec2(x, y), bodySize, _theme.Text);
                y += lineHeight;
            }
            // Removes the extra 18% leading of the last line, so the gap before the tags is a
            // plain 14 px.
            y += context.Px(14f) - (lineHeight - _theme.Body.LineHeight(bodySize));
        }
        // Tags wrap onto further rows when they run past the width.
        var tagSize = context.Px(13f);
        var tagHeight = context.Px(24f);
        var tagX = x;
        var tagRows = false;
        foreach (var (label, tint) in _tags)
        {
            var tagWidth = UiPainter.MeasureLabel(_theme.Heading, label.AsSpan(), tagSize, 0.08f) + context.Px(16f);
            // Wraps only when the tag is not first on its row, so an over-wide tag takes a row of
            // its own instead of wrapping forever.
            if (tagX + tagWidth > x + width && tagX > x)
            {
                tagX = x;
                y += tagHeight + context.Px(8f);
            }
            // The first tag that would pass the bottom ends the tags; later ones are not tried.
            if (y + tagHeight > Bounds.Bottom - context.Px(8f)) break;
            var badge = new UiRect(tagX, y, tagWidth, tagHeight);
            painter?.FillRect(badge, UiPalette.InkAt(0.35f));
            painter?.StrokeRect(badge, context.Px(1f), tint);
            // A label wider than the panel is cut down to fit inside the badge's 8 px insets.
            painter?.DrawLabel(_theme.Heading, TextFit.ToWidth(_theme.Heading, label, tagSize, width - context.Px(16f)).AsSpan(),
                new UiVec2(badge.X + context.Px(8f), UiRowStyle.CapsCenterY(_theme.Heading, tagSize, badge)), tagSize, tint, 0.08f);
            tagX += tagWidth + context.Px(8f);
            tagRows = true;
        }
        // Adds the last row's height only when at least one tag was placed.
        if (tagRows) y += tagHeight;
        if (_options.Length == 0) return y;
        y += context.Px(22f);
        var optionsRule = new UiRect(x, y, width, heading * 1.2f);
        // When even the OPTIONS heading does not fit, the 22 px gap is taken back, so the measured
        // panel ends at the tags.
        if (optionsRule.Bottom > Bounds.Bottom - padding) return y - context.Px(22f);
        painter?.DrawLabel(_theme.Heading, "OPTIONS".AsSpan(), new UiVec2(x, UiRowStyle.CapsCenterY(_theme.Heading, heading, optionsRule)), heading, _theme.TextMuted, 0.14f);
        y = optionsRule.Bottom + context.Px(8f);
        var rowHeight = context.Px(40f);
        var labelSize = context.Px(17f);
        var inset = context.Px(14f);
        for (var index = 0; index < _options.Length; index++)
        {
            if (y + rowHeight > Bounds.Bottom - padding) break;
            var row = new UiRect(x, y, width, rowHeight);
            var chosen = index == _current;
            if (painter is not null)
            {
                if (chosen)
                {
                    painter.FillRect(row, UiPalette.AccentAt(0.13f));
                    painter.FillRect(new UiRect(row.X, row.Y, context.Px(3f), row.Height), _theme.Accent);
                    // The current value is named, not only highlighted.
                    var markSize = context.Px(13f);
                    var mark = _theme.Mono.MeasureWidth("current".AsSpan(), markSize);
                    painter.DrawText(_theme.Mono, "current".AsSpan(), new UiVec2(row.Right - inset - mark, UiRowStyle.CenterY(_theme.Mono, markSize, row)), markSize, _theme.TextMuted);
                }
                else painter.FillRect(new UiRect(row.X, row.Bottom - context.Px(1f), row.Width, context.Px(1f)), UiPalette.White(0.07f));
                // Leaves 70 px on the right so a long label cannot run under the "current" mark.
                painter.DrawLabel(_theme.Heading, TextFit.ToWidth(_theme.Heading, _options[index], labelSize,
                        width - inset * 2f - context.Px(70f)).AsSpan(),
                    new UiVec2(row.X + inset, UiRowStyle.CapsCenterY(_theme.Heading, labelSize, row)), labelSize,
                    chosen ? _theme.Text : _theme.TextSecondary, 0.1f);
            }
            y += rowHeight + context.Px(2f);
        }
        // Takes off the 2 px gap added after the last row.
        return y - context.Px(2f);
    }
}
