namespace FentaTec.Frontend.Screens;

/// <summary>
/// One row of the join browser - a server, a room being hosted, or the action
/// of creating one.
/// </summary>
internal sealed record ServerLine(string Name, string Kind, string ModeId, string Mode, string Map,
	int Players, int MaxPlayers, int? Ping, string? Region)
{
	/// <summary>The row has hit its <see cref="MaxPlayers"/> cap.</summary>
	public bool Full => Players >= MaxPlayers;

	/// <summary>How many of the ping column's bars <see cref="Ping"/> lights up;
	/// none when the ping is unknown.</summary>
	public int Bars => Ping switch { null => 0, < 60 => 4, < 100 => 3, < 150 => 2, _ => 1 };
}
