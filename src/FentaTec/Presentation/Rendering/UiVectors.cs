using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Title-screen shapes the kit's <see cref="UiPainter"/> has no name for, built out of the primitives it does.
/// </summary>
public static class UiVectors
{
	/// <summary>
	/// Draws <paramref name="text"/> with each advance widened by <paramref name="tracking"/>, the letter spacing.
	/// Returns the width it covered.
	/// </summary>
	public static float DrawTracked(UiPainter painter, UiFont font, ReadOnlySpan<char> text, UiVec2 at, float size,
		Bgra32 colour, float tracking)
	{
		// One glyph at a time, each in a single-character stack buffer.
		Span<char> glyph = stackalloc char[1];
		float x = at.X;
		foreach (char c in text)
		{
			glyph[0] = c;
			painter.DrawText(font, glyph, new UiVec2(x, at.Y), size, colour);
			// Each character is measured alone, so any kerning between pairs is lost;
			// MeasureTracked measures the whole run and may differ slightly.
			x += font.MeasureWidth(glyph, size) + tracking;
		}
		// Drops the tracking added after the last glyph; an empty text returns 0 through the Max.
		return MathF.Max(0f, x - at.X - tracking);
	}

	/// <summary>The width <see cref="DrawTracked"/> would cover, without drawing.</summary>
	public static float MeasureTracked(UiFont font, ReadOnlySpan<char> text, float size, float tracking)
		=> text.Length == 0
			? 0f
			: font.MeasureWidth(text, size) + (tracking * (text.Length - 1));

	/// <summary>
	/// A filled disc, drawn as a fan from its centre.
	/// </summary>
	/// <remarks>
	/// A disc is convex, so a fan from the centre covers it.
	/// </remarks>
	public static void FillDisc(UiPainter painter, UiVec2 centre, float radius, Bgra32 colour, int segments = 16)
	{
		// segments must be positive: zero gives an infinite step and draws nothing, a negative
		// count also draws nothing.
		float step = MathF.Tau / segments;
		for (int i = 0; i < segments; i++)
		{
			float a = i * step;
			float b = (i + 1) * step;
			painter.FillTriangle(centre,
				new UiVec2(centre.X + (MathF.Cos(a) * radius), centre.Y + (MathF.Sin(a) * radius)),
				new UiVec2(centre.X + (MathF.Cos(b) * radius), centre.Y + (MathF.Sin(b) * radius)),
				colour);
		}
	}

	/// <summary>A ring of the given thickness around <paramref name="radius"/>, built as a band of quads.</summary>
	public static void StrokeRing(UiPainter painter, UiVec2 centre, float radius, float thickness, Bgra32 colour, int segments = 22)
	{
		// An annulus: each segment is a quad between the inner and the outer edge.
		float outer = radius + (thickness * 0.5f);
		// Clamped so a thickness above twice the radius fills to the centre instead of folding
		// inward.
		float inner = MathF.Max(0f, radius - (thickness * 0.5f));
		float step = MathF.Tau / segments;
		for (int i = 0; i < segments; i++)
		{
			float a = i * step;
			float b = (i + 1) * step;
			UiVec2 innerA = new(centre.X + (MathF.Cos(a) * inner), centre.Y + (MathF.Sin(a) * inner));
			UiVec2 innerB = new(centre.X + (MathF.Cos(b) * inner), centre.Y + (MathF.Sin(b) * inner));
			UiVec2 outerA = new(centre.X + (MathF.Cos(a) * outer), centre.Y + (MathF.Sin(a) * outer));
			UiVec2 outerB = new(centre.X + (MathF.Cos(b) * outer), centre.Y + (MathF.Sin(b) * outer));
			// Two triangles per segment span the quad innerA, outerA, outerB, innerB.
			painter.FillTriangle(innerA, outerA, outerB, colour);
			painter.FillTriangle(innerA, outerB, innerB, colour);
		}
	}

	/// <summary>A filled rhombus, not an outline.</summary>
	public static void DrawDiamond(UiPainter painter, UiVec2 centre, float radius, Bgra32 colour)
	{
		UiVec2 n = new(centre.X, centre.Y - radius);
		UiVec2 e = new(centre.X + radius, centre.Y);
		UiVec2 s = new(centre.X, centre.Y + radius);
		UiVec2 w = new(centre.X - radius, centre.Y);
		// Split along the north-south diagonal into two triangles.
		painter.FillTriangle(n, e, s, colour);
		painter.FillTriangle(n, s, w, colour);
	}

	/// <summary>One filled chevron pointing at <paramref name="apex"/>.</summary>
	public static void DrawChevron(UiPainter painter, UiVec2 apex, float halfWidth, float height, Bgra32 colour)
		=> painter.FillTriangle(apex, new UiVec2(apex.X - halfWidth, apex.Y - height),
			new UiVec2(apex.X + halfWidth, apex.Y - height), colour);
}

/// <summary>
/// Clears the depth buffer before the viewmodel is drawn, so the scene's depth can't hide it, and turns depth
/// reads and writes on for it.
/// </summary>
public static class ViewModelDepth
{
	public static void Begin(IGraphicsDevice device)
	{
		ArgumentNullException.ThrowIfNull(device);
		// Cleared first so the viewmodel is tested only against itself and is never clipped by
		// nearer world geometry.
		device.ClearDepth();
		device.SetDepthState(DepthState.TestAndWrite);
	}
}

/// <summary>
/// Perspective projection for the viewmodel: near plane 0.05, far plane <paramref name="farPlane"/>.
/// </summary>
public static class ViewModelProjection
{
	internal const float NearPlane = 0.05f;

	public static Matrix4f Create(float horizontalHalfTangent, float farPlane, float aspectRatio)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(horizontalHalfTangent);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(farPlane);
		// Far must exceed near, or the depth terms below divide by zero or flip sign.
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(farPlane, NearPlane);
		// A zero aspect ratio keeps the 4:3 lens.
		float horizontal = horizontalHalfTangent;
		// Without widescreen the vertical half-tangent is three quarters of the horizontal, a 4:3
		// frame: 1.0 horizontal gives 0.75.
		float vertical = 0.75f * horizontalHalfTangent;
		if (WidescreenLens.HorPlus && aspectRatio > 0f)
		{
			horizontal = WidescreenLens.HorizontalTangent(horizontalHalfTangent, aspectRatio);
			// Vertical follows from the widened horizontal, e.g. 1.333 at aspect 16:9 (1.778)
			// gives 0.75.
			vertical = horizontal / aspectRatio;
		}
		return new Matrix4f(
			1f / horizontal, 0f,          0f,                                                 0f,
			0f,              1f / vertical, 0f,                                                 0f,
			0f,              0f,          (farPlane + NearPlane) / (farPlane - NearPlane),   -2f * farPlane * NearPlane / (farPlane - NearPlane),
			0f,              0f,          1f,                                                 0f);
	}
}
