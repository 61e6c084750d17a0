/*
 * Defines rectangle edges as single-bit flags; All combines all four bits, 1+2+4+8 = 15.
 */
namespace FentaTec.UI.Kit.Widgets;

[Flags]
public enum UiEdges
{
    None = 0,
    Top = 1,
    Right = 2,
    Bottom = 4,
    Left = 8,
    All = 15
}
