using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Rendering;

/// <summary>One mark drawn in screen space over the 3D view.</summary>
/// <param name="From">The screen position the mark starts at.</param>
/// <param name="To">The screen position the mark ends at.</param>
/// <param name="FromRadius">The dot radius at <paramref name="From"/>, in virtual-screen pixels.</param>
/// <param name="ToRadius">The same for <paramref name="To"/>.</param>
/// <param name="Color">The colour the mark is drawn in.</param>
/// <param name="Label">The text drawn with the mark, or null for none.</param>
public readonly record struct ScreenMark(
    UiVec2 From,
    UiVec2 To,
    float FromRadius,
    float ToRadius,
    Bgra32 Color,
    string? Label);
