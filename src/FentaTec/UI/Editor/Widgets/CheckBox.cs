using FentaTec.Core.Graphics;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// A box that is ticked or not, with an optional caption after it. A click (or Enter/Space while focused)
/// flips <see cref="IsChecked"/> and raises <see cref="CheckedChanged"/>; setting <see cref="IsChecked"/>
/// from code raises nothing, so a grid re-reading its model never writes the value back.
/// </summary>
public sealed class CheckBox : Pressable
{
    /// <param name="theme">The theme the box draws with.</param>
    /// <param name="text">The caption after the box; empty for none.</param>
    public CheckBox(EditorTheme theme, string text) : base(theme)
    {
        Text = text ?? string.Empty;
    }

    /// <summary>The caption drawn after the box.</summary>
    public string Text { get; set; }

    /// <summary>Whether the box is ticked.</summary>
    public bool IsChecked { get; set; }

    /// <summary>Fires with the new state each time the user flips the box.</summary>
    public event Action<bool>? CheckedChanged;

    public override bool Focusable => true;

    /// <summary>The side of the box itself.</summary>
    private float Box => Theme.Px(14f);

    protected override void OnClick()
    {
        IsChecked = !IsChecked;
        CheckedChanged?.Invoke(IsChecked);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float width = Box;
        if (Text.Length > 0)
            width += Theme.Px(8f) + Theme.Font.MeasureWidth(Text.AsSpan(), Theme.TextSize);
        return new UiVec2(MathF.Ceiling(width), Theme.ControlHeight);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var box = new UiRect(MathF.Round(Bounds.X), MathF.Round(Bounds.Center.Y - Box * 0.5f), Box, Box);
        Bgra32 border = IsFocused || (IsPointerOver && IsEnabled) ? Theme.Accent : Theme.BorderStrong;
        if (IsChecked)
        {
            Bgra32 fill = IsEnabled ? Theme.Accent : Theme.TextDisabled;
            EditorDraw.Frame(painter, Theme, box, fill, fill, Theme.Px(3f));
            KitIcons.Draw(painter, KitIcon.Check, box.Center, Theme.Px(10f), Theme.OnAccent);
        }
        else
        {
            EditorDraw.Frame(painter, Theme, box, Theme.Input, IsEnabled ? border : Theme.Border, Theme.Px(3f));
        }
        DrawFeedback(painter, box);

        if (Text.Length > 0)
        {
            float left = box.Right + Theme.Px(8f);
            EditorDraw.Label(painter, Theme, Text, new UiRect(left, Bounds.Y, Bounds.Right - left, Bounds.Height), IsEnabled ? Theme.Text : Theme.TextDisabled);
        }
    }
}
