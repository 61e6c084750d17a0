using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A horizontal picker: up to five entries centred on the selection, 360
/// design units apart, fading with their distance from the centre, the
/// presentation eased onto the selection by a spring. Left and right step
/// the selection; a click on either side of the centre steps toward it.
/// </summary>
public class Carousel : Control
{
    private readonly List<string> _items;
    private int _selected;
    private readonly Spring _position = new(0f, 0.16f);

    /// <summary>Creates a carousel over <paramref name="items"/>, first selected.</summary>
    public Carousel(UiTheme theme, IEnumerable<string> items) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items.ToList();
    }

    /// <summary>
    /// Whether stepping past either end wraps round to the other; otherwise
    /// the selection clamps at the list's ends.
    /// </summary>
    public bool Wrap { get; set; }

    /// <summary>
    /// Raised once per change of the selection, however it changed.
    /// </summary>
    public event Action<int>? SelectionChanged;

    /// <summary>The entries in order.</summary>
    public IReadOnlyList<string> Items => _items;

    /// <summary>
    /// The presented position, easing towards the selection.
    /// </summary>
    public float Position => _position.Value;

    /// <summary>The selected index; assignment eases the presentation onto it.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // An empty list keeps the index at 0 and raises nothing.
            if (_items.Count == 0) { return; }
            // With Wrap the double modulo maps negatives into range: with 5 items, -1 becomes 4
            // and 5 becomes 0.
            int clamped = Wrap ? ((value % _items.Count) + _items.Count) % _items.Count
                : Math.Clamp(value, 0, _items.Count - 1);
            // Setting the current index again raises no event and leaves the spring alone.
            if (clamped == _selected) { return; }
            _selected = clamped;
            _position.Target = _selected;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <inheritdoc/>
    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            // Left and right are always consumed, even when clamped at an end, so focus does not
            // leave the carousel sideways.
            case NavDirection.Left: SelectedIndex--; return true;
            case NavDirection.Right: SelectedIndex++; return true;
            default: return false;
        }
    }

    /// <summary>
    /// A click left or right of the centre band steps the selection that way;
    /// either way the carousel is activated.
    /// </summary>
    public override void ActivateAt(Layout.UiVec2 point)
    {
        // The centre band is 24% of the width; a click within 12% of the centre either side only
        // activates.
        float half = Bounds.Width * 0.12f;
        float offset = point.X - Bounds.Center.X;
        if (offset < -half) { SelectedIndex--; }
        else if (offset > half) { SelectedIndex++; }
        // RaiseActivated skips OnActivate, so overriding OnActivate does not see carousel clicks.
        RaiseActivated();
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        _position.Update(elapsedSeconds);
    }

    protected override Layout.UiVec2 MeasureContent(Layout.LayoutContext context, Layout.UiVec2 available)
    {
        return new Layout.UiVec2(available.X, context.Px(Theme.HeadingTextSize) + context.Px(24f));
    }

    protected override void OnDraw(UiPainter painter)
    {
        if (_items.Count == 0) { return; }

        // Neighbouring entries are clipped to the row.
        painter.PushClip(Bounds);

        float emSize = painter.Context.Px(Theme.HeadingTextSize);
        float spacing = painter.Context.Px(360f);
        float centerX = Bounds.Center.X;
        float textY = Bounds.Y + ((Bounds.Height - Theme.Heading.LineHeight(emSize)) * 0.5f);
        // Entries are drawn around the rounded presented position, not the selection, so
        // mid-animation the window follows the spring.
        int centerIndex = (int)MathF.Round(_position.Value);

        for (int identity = centerIndex - 2; identity <= centerIndex + 2; identity++)
        {
            if (identity < 0 || identity >= _items.Count) { continue; }
            float distance = identity - _position.Value;
            float x = centerX + (distance * spacing);
            float focus = Math.Abs(distance);
            // Alpha falls 55% per entry of distance: one away draws at about 45%, two away at
            // zero.
            byte alpha = (byte)(255f * MathF.Max(0f, 1f - (focus * 0.55f)));
            // Only the entry within half a step of the centre takes the focus tint.
            Bgra32 ink = focus < 0.5f
                ? Interpolate.Lerp(Theme.Text, Theme.Accent, Visual.Focus)
                : Theme.TextMuted;
            Bgra32 color = ink.WithAlpha(alpha);
            float width = Theme.Heading.MeasureWidth(_items[identity].AsSpan(), emSize);
            painter.DrawTextShadowed(Theme.Heading, _items[identity].AsSpan(),
                new UiVec2(x - (width * 0.5f), textY), emSize, color, Theme.Shadow.WithAlpha(alpha),
                new UiVec2(0f, painter.Context.Px(2f)));
        }

        painter.PopClip();
    }
}
