/*
 * An inspector element that edits a node's argument list as a keyed timeline. It draws a strip
 * with one lane per channel and dots at key ticks, plus one row of widgets per key. Load pulls the
 * arguments through the get delegate, fingerprints them by printing them, parses them into
 * _timeline, and then Rebuild recreates the key rows. Every edit goes through Change, which
 * applies a lambda to the timeline, sorts it, writes the arguments back through set and stores
 * their fingerprint. When the number of visible rows changes, the relayout callback lets the owner
 * resize the inspector, which reads the height from Lines.
 */
using FentaTec.Core.Graphics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Qsc;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Editor.Panels;

/// <summary>
/// An animation programme, edited as a timeline: one lane per channel the target reads and
/// keys in seconds. It reads the owning node's live arguments every refresh, so re-laying-out
/// the inspector (after a key is added or removed) re-reads them.
/// </summary>
internal sealed class AnimDataEditor : EditorElement
{
    /// <summary>
    /// At most ten key rows are placed at once; the rest are collapsed and reached with the mouse
    /// wheel.
    /// </summary>
    private const int VisibleKeys = 10;
    /// <summary>
    /// The strip's height in row pitches; together with the header row it makes the 4 in Lines.
    /// </summary>
    private const int StripLines = 3;
    private readonly Func<IReadOnlyList<QscExpression>> _get;
    private readonly Action<IReadOnlyList<QscExpression>> _set;
    private readonly Func<string> _targetType;
    private readonly Action _relayout;
    private readonly List<KeyRow> _rows = [];
    private readonly Button _add;
    private readonly NumberField _length;
    private AnimTimeline _timeline = new();
    /// <summary>
    /// Printed fingerprint of the arguments last loaded or last written by Change; Load compares
    /// against it to skip re-parsing.
    /// </summary>
    private string _shown = string.Empty;
    /// <summary>
    /// Target type at the last load; an empty value is shown as "No target".
    /// </summary>
    private string _type = string.Empty;
    /// <summary>
    /// Index of the first visible key row, kept in range by Rebuild and OnWheel.
    /// </summary>
    private int _first;
    /// <summary>
    /// Set in ArrangeContent; DrawStrip paints into it, and OnWheel ignores the pointer above its
    /// bottom edge.
    /// </summary>
    private UiRect _strip;
    /// <summary>
    /// Index into the timeline's keys (Rebuild builds _rows in the same order) of the row under the
    /// pointer, or -1.
    /// </summary>
    private int _hovered = -1;

    public AnimDataEditor(EditorTheme theme, Func<IReadOnlyList<QscExpression>> get,
        Action<IReadOnlyList<QscExpression>> set, Func<string> targetType, Action relayout)
        : base(theme)
    {
        _get = get;
        _set = set;
        _targetType = targetType;
        _relayout = relayout;
        _add = new Button(theme, "Key", KitIcon.Plus)
        {
            Style = ButtonStyle.Flat,
            Tooltip = "Add a key at the end, on the first channel the target reads",
        };
        _add.Clicked += AddKey;
        _length = new NumberField(theme)
        {
            Step = 1.0 / AnimTimeline.TicksPerSecond,
            Decimals = 2,
            Minimum = 0,
            Tooltip = "When the programme ends, in seconds; never before its last key",
        };
        // Only a final edit is committed, and the length is clamped so it never ends before the
        // last key; shape is false because no row changes.
        _length.ValueChanged += (seconds, final) =>
        {
            if (final)
            {
                Change(() => _timeline.Length = Math.Max(Ticks(seconds), _timeline.LastKeyTick), shape: false);
            }
        };
        AddChild(_add);
        AddChild(_length);
        // The first load parses and builds the rows without calling relayout.
        Load(announce: false);
    }

    /// <summary>Whether a programme's arguments parse as a timeline.</summary>
    public static bool Takes(IReadOnlyList<QscExpression> arguments) => AnimTimeline.TryParse(arguments, out _);

    /// <summary>
    /// The rows to draw, for the inspector's flow arithmetic: the header, the strip and the
    /// visible keys.
    /// </summary>
    public int Lines => 4 + Math.Max(1, Math.Min(_timeline.Keys.Count, VisibleKeys));

    /// <summary>Re-reads the arguments (the graph changed some other way) and redraws.</summary>
    public void Refresh() => Load(announce: true);

    /// <summary>
    /// Takes all the space offered; the owner sizes this element from Lines.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float rowHeight = Theme.RowHeight + Theme.Px(4);
        float gap = Theme.Px(4);
        float width = contentRect.Width;

        // Both controls are pinned to the right of the header row: the 104 px length field ends 66
        // px from the edge, leaving 6 px before the 60 px button.
        _add.Place(context, new UiRect(contentRect.Right - Theme.Px(60), contentRect.Y, Theme.Px(60), Theme.ControlHeight));
        _length.Place(context, new UiRect(contentRect.Right - Theme.Px(170), contentRect.Y, Theme.Px(104), Theme.ControlHeight));

        // The strip starts one row pitch below the top and spans three pitches less one gap.
        _strip = new UiRect(contentRect.X, contentRect.Y + rowHeight, width, rowHeight * StripLines - gap);
        float top = _strip.Bottom + gap;
        float rowRight = contentRect.Right - Theme.Px(10);
        for (int i = 0; i < _rows.Count; i++)
        {
            KeyRow row = _rows[i];
            // Rows outside the window get zero rectangles, which KeyRow.Place turns into collapsed
            // widgets.
            if (i < _first || i >= _first + VisibleKeys)
            {
                row.Place(context, default, default, default, default, default);
                continue;
            }

            float x = contentRect.X;
            UiRect time = new(x, top, Theme.Px(70), Theme.ControlHeight);
            x = time.Right + gap;
            float remove = Theme.Px(78);
            float hold = Theme.Px(44);
            float swatch = Theme.Px(20);
            // The local names are used as they stand: the value box is `remove` wide (78 px), the
            // toggle `hold` (44 px) and the delete button `swatch` (20 px). The channel dropdown
            // gets what is left after them and three gaps, but never less than 40 px.
            UiRect channel = new(x, top, Math.Max(Theme.Px(40), rowRight - x - remove - hold - swatch - gap * 3), Theme.ControlHeight);
            UiRect value = new(channel.Right + gap, top, remove, Theme.ControlHeight);
            UiRect toggle = new(value.Right + gap, top, hold, Theme.ControlHeight);
            UiRect delete = new(toggle.Right + gap, top, swatch, Theme.ControlHeight);
            row.Place(context, time, channel, value, toggle, delete);
            // Stored for the hover hit-test in OnPointerMove.
            row.Top = top;

            top += rowHeight;
        }
    }

    protected override void OnDraw(UiPainter painter)
    {
        // The header label stops 232 px short of the right edge, leaving room for the caption, the
        // length field and the key button.
        UiRect row = new(Bounds.X, Bounds.Y, Bounds.Width - Theme.Px(232), Theme.ControlHeight);
        // Right-aligned so the caption ends 4 px before the length field.
        Small(painter, "ends at, s", new UiRect(_length.Bounds.X - Theme.Px(60), Bounds.Y, Theme.Px(56), Theme.ControlHeight), Theme.TextDisabled, end: true);

        string verdict = _type.Length == 0 ? "No target" : AnimTimeline.Drives(_type)
            ? $"Drives a {_type}"
            : $"A {_type} reads no channels: this does nothing to it";
        EditorDraw.Label(painter, Theme, $"{verdict}  •  {_timeline.Keys.Count} key(s)", row, AnimTimeline.Drives(_type) ? Theme.TextMuted : Theme.Warning);

        DrawStrip(painter);

        // With 25 keys and _first at 10, the footer reads "Keys 11–20 of 25".
        if (_timeline.Keys.Count > VisibleKeys)
        {
            int last = Math.Min(_timeline.Keys.Count, _first + VisibleKeys);
            UiRect bar = new(Bounds.X, Bounds.Bottom - Theme.Px(12), Bounds.Width, Theme.Px(12));
            Small(painter, $"Keys {_first + 1}–{last} of {_timeline.Keys.Count}: scroll for more", bar, Theme.TextDisabled, end: true);
        }
    }

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        // When every key fits, or the pointer is over the header or strip, the wheel is not
        // consumed.
        if (_timeline.Keys.Count <= VisibleKeys || position.Y < _strip.Bottom)
        {
            return false;
        }

        // Each notch moves three rows, and positive notches scroll up. With 25 keys and _first at
        // 10, one notch of -1 gives 13; the result is clamped to 0 through 15.
        int first = Math.Clamp(_first - (int)MathF.Round(notches * 3), 0, _timeline.Keys.Count - VisibleKeys);
        if (first != _first)
        {
            _first = first;
        }

        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent e)
    {
        int hovered = -1;
        // Only visible rows are tested, since the Top of a hidden row keeps a stale value.
        for (int i = _first; i < Math.Min(_rows.Count, _first + VisibleKeys); i++)
        {
            // The hit-test uses only the vertical band of the row's control height.
            if (e.Position.Y >= _rows[i].Top && e.Position.Y < _rows[i].Top + Theme.ControlHeight)
            {
                hovered = i;
            }
        }

        _hovered = hovered;
    }

    private void DrawStrip(UiPainter painter)
    {
        EditorDraw.Fill(painter, Theme, _strip, Theme.Input);
        // The span is at least one tick, which keeps x() from dividing by zero, and it reaches the
        // last key even when Length is shorter.
        int length = Math.Max(1, Math.Max(_timeline.Length, _timeline.LastKeyTick));
        int[] channels = _timeline.Channels.ToArray();
        float labels = Theme.Px(78);
        UiRect lanes = UiRect.FromEdges(_strip.X + labels, _strip.Y + Theme.Px(4), _strip.Right - Theme.Px(8), _strip.Bottom - Theme.Px(12));

        // Grid lines on whole seconds, spaced so there are about twelve at most.
        int interval = AnimTimeline.TicksPerSecond * Math.Max(1, (int)MathF.Ceiling(length / (float)AnimTimeline.TicksPerSecond / 12f));
        // Maps a tick linearly across the lane area.
        float x(int tick) => lanes.X + lanes.Width * tick / length;
        for (int tick = 0; tick <= length; tick += interval)
        {
            painter.FillRect(new UiRect(x(tick), lanes.Y, 1, lanes.Height), Theme.Border, UiBlend.AlphaOver);
            Small(painter, AnimTimeline.Seconds(tick), new UiRect(x(tick) + Theme.Px(2), lanes.Bottom, Theme.Px(60), Theme.Px(12)), Theme.TextDisabled);
        }

        if (channels.Length == 0)
        {
            EditorDraw.Label(painter, Theme, "No keys: add one with + Key", lanes, Theme.TextDisabled);
            return;
        }

        // The lanes share the height equally, one per channel the timeline reports.
        float laneHeight = lanes.Height / channels.Length;
        for (int c = 0; c < channels.Length; c++)
        {
            float centre = lanes.Y + (laneHeight * (c + 0.5f));
            Bgra32 colour = LaneColour(c);
            Small(painter, AnimTimeline.ChannelName(_type, channels[c]), new UiRect(_strip.X + Theme.Px(6), centre - (laneHeight * 0.5f), labels - Theme.Px(8), laneHeight), colour);

            // This channel's keys by tick; each segment runs to the next key on the same channel,
            // or to the end of the span.
            AnimKey[] keys = _timeline.Keys.Where(k => k.Channel == channels[c]).OrderBy(k => k.Tick).ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                int until = i + 1 < keys.Length ? keys[i + 1].Tick : length;

                // The value the channel holds between this key and the next: a thin line of it.
                if (keys[i].Value != -1)
                {
                    painter.FillRect(new UiRect(x(keys[i].Tick), centre - Theme.Px(1), MathF.Max(1, x(until) - x(keys[i].Tick)), Theme.Px(2)), colour.WithAlpha(150));
                }

                // Matched by reference, so equal keys on other rows do not light up too.
                bool focused = _hovered >= 0 && _hovered < _timeline.Keys.Count && ReferenceEquals(_timeline.Keys[_hovered], keys[i]);
                painter.FillDot(new UiVec2(x(keys[i].Tick), centre), Theme.Px(focused ? 4.5f : 3f), focused ? Theme.Accent : colour);
            }
        }
    }

    /// <summary>
    /// Draws small text left- or right-aligned in the box, centred vertically and rounded to whole
    /// pixels.
    /// </summary>
    private void Small(UiPainter painter, string text, UiRect box, Bgra32 colour, bool end = false)
    {
        UiFont font = Theme.SmallFont;
        float size = Theme.SmallTextSize;
        float width = font.MeasureWidth(text.AsSpan(), size);
        float x = end ? box.Right - width : box.X;
        float y = MathF.Round(box.Y + ((box.Height - font.LineHeight(size)) * 0.5f));
        painter.DrawText(font, text.AsSpan(), new UiVec2(MathF.Round(x), y), size, colour);
    }

    /// <summary>A lane's colour, cycling through six.</summary>
    private static Bgra32 LaneColour(int lane) => (lane % 6) switch
    {
        0 => Bgra32.FromRgb(0x6E, 0xAA, 0xF0),
        1 => Bgra32.FromRgb(0xF0, 0xAA, 0x5A),
        2 => Bgra32.FromRgb(0x78, 0xD2, 0x8C),
        3 => Bgra32.FromRgb(0xDC, 0x78, 0xC8),
        4 => Bgra32.FromRgb(0xE6, 0xDC, 0x6E),
        _ => Bgra32.FromRgb(0x96, 0x96, 0xE6),
    };

    private void Load(bool announce)
    {
        IReadOnlyList<QscExpression> arguments = _get();
        // Each argument is printed and joined. Unchanged text and type return early, which also
        // swallows the echo of Change's own write, since Change stored the same fingerprint.
        string fingerprint = string.Join(", ", arguments.Select(QscPrinter.Print));
        string type = _targetType();
        if (fingerprint == _shown && type == _type)
        {
            return;
        }

        _shown = fingerprint;
        _type = type;
        // Arguments that don't parse give an empty timeline instead.
        if (!AnimTimeline.TryParse(arguments, out _timeline))
        {
            _timeline = new AnimTimeline();
        }

        int before = _rows.Count;
        Rebuild();
        // Only the capped count matters: going from 12 to 15 keys needs no relayout, but going
        // from 3 to 4 does.
        if (announce && Math.Min(before, VisibleKeys) != Math.Min(_rows.Count, VisibleKeys))
        {
            // The number of visible key rows changed, so the inspector lays out again.
            _relayout();
        }
    }

    private void Rebuild()
    {
        // The old rows' widgets are removed as children before the rows are dropped.
        foreach (KeyRow row in _rows)
        {
            row.Detach(this);
        }

        _rows.Clear();
        // The dropdown lists channels in ChannelOrder for the type, and KeyRow maps the chosen
        // index back through this same array.
        int[] order = AnimTimeline.ChannelOrder(_type).ToArray();
        string[] names = order.Select(c => AnimTimeline.ChannelName(_type, c)).ToArray();
        foreach (AnimKey key in _timeline.Keys)
        {
            _rows.Add(new KeyRow(this, key, order, names));
        }

        // Keeps the scroll valid when rows are removed: dropping from 25 to 12 keys caps _first at
        // 2.
        _first = Math.Clamp(_first, 0, Math.Max(0, _rows.Count - VisibleKeys));
        // Shown in seconds as the later of Length and the last key tick, matching what the strip
        // spans.
        _length.Value = Math.Max(_timeline.Length, _timeline.LastKeyTick) / (double)AnimTimeline.TicksPerSecond;
    }

    /// <summary>
    /// Adds a key at the end of the programme on the first channel the target reads, with the
    /// value of that channel's last key, and scrolls to show it.
    /// </summary>
    private void AddKey()
    {
        // Takes the first channel ChannelOrder yields for the current type.
        int channel = AnimTimeline.ChannelOrder(_type).First();
        // The last matching key in list order; if there is none, the new key gets value 0 and
        // IsReal true.
        AnimKey? last = _timeline.Keys.LastOrDefault(k => k.Channel == channel);
        Change(() =>
        {
            _timeline.Keys.Add(new AnimKey
            {
                Tick = Math.Max(_timeline.Length, _timeline.LastKeyTick),
                Channel = channel,
                Value = last?.Value ?? 0,
                IsReal = last?.IsReal ?? true,
            });
            // Scrolls so that the last ten keys, including the new one, are visible.
            _first = Math.Max(0, _timeline.Keys.Count - VisibleKeys);
        }, shape: true);
    }

    /// <summary>
    /// Reorders the timeline, writes its arguments back, and, when the keys' shape changed,
    /// rebuilds the rows. <paramref name="shape"/> is whether the rows must be rebuilt.
    /// </summary>
    private void Change(Action change, bool shape)
    {
        // The count before the edit decides whether the visible row count changed.
        int before = _timeline.Keys.Count;
        change();
        _timeline.Sort();
        IReadOnlyList<QscExpression> arguments = _timeline.ToArguments();
        // The fingerprint is stored before _set runs, so a Refresh that the write triggers finds
        // nothing new and keeps the rows.
        _shown = string.Join(", ", arguments.Select(QscPrinter.Print));
        _set(arguments);
        // With shape false, the rows are kept, so a field being dragged is not replaced in the
        // middle of an edit.
        if (shape)
        {
            Rebuild();
            if (Math.Min(before, VisibleKeys) != Math.Min(_timeline.Keys.Count, VisibleKeys))
            {
                _relayout();
            }
        }
    }

    /// <summary>
    /// Rounds seconds to the nearest tick; Math.Round's default sends exact midpoints to the even
    /// tick.
    /// </summary>
    private static int Ticks(double seconds) => (int)Math.Round(seconds * AnimTimeline.TicksPerSecond);

    /// <summary>
    /// One key's row: its time in seconds, the channel it sets, the value, hold (the channel
    /// left as the target has it, -1) and removal.
    /// </summary>
    private sealed class KeyRow
    {
        private readonly NumberField _time;
        private readonly Dropdown _channel;
        private readonly NumberField _value;
        private readonly Button _hold;
        private readonly Button _remove;

        public KeyRow(AnimDataEditor owner, AnimKey key, int[] order, string[] names)
        {
            EditorTheme theme = owner.Theme;
            _time = new NumberField(theme)
            {
                Step = 1.0 / AnimTimeline.TicksPerSecond,
                Decimals = 2,
                Minimum = 0,
                Tooltip = "When the value is set, in seconds",
            };
            _time.Value = key.Tick / (double)AnimTimeline.TicksPerSecond;
            _time.ValueChanged += (seconds, final) =>
            {
                if (final)
                {
                    // The closure changes the captured AnimKey directly; a rebuild follows because
                    // sorting may move its row.
                    owner.Change(() => key.Tick = Ticks(seconds), shape: true);
                }
            };

            _channel = new Dropdown(theme)
            {
                Options = names,
                SelectedIndex = Array.IndexOf(order, key.Channel),
                Tooltip = "The target's channel it sets",
            };
            _channel.SelectionChanged += index => owner.Change(() => key.Channel = order[index], shape: true);

            // A value of -1 means hold: the value field is disabled and shows 0.
            bool held = key.Value == -1;
            _value = new NumberField(theme)
            {
                Step = 0.01,
                Decimals = 3,
                IsEnabled = !held,
                Tooltip = "The value it is set to",
            };
            _value.Value = held ? 0 : key.Value;
            // Edits are written while dragging without a rebuild, and the rows are rebuilt on the
            // final value.
            _value.ValueChanged += (value, final) => owner.Change(() => key.Value = value, shape: final);

            _hold = new Button(theme, "hold", KitIcon.Check)
            {
                IsToggle = true,
                IsChecked = held,
                Tooltip = "Leave the channel as the target has it (-1)",
            };
            // Turning hold off sets the value to 0; the value from before the hold is not
            // restored.
            _hold.Clicked += () => owner.Change(() => key.Value = key.Value == -1 ? 0 : -1, shape: true);

            _remove = new Button(theme, string.Empty, KitIcon.Minus)
            {
                Style = ButtonStyle.Flat,
                Tooltip = "Remove the key",
            };
            // Removes this exact key object from the owner's list.
            _remove.Clicked += () => owner.Change(() => owner._timeline.Keys.Remove(key), shape: true);

            foreach (EditorElement widget in Widgets)
            {
                owner.AddChild(widget);
            }
        }

        /// <summary>
        /// Set by ArrangeContent for each visible row.
        /// </summary>
        public float Top { get; set; }

        private IEnumerable<EditorElement> Widgets => [_time, _channel, _value, _hold, _remove];

        public void Place(LayoutContext context, UiRect time, UiRect channel, UiRect value, UiRect hold, UiRect remove)
        {
            // A zero-width time rectangle, as given for rows outside the window, collapses all
            // five widgets.
            Visibility visibility = time.Width > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (EditorElement widget in Widgets)
            {
                widget.Visibility = visibility;
            }

            _time.Place(context, time);
            _channel.Place(context, channel);
            _value.Place(context, value);
            _hold.Place(context, hold);
            _remove.Place(context, remove);
        }

        /// <summary>
        /// Removes the row's five widgets from the owner's children.
        /// </summary>
        public void Detach(AnimDataEditor owner)
        {
            foreach (EditorElement widget in Widgets)
            {
                owner.RemoveChild(widget);
            }
        }
    }
}
