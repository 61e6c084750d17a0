using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// One to four <see cref="NumberField"/>s on one line, each labelled (X/Y/Z/W unless labels are given).
/// Without custom labels and with three or fewer fields, each gets its strip in the
/// <see cref="EditorTheme"/> axis colour; four fields carry no per-axis colour.
/// </summary>
public sealed class VectorField : EditorElement
{
    private static readonly string[] AxisNames = ["X", "Y", "Z", "W"];

    private readonly NumberField[] _fields;

    public VectorField(EditorTheme theme, int count, IReadOnlyList<string>? labels = null) : base(theme)
    {
        // Only one to four axes are supported, matching the four axis names.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, 4);

        _fields = new NumberField[count];
        for (var axis = 0; axis < count; axis++)
        {
            var index = axis;
            var field = new NumberField(theme)
            {
                Prefix = labels?[axis] ?? AxisNames[axis],
                Strip = labels is null && count <= 3 ? theme.AxisColor(axis) : null
            };
            // The loop index is copied so each handler reports its own axis.
            field.ValueChanged += (value, final) => ValueChanged?.Invoke(index, value, final);

            _fields[axis] = field;
            AddChild(field);
        }
    }

    /// <summary>A value changed on one axis of this vector; <c>final</c> is passed on from the field</summary>
    public event Action<int, double, bool>? ValueChanged;

    public IReadOnlyList<NumberField> Fields => _fields;

    /// <summary>Every component's value, in order. Writing sets as many fields as both sides have</summary>
    public IReadOnlyList<double> Values
    {
        get => [.. _fields.Select(@field => @field.Value)];
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Extra values on either side are ignored: three values into a two-field vector set X
            // and Y only.
            for (var i = 0; i < _fields.Length && i < value.Count; i++)
                _fields[i].Value = value[i];
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var width = float.IsFinite(available.X) ? available.X : Theme.Px(240);
        foreach (var field in _fields)
        {
            /* Each child is measured against its equal share of the width. */
            field.Measure(context, new UiVec2(width / _fields.Length, Theme.ControlHeight));
        }

        return new UiVec2(width, Theme.ControlHeight);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        var gap = Theme.Px(4);
        // Width shared after gaps: 240 wide with three fields and 4-pixel gaps gives 77.33 each,
        // floored to 77 when placed.
        var width = (contentRect.Width - gap * (_fields.Length - 1)) / _fields.Length;

        for (var i = 0; i < _fields.Length; i++)
            _fields[i].Arrange(new UiRect(MathF.Round(contentRect.X + i * (width + gap)), contentRect.Y, MathF.Floor(width), contentRect.Height));
    }
}
