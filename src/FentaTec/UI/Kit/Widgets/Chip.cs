using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A status cell: a small monospace key above a larger value, drawn on a rounded glass tile — used in
/// rows that give a game's state at a glance.
/// </summary>
public class Chip : UiElement
{
    private string _key;
    private string _value;

    /// <summary>Gets or sets the key size in pixels.</summary>
    public float KeySize { get; set; } = 13f;

    /// <summary>Gets or sets the value size in pixels. It is the cell's largest run, drawn in the heading face.</summary>
    public float ValueSize { get; set; } = 19f;

    /// <summary>Initializes a new instance of the <see cref="Chip"/> class.</summary>
    /// <param name="theme">The theme.</param>
    /// <param name="key">The state tag above the value.</param>
    /// <param name="value">The value — a name or a number.</param>
    public Chip(UiTheme theme, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        // Keys are upper-cased at every entry point; values keep their case.
        _key = (key ?? string.Empty).ToUpperInvariant();
        _value = value ?? string.Empty;
    }

    /// <summary>Gets the theme the chip draws with.</summary>
    public UiTheme Theme { get; }

    /// <summary>Gets or sets the state tag, upper-cased.</summary>
    public string Key { get => _key; set => _key = (value ?? string.Empty).ToUpperInvariant(); }

    /// <summary>Gets or sets the value.</summary>
    public string Value { get => _value; set => _value = value ?? string.Empty; }

    /// <summary>Gets or sets the value's color. <see langword="null"/> draws the theme's text color.</summary>
    public Bgra32? ValueColor { get; set; }

    /// <summary>
    /// Width fits the wider of key and value plus 16 px padding per side; height stacks the key
    /// line, a 5 px gap and the value, plus 10 px top and bottom.
    /// </summary>
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float width = MathF.Max(
            UiPainter.MeasureLabel(Theme.Mono, Key.AsSpan(), context.Px(KeySize), 0.24f),
            UiPainter.MeasureLabel(Theme.Heading, Value.AsSpan(), context.Px(ValueSize), 0.08f));
        float height = Theme.Mono.LineHeight(context.Px(KeySize)) + context.Px(5f) + context.Px(ValueSize);
        return new UiVec2(width + context.Px(32f), height + context.Px(20f));
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;

        // The glass tile is drawn first so both text runs land on top of it.
        KitDraw.Glass(painter, Theme, Bounds, UiPalette.Ink.WithAlpha(140), radius: 14f);

        var at = new UiVec2(Bounds.X + context.Px(16f), Bounds.Y + context.Px(10f));
        painter.DrawLabel(Theme.Mono, Key.AsSpan(), at, context.Px(KeySize), Theme.TextMuted, 0.24f);

        // Must match the stacking in MeasureContent, or the value slips outside the measured
        // height.
        float valueTop = at.Y + Theme.Mono.LineHeight(context.Px(KeySize)) + context.Px(5f);

        float valueSize = context.Px(ValueSize);
        // The value box is only as tall as the value size, so the caps are centered on that band,
        // not on the whole tile.
        var valueBounds = new UiRect(at.X, valueTop, Bounds.Width, valueSize);

        painter.DrawLabel(Theme.Heading, Value.AsSpan(),
            new UiVec2(at.X, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueBounds)),
            valueSize, ValueColor ?? Theme.Text, 0.08f);
    }
}
