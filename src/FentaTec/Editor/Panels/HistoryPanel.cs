/*
 * Draws the mission's undo history as a scrolling list and lets a left click jump to any row by
 * repeated undo or redo. Row 0 is the opening state, rows up to Done.Count are done steps, and
 * later rows are undone steps. Layout sizes the scroll model, which drawing and pointer handlers
 * then share.
 */
using FentaTec.Core.Graphics;
using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>The mission's edit history as a stack - <c>Opened</c>, each step since, and the steps you've
/// undone below a marker at the current one.</summary>
internal sealed class HistoryPanel : EditorElement
{
	private MissionWorkspace _workspace;
	private readonly ScrollModel _scroll;

	public HistoryPanel(EditorTheme theme, MissionWorkspace workspace)
		: base(theme)
	{
		_workspace = workspace;
		_scroll = new ScrollModel();
	}

	/// <summary>
	/// One row per done and undone step plus the opening row, so 3 done and 2 undone give 6 rows.
	/// </summary>
	private int Count => _workspace.History.Done.Count + _workspace.History.Undone.Count + 1;

	protected override void OnDraw(UiPainter painter)
	{
		painter.FillRect(Bounds, Theme.Panel, UiBlend.Alpha);
		painter.PushClip(Bounds);
		// The current state's row index equals Done.Count, so with 3 done steps row 3 is
		// highlighted.
		int at = _workspace.History.Done.Count;
		for (int i = 0; i < Count; i++)
		{
			UiRect row = new(
				Bounds.X,
				Bounds.Y + i * Theme.RowHeight - _scroll.Offset,
				Bounds.Width,
				Theme.RowHeight
			);
			// Skips rows wholly outside the panel; the clip trims partly visible ones.
			if (row.Bottom < Bounds.Y || row.Y > Bounds.Bottom)
			{
				continue;
			}

			// For undone rows, row at+1 reads Undone[^1], the last entry, and further rows read
			// earlier entries.
			string item = i == 0
				? _workspace.Mission is null ? "Opened" : _workspace.MissionName
				: i <= at
					? _workspace.History.Done[i - 1].Name
					: _workspace.History.Undone[^(i - at)].Name;
			if (i == at)
			{
				painter.FillRect(row, Theme.Selection, UiBlend.Alpha);
			}

			Bgra32 tint = i <= at ? Theme.Text : Theme.TextDisabled;
			EditorDraw.Icon(
				painter,
				Theme,
				i == 0 ? KitIcon.Updated : KitIcon.Save,
				new UiRect(row.X + Theme.Px(6f), row.Y, Theme.IconSize, row.Height),
				i <= at ? Theme.Icon : Theme.TextDisabled
			);
			EditorDraw.Label(
				painter,
				Theme,
				item,
				new UiRect(row.X + Theme.Px(28f), row.Y, row.Width - Theme.Px(34f), row.Height),
				tint,
				false
			);
		}
		painter.PopClip();
		_scroll.DrawVertical(painter, Theme, Bounds, IsPointerOver ? Root?.PointerPosition : null);
	}

	protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

	protected override void ArrangeContent(LayoutContext context, UiRect contentRect) =>
		_scroll.Measure(Count * Theme.RowHeight, contentRect.Height);

	protected internal override bool OnPointerDown(in PointerEvent e)
	{
		if (e.Button is not MouseButton.Left)
		{
			return false;
		}

		if (_scroll.TryGrab(Theme, Bounds, e.Position))
		{
			return true;
		}

		// Click a row to travel to that point.
		int row = Math.Clamp((int)((e.Position.Y - Bounds.Y + _scroll.Offset) / Theme.RowHeight), 0, Count - 1);
		// The clicked row is the target Done.Count: clicking row 1 with 3 done steps undoes twice,
		// and a false return from Undo stops the loop early.
		while (_workspace.History.Done.Count > row && _workspace.History.Undo())
		{
		}

		// At most one of these two loops does any work for a given click.
		while (_workspace.History.Done.Count < row && _workspace.History.Redo())
		{
		}

		return true;
	}

	protected internal override void OnPointerMove(in PointerEvent e) =>
		_scroll.FollowGrab(Theme, Bounds, e.Position);

	protected internal override void OnPointerUp(in PointerEvent e) => _scroll.ReleaseGrab();

	/// <summary>
	/// Each wheel notch scrolls three rows.
	/// </summary>
	protected internal override bool OnWheel(UiVec2 position, float notches, KeyModifiers modifiers) =>
		_scroll.Wheel(notches, Theme.RowHeight * 3f);
}
