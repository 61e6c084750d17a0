using FentaTec.Core.Graphics;

namespace FentaTec.UI.Drawing;

/// <summary>
/// One colour sample along a gradient.
/// </summary>
/// <param name="Offset">
/// Normalized position along the gradient axis: 0 = first point, 1 = last point.
/// </param>
public readonly record struct UiGradientStop(float Offset, Bgra32 Color);
