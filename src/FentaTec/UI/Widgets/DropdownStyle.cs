namespace FentaTec.UI.Widgets;

/// <summary>How a <see cref="Dropdown"/> is laid out.</summary>
public enum DropdownStyle
{
    /// <summary>A settings row: the caption at the left, the value and its chevrons at the right.</summary>
    Row,

    /// <summary>The value and its chevrons alone in a small framed box, no caption.</summary>
    Compact,
}
