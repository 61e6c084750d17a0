using System;
using System.Linq;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// The small navigation widget in the viewport's corner: where the world's
/// axes point, in perspective, and what a click does about it.
///
/// <para>It is a viewport control, not part of the gizmos — it belongs to
/// moving about, not to a selection: it orients the camera. Clicking an axis
/// dot points the camera along that axis in whichever sense was clicked,
/// opposite dot for the reverse view.</para>
/// </summary>
internal sealed class OrientationGizmo
{
	private const float RadiusPixels = 34f;
	private const float DotPixels = 8f;

	public int Hot { get; private set; } = -1;

	/// <summary>
	/// The widget's area, from the viewport it sits in — held to the layout's
	/// rule, the top right below the tool strip, so what's drawn and what's
	/// clicked are one rectangle.
	/// </summary>
	public static FentaTec.UI.Layout.UiRect Area(UiRect view, EditorTheme theme)
	{
		// The widget is a fixed 96-pixel square, while the margins scale with the theme.
		float size = 96f;
		return new UiRect(
			view.Right - size - theme.Px(10f),
			view.Y + theme.ControlHeight + theme.Px(18f),
			size,
			size);
	}

	public void Hover(FentaTec.UI.Layout.UiRect area, float yaw, float pitch, UiVec2 point) =>
		Hot = DotAt(area, yaw, pitch, point);

	/// <summary>
	/// The direction the camera looks to point along an axis dot: the dot's
	/// own direction reversed — so a click looks down into the dot, with it
	/// straight ahead.
	/// </summary>
	public static Vector3d LookFor(int dot) => -Axis(dot);

	/// <summary>The dot under a point, or -1: nearest wins.</summary>
	public static int DotAt(FentaTec.UI.Layout.UiRect area, float yaw, float pitch, UiVec2 point)
	{
		int hot = -1;
		// Only dots within 10 pixels of the point count; <= lets a later dot win ties.
		float best = 10f;
		for (int dot = 0; dot < 6; dot++)
		{
			(UiVec2 at, _) = Place(area, yaw, pitch, dot);
			float distance = UiVec2.Distance(at, point);
			if (distance <= best)
			{
				(hot, best) = (dot, distance);
			}
		}

		return hot;
	}

	/// <summary>Drawn over the viewport: a faint disc for reading the widget against worlds of any brightness, the dots back to front.</summary>
	public void Draw(
		UiPainter painter,
		EditorTheme theme,
		FentaTec.UI.Layout.UiRect area,
		float yaw,
		float pitch,
		bool hovered)
	{
		UiVec2 centre = area.Center;
		float radius = area.Width * 0.5f;
		painter.FillDot(
			centre,
			radius,
			Bgra32.FromRgba(0, 0, 0, hovered ? (byte)110 : (byte)60));

		// Sorting by depth along forward draws far dots first, so the nearer ones overlap them.
		foreach (int dot in Enumerable.Range(0, 6).OrderByDescending(
			d => Place(area, yaw, pitch, d).Depth).ToArray())
		{
			(UiVec2 at, double depth) = Place(area, yaw, pitch, dot);
			// Dots 0 to 2 are +X, +Y, +Z; 3 to 5 the same axes negated, so dot % 3 picks the axis.
			bool positive = dot < 3;
			bool hot = dot == Hot;

			Bgra32 colour = theme.AxisColor(dot % 3);
			if (positive)
			{
				// A stem from the centre to each positive axis dot.
				painter.StrokeLine(centre, at, theme.Px(2f), colour.WithAlpha(200));
			}

			// Negative axes are drawn smaller, and dimmer when behind.
			float dotRadius = hot ? 10f : positive ? 8f : 5.6f;
			// The hot dot keeps its highlight and 10-pixel size whatever its depth or sign.
			painter.FillDot(
				at,
				dotRadius,
				hot ? Bgra32.FromRgb(255, 222, 90) : positive ? colour : colour.WithAlpha((byte)(depth > 0 ? 90 : 150)));

			if (positive)
			{
				string letter = dot switch { 0 => "X", 1 => "Y", _ => "Z" };
				float width = theme.SmallFont.MeasureWidth(letter, theme.SmallTextSize);
				float height = theme.SmallFont.LineHeight(theme.SmallTextSize);
				painter.DrawText(
					theme.SmallFont,
					letter,
					new UiVec2(MathF.Round(at.X - width * 0.5f), MathF.Round(at.Y - height * 0.5f)),
					theme.SmallTextSize,
					Bgra32.FromRgb(20, 20, 20));
			}
		}
	}

	/// <summary>
	/// Where a dot sits on the widget's circle — the world axis projected onto
	/// the camera's screen axes, with its depth along the view direction.
	/// </summary>
	private static (UiVec2 At, double Depth) Place(FentaTec.UI.Layout.UiRect area, float yaw, float pitch, int dot)
	{
		// The camera's view axes as plain vectors.
		(Vector3d forward, Vector3d right, Vector3d up) = EditorCamera.Axes(yaw, pitch);
		Vector3d axis = Axis(dot);
		UiVec2 centre = area.Center;
		return (
			new UiVec2(
				centre.X + (float)(Vector3d.Dot(axis, right) * RadiusPixels),
				centre.Y - (float)(Vector3d.Dot(axis, up) * RadiusPixels)),
			Vector3d.Dot(axis, forward));
	}

	/// <summary>Z is up because the project's world is.</summary>
	private static Vector3d Axis(int dot)
	{
		// Dots 3 to 5 give the same axes negated.
		double sign = dot < 3 ? 1 : -1;
		return (dot % 3) switch
		{
			0 => new Vector3d(sign, 0, 0),
			1 => new Vector3d(0, sign, 0),
			_ => new Vector3d(0, 0, sign),
		};
	}
}
