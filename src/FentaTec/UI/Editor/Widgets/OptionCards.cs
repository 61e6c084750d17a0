using FentaTec.Input;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// One card of an <see cref="OptionCards"/>: what it is named, what it does, and
/// — set apart from the description, because it is read like a warning — what it
/// costs.
/// </summary>
public sealed record OptionCard(
    string Title, string Description, string Note = "", bool IsEnabled = true);

/// <summary>
/// A choice presented as cards in a column, one always selected.
/// </summary>
/// <remarks>
/// A <see cref="UiList"/> is the wrong shape for this: its rows are laid out for
/// a one-line label and shorter than a control, so a description has nowhere to
/// go. These repeat the way a list's do — one per index, only the ones on screen
/// drawn — but a card is taller than the run, which is the reason for its own.
/// </remarks>
public sealed class OptionCards : EditorElement
{
    private float _scroll;
    /// <summary>
    /// Never null; the Cards setter replaces null with an empty list.
    /// </summary>
    private IReadOnlyList<OptionCard> _cards = Array.Empty<OptionCard>();
    /// <summary>
    /// -1 means no card is hovered; it is compared against indexes only.
    /// </summary>
    private int _hovered = -1;

    public OptionCards(EditorTheme theme) : base(theme)
    {
    }

    /// <summary>The selected card, or -1 where <see cref="Cards"/> is empty.</summary>
    public int SelectedIndex { get; set; } = -1;

    public event Action<int>? SelectionChanged;

    /// <summary>The choices, in the order they are decided.</summary>
    public IReadOnlyList<OptionCard> Cards
    {
        get => _cards;
        set
        {
            _cards = value ?? Array.Empty<OptionCard>();
            // This shrinks an index past the end down to the last card, or to -1 for an empty
            // list. It never raises a -1 to 0 and never raises SelectionChanged.
            SelectedIndex = Math.Min(SelectedIndex, _cards.Count - 1);
        }
    }

    /// <summary>True lays the cards down as a row instead — for a short choice
    /// between things that are described, rather than written out at length.</summary>
    public bool Horizontal { get; set; }

    public override bool Focusable => true;

    /// <summary>What the cards take, as a column of them.</summary>
    public float NaturalHeight => !Horizontal && _cards.Count != 0
        ? (_cards.Count * CardHeight) + ((_cards.Count - 1) * Gap)
        : CardHeight;

    /// <summary>Title, control line and description stacked — a card is the
    /// tallest thing in these panels, and has to be on a narrow one.</summary>
    private float CardHeight => Theme.ControlHeight + Theme.RowHeight + Theme.Px(18f);

    private float Gap => Theme.Px(6f);

    private float MostScroll => Horizontal
        ? 0f
        : Math.Max(0f, NaturalHeight - Bounds.Height);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected internal override bool OnPointerDown(in PointerEvent pointer)
    {
        var index = CardAt(pointer.Position);
        // A press on a disabled card or a gap is still swallowed below, so it never reaches an
        // element underneath.
        if (pointer.Button == PointerButton.Primary && index >= 0 && _cards[index].IsEnabled)
        {
            SelectedIndex = index;
            SelectionChanged?.Invoke(index);
        }
        return true;
    }

    protected internal override void OnPointerMove(in PointerEvent pointer) =>
        _hovered = CardAt(pointer.Position);

    protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers)
    {
        // One notch scrolls one card height; positive notches scroll up, and a row never scrolls
        // because MostScroll is 0.
        _scroll = Math.Clamp(_scroll - (notches * CardHeight), 0f, MostScroll);
        // Returning false when nothing can scroll lets the wheel go on to an enclosing element.
        return MostScroll > 0f;
    }

    protected internal override bool OnKeyDown(in KeyEvent key)
    {
        var delta = key.Key switch
        {
            KeyCode.Up or KeyCode.Left => -1,
            KeyCode.Down or KeyCode.Right => 1,
            _ => 0,
        };
        if (delta == 0 || _cards.Count == 0) return false;

        var target = SelectedIndex;
        // This is bounded by the card count. Clamping stops at either end instead of wrapping, so
        // with only disabled cards beyond, the selection stays where it is.
        for (var step = 0; step < _cards.Count; step++)
        {
            target = Math.Clamp(target + delta, 0, _cards.Count - 1);
            if (_cards[target].IsEnabled) break;
        }
        // A press into the edge, or onto only disabled cards, is still handled, so the key does
        // not move focus elsewhere.
        if (target == SelectedIndex || !_cards[target].IsEnabled) return true;

        SelectedIndex = target;
        SelectionChanged?.Invoke(target);

        // keep the newly selected card on screen, as a list does scrolling to
        // its own selection
        var rect = CardRect(target);
        if (rect.Y < Bounds.Y) _scroll = Math.Clamp(_scroll - (Bounds.Y - rect.Y), 0f, MostScroll);
        else if (rect.Bottom > Bounds.Bottom) _scroll = Math.Clamp(_scroll + (rect.Bottom - Bounds.Bottom), 0f, MostScroll);
        return true;
    }

    protected override void OnDraw(UiPainter painter)
    {
        var vertical = !Horizontal;
        // The clamp is redone on every draw, since a resize or new Cards can leave an old offset
        // past the end.
        _scroll = Math.Clamp(_scroll, 0f, MostScroll);

        painter.PushClip(Bounds);

        // where the column overflows, the strip the scrollbar is drawn in is
        // kept clear of the cards
        var reserve = vertical && MostScroll > 0f ? Theme.Px(10f) : 0f;

        for (var index = 0; index < _cards.Count; index++)
        {
            var full = CardRect(index);
            var rect = vertical && reserve > 0f
                ? new UiRect(full.X, full.Y, full.Width - reserve, full.Height)
                : full;
            // Cards wholly outside the element are skipped; the rest are clipped by the pushed
            // clip.
            if (rect.Bottom < Bounds.Y || rect.Y > Bounds.Bottom) continue;

            var card = _cards[index];
            var selected = index == SelectedIndex;

            // the selected card is filled with the input colour tinted slightly
            // toward the accent and framed in the accent, so the text on it
            // keeps its contrast
            var fill = selected
                ? UiGeometry.Lerp(Theme.Input, Theme.Accent.WithAlpha(0xFF), 0.09f)
                : index == _hovered && card.IsEnabled
                    ? UiGeometry.Lerp(Theme.Input, Theme.Hover.WithAlpha(0xFF), Theme.Hover.A / 255f)
                    : Theme.Input;
            EditorDraw.Frame(painter, Theme, rect, fill, selected ? Theme.Accent : Theme.Border);

            var pad = Theme.Px(12f);

            var lead = new UiVec2(rect.X + pad + Theme.Px(6f), rect.Y + pad + (Theme.ControlHeight * 0.5f) - Theme.Px(2f));
            // a ring drawn as two discs: a muted surround with the card's fill
            // inside it, and the accent dot only on the selected card
            painter.FillDot(lead, Theme.Px(6f), card.IsEnabled ? Theme.TextMuted : Theme.TextDisabled);
            painter.FillDot(lead, Theme.Px(4.5f), fill);
            if (selected) painter.FillDot(lead, Theme.Px(3f), Theme.Accent);

            var textX = lead.X + Theme.Px(16f);
            var titleRect = new UiRect(textX, rect.Y + pad - Theme.Px(2f), rect.Right - textX - pad, Theme.ControlHeight);
            var titleWidth = EditorDraw.Label(painter, Theme, card.Title, titleRect, card.IsEnabled ? Theme.Text : Theme.TextDisabled, strong: true);
            if (card.Note.Length > 0)
            {
                EditorDraw.Label(painter, Theme, card.Note,
                    titleRect with { X = titleRect.X + titleWidth + Theme.Px(10f) },
                    selected ? Theme.Accent : Theme.TextMuted);
            }

            var descriptionRect = new UiRect(textX, titleRect.Bottom - Theme.Px(2f), rect.Right - textX - pad, Theme.RowHeight);
            EditorDraw.Label(painter, Theme, card.Description, descriptionRect, card.IsEnabled ? Theme.TextMuted : Theme.TextDisabled);
        }

        if (MostScroll > 0f)
        {
            // The thumb is sized to the visible share, e.g. 200px of 400px content gives 100px,
            // never under 24px.
            var thumb = Math.Max(Theme.Px(24f), Bounds.Height * Bounds.Height / NaturalHeight);
            var top = Bounds.Y + ((Bounds.Height - thumb) * _scroll / MostScroll);
            EditorDraw.Fill(painter, Theme,
                new UiRect(Bounds.Right - Theme.Px(5f), top, Theme.Px(4f), thumb),
                Theme.BorderStrong, radius: Theme.Px(2f));
        }

        painter.PopClip();
    }

    private UiRect CardRect(int index)
    {
        var gap = Gap;
        if (Horizontal)
        {
            // Cards split the width evenly after the gaps, e.g. 300px for three cards with 6px
            // gaps gives 96px each. The Max calls keep an empty list from dividing by zero.
            var width = (Bounds.Width - (gap * Math.Max(0, _cards.Count - 1))) / Math.Max(1, _cards.Count);
            return new UiRect(Bounds.X + (index * (width + gap)), Bounds.Y, width, CardHeight);
        }
        // The scroll offset moves only a column; in a row, _scroll plays no part in placement.
        return new UiRect(Bounds.X, Bounds.Y + (index * (CardHeight + gap)) - _scroll, Bounds.Width, CardHeight);
    }

    private int CardAt(UiVec2 point)
    {
        // a card counts only where the point is inside the element too, so a
        // card scrolled out of view cannot be picked
        for (var index = 0; index < _cards.Count; index++)
        {
            if (CardRect(index).Contains(point) && Bounds.Contains(point)) return index;
        }
        return -1;
    }
}
