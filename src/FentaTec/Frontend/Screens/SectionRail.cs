using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// The game's left navigation rail: a column of <see cref="Entry"/>
/// pills, with the current one highlighted.
///
/// <para>Each entry is a section, while <see cref="SectionTabs"/> sub-tabs
/// steer its panel.</para>
/// </summary>
internal sealed class SectionRail : Panel
{
	private const float EntryWidth = 72f, EntryHeight = 56f, EntryGap = 4f;
	private const float Top = 10f, Left = 4f;
	private readonly UiTheme _theme;
	private readonly List<Entry> _entries = new();

	public SectionRail(UiTheme theme) => _theme = theme;

	/// <summary>Append a section entry. <paramref name="current"/> marks the
	/// section being shown; <paramref name="go"/> is the callback run on
	/// activation.</summary>
	public void Add(KitIcon icon, string label, bool current, Action go)
	{
		var entry = new Entry(_theme, icon, label) { Current = current };
		entry.Activated += _ => go();
		_entries.Add(entry);
		AddChild(entry);
	}

	protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
	{
		foreach (Entry entry in _entries)
			entry.Measure(context, new UiVec2(context.Px(EntryWidth), context.Px(EntryHeight)));
		return available;
	}

	protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
	{
		// The entries stack from the top and shrink to share the panel's
		// height when they would not fit at full size.
		int count = Math.Max(1, _entries.Count);
		float gap = context.Px(EntryGap);
		float span = contentRect.Height - context.Px(Top);
		// Example: span 300, five entries, gap 4 gives (300 - 16) / 5 = 56.8, so full height 56 is
		// kept; with span 200 each entry shrinks to 36.8.
		float height = MathF.Min(context.Px(EntryHeight), (span - (count - 1) * gap) / count);

		float y = contentRect.Y + context.Px(Top);
		foreach (Entry entry in _entries)
		{
			entry.Arrange(new UiRect(contentRect.X + context.Px(Left), y, context.Px(EntryWidth), height));
			y += height + gap;
		}
	}

	protected override void OnDraw(UiPainter painter)
	{
		// Overdraw generously downwards: the arranged bounds track the
		// (possibly scaled) viewport, but never assume they do.
		float bottom = MathF.Max(Bounds.Bottom, painter.Context.Viewport.Y);
		// Filled from the origin rather than from Bounds, so any area left of or above the rail is
		// covered too.
		painter.FillRect(UiRect.FromEdges(0f, 0f, Bounds.Right, bottom),
			UiPalette.InkAt(0.94f), UiBlend.Alpha);
		// The panel's hairline right border.
		float line = painter.Context.Px(1f);
		painter.FillRect(new UiRect(Bounds.Right - line, Bounds.Y, line, Bounds.Height),
			UiPalette.White(0.12f), UiBlend.Alpha);
	}

	/// <summary>One rail entry: an icon over a caps label.</summary>
	private sealed class Entry : Control
	{
		private readonly KitIcon _icon;
		private readonly string _label;

		public Entry(UiTheme theme, KitIcon icon, string label) : base(theme)
		{
			_icon = icon;
			_label = label.ToUpperInvariant();
		}

		public bool Current { get; init; }

		protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

		protected override void OnDraw(UiPainter painter)
		{
			LayoutContext lc = painter.Context;
			float appear = Visual.Appear;
			// Focus and pointer hover both drive the same highlight, whichever is stronger.
			float feedback = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);

			if (Current)
			{
				painter.FillRect(Bounds, UiPalette.AccentAt(0.13f * appear), UiBlend.Alpha);
				// A bright cap on the entry's left edge.
				float cap = lc.Px(8f);
				painter.FillRect(new UiRect(Bounds.X, Bounds.Y + cap, lc.Px(3f),
					MathF.Max(0f, Bounds.Height - cap * 2f)), UiPalette.Fade(Theme.Accent, appear), UiBlend.Alpha);
			}
			else if (feedback > 0.001f)
			{
				painter.FillRect(Bounds, UiPalette.White(0.07f * feedback * appear), UiBlend.Alpha);
			}

			Bgra32 tint = Current ? Theme.Accent : Interpolate.Lerp(Theme.TextSecondary, Theme.TextBright, feedback);
			float iconSize = lc.Px(22f);
			float labelSize = lc.Px(12f);
			float lineH = labelSize * 0.75f;
			// The icon, a 5px gap and the label's cap height are stacked, then centred vertically
			// in the entry.
			float stackH = iconSize + lc.Px(5f) + lineH;
			float top = Bounds.Center.Y - stackH / 2f;
			var center = new UiVec2(Bounds.Center.X, top + iconSize / 2f);
			// Entries without an icon get a plain accent diamond instead.
			if (_icon == KitIcon.None)
				painter.FillDiamond(center, lc.Px(16f), UiPalette.Fade(Theme.Accent, appear));
			else
				KitIcons.Draw(painter, _icon, center, iconSize, UiPalette.Fade(tint, appear));

			float lw = UiPainter.MeasureLabel(Theme.Heading, _label, labelSize, 0.06f);
			var labelRect = new UiRect(Bounds.X, top + iconSize + lc.Px(5f), Bounds.Width, lineH);
			painter.DrawLabel(Theme.Heading, _label,
				new UiVec2(Bounds.Center.X - lw / 2f, UiRowStyle.CapsCenterY(Theme.Heading, labelSize, labelRect)), labelSize,
				UiPalette.Fade(Current ? Theme.Text : tint, appear), 0.06f);
		}
	}
}
