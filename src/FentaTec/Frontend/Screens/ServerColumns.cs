using FentaTec.UI.Layout;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Where a <see cref="FindScreen"/> server row's five columns sit: the mode
/// badge, the name, the map, the head count, and the ping bar.
///
/// <para>The header bar is sized from the same place as its labels, so that
/// measuring the header and painting its labels cannot drift.</para>
/// </summary>
internal static class ServerColumns
{
	public const int Mode = 0, Name = 1, Map = 2, Players = 3, Ping = 4;

	/// <summary>The order the header bar paints its labels in.</summary>
	public static readonly int[] Across = [Name, Mode, Map, Players, Ping];

	/// <summary>The header's labels, indexed by the constants above.</summary>
	public static readonly string[] Headings = ["MODE", "NAME", "MAP", "PLAYERS", "PING"];

	/// <summary>The gap between two columns, and the strip's inset from either
	/// edge of its row.</summary>
	public const float Gap = 16f, PadLeft = 8f, PadRight = 16f;

	/// <summary>The star column at the row's left, drawn in every row and the
	/// header alike.</summary>
	public const float StarWidth = 32f;

	/// <summary>The map column's width: wider on wide rows.</summary>
	public static float MapWidth(bool wide) => wide ? 200f : 164f;

	/// <summary>A column's fixed width. The name column has none - it takes
	/// what the other columns leave behind.</summary>
	public static float Width(int column, bool wide) => column switch
	{
		Mode => ModeWidth,
		Map => MapWidth(wide),
		Players => PlayersWidth,
		Ping => PingWidth,
		_ => 0f
	};

	public const float ModeWidth = 96f;

	// Player count is short ("2/16" and the like), so we keep its column tight.
	public const float PlayersWidth = 130f;

	public const float PingWidth = 110f;

	/// <summary>Where the strip's parts sit, inside the row the strip is drawn
	/// in. One pass over all of them, so the header's labels and each row's
	/// cells come out at exactly the same x.</summary>
	public static ServerColumnPlaces Lay(LayoutContext context, UiRect bounds, bool wide)
	{
		float gap = context.Px(Gap);
		// The strip is inset from both of its row's edges.
		float padRight = context.Px(PadRight);
		// Columns are laid out right to left from the right inset, each a fixed width apart by one
		// gap, leaving the name whatever remains.
		float ping = bounds.Right - padRight;
		float playersRight = ping - context.Px(PingWidth);
		float playersLeft = playersRight - gap - context.Px(PlayersWidth);
		float map = context.Px(MapWidth(wide));
		float mapLeft = playersLeft - gap - map;
		float modeLeft = mapLeft - gap - context.Px(ModeWidth);
		float padLeft = context.Px(PadLeft);
		// The name starts after the left inset, the star column and a gap.
		float nameLeft = bounds.X + padLeft + context.Px(StarWidth) + gap;
		return new ServerColumnPlaces(Star: bounds.X + padLeft,
			Name: nameLeft, NameWidth: MathF.Max(0f, modeLeft - gap - nameLeft),
			Mode: modeLeft, Map: mapLeft, MapWidth: map,
			Players: playersLeft, Ping: playersRight, PingRight: ping);
	}
}
