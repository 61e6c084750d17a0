using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>The moving accent line of a <see cref="SectionTabs"/> strip: it
/// rides under whichever sub-tab is current, sliding between one tab and the
/// next - and, when several strips share one, it keeps travelling across the
/// boundary.</summary>
public sealed class SectionUnderline
{
	/// <summary>The line's current rect - where it is now, which a shared
	/// underline keeps while the current tab changes to another strip's.</summary>
	public UiRect? Rect { get; set; }

	/// <summary>The strip that slides the line - the one built last.</summary>
	public object? Owner { get; set; }
}

/// <summary>
/// A panel's sub-tab strip: a flex row of <see cref="HeaderTab"/> pills with
/// their own underline turned off - the line rides on this strip instead.
///
/// <para>The underline is drawn in this strip's overlay and slides toward the
/// current tab each frame. Given a shared <see cref="SectionUnderline"/>, the
/// line starts from where the previous strip left it rather than appearing
/// out of nowhere.</para>
/// </summary>
internal sealed class SectionTabs : FlexPanel
{
	private readonly UiTheme _theme;
	private readonly SectionUnderline _shared;
	private HeaderTab? _current;
	private bool _placed;

	/// <summary>The springs chase the current tab's underline left edge and
	/// width.</summary>
	private readonly Spring _x = new(0f, 0.09f), _width = new(0f, 0.09f);

	public SectionTabs(UiTheme theme, SectionUnderline shared)
	{
		_theme = theme;
		_shared = shared;
		// The strip built last takes ownership, so only it drives and draws a shared line.
		_shared.Owner = this;
	}

	/// <summary>Add one sub-tab. <paramref name="current"/> marks the tab the
	/// underline sits under.</summary>
	public void AddTab(HeaderTab tab, bool current)
	{
		ArgumentNullException.ThrowIfNull(tab);
		tab.ShowsUnderline = false;
		tab.Selected = current;
		if (current)
			_current = tab;
		Add(tab, 0f);
	}

	protected override void OnUpdate(float elapsedSeconds)
	{
		base.OnUpdate(elapsedSeconds);

		// An owner with no current tab clears the shared rect, so the next strip starts fresh
		// instead of from a stale spot.
		if (_shared.Owner == this && _current is null)
			_shared.Rect = null;

		UiRect? target = Under();
		if (target is not { } rect)
			return;
		// On first placement the springs snap to where the shared line last was, or to a
		// zero-width line at the tab's centre that then grows outward.
		if (!_placed)
		{
			UiRect start = _shared.Rect ?? new UiRect(rect.X + rect.Width / 2f, rect.Y, 0f, rect.Height);
			_x.SnapTo(start.X);
			_width.SnapTo(start.Width);
			_placed = true;
		}

		_x.Target = rect.X;
		_width.Target = rect.Width;
		_x.Update(elapsedSeconds);
		_width.Update(elapsedSeconds);
		// Only the owner publishes its position, so strips not owning the line cannot overwrite
		// it.
		if (_shared.Owner == this)
			_shared.Rect = new UiRect(_x.Value, rect.Y, _width.Value, rect.Height);
	}

	protected override void OnDrawOverlay(UiPainter painter)
	{
		// Strips that do not own the shared line draw nothing, so it is painted once.
		if (!_placed || _shared.Owner != this || Under() is not { } underline)
			return;
		UiRect rect = new(_x.Value, underline.Y, _width.Value, underline.Height);
		painter.FillRect(rect, _theme.Accent, UiBlend.Alpha);
	}

	/// <summary>The current tab's underline rect, or null while there is no
	/// current tab or it has not been laid out yet.</summary>
	private UiRect? Under()
	{
		// An empty bounds means the tab is not laid out yet; no line is produced until it is.
		if (_current is not { Bounds.IsEmpty: false } tab || Context is not { } context)
			return null;
		// The same padded left edge the tab's label uses, so the line lines
		// up under the text.
		float pad = context.Px(tab.Padding.Left);
		float thickness = context.Px(2f);
		return new UiRect(tab.Bounds.X + pad, tab.Bounds.Bottom - thickness,
			MathF.Max(0f, tab.Bounds.Width - pad * 2f), thickness);
	}
}
