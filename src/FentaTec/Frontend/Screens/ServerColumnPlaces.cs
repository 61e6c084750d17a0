namespace FentaTec.Frontend.Screens;

/// <summary>
/// Where a server row's five columns sit: the star at the left, then the
/// name, the mode badge, the map, the head count, and the ping bar.
/// </summary>
internal readonly record struct ServerColumnPlaces(
	float Star, float Name, float NameWidth, float Mode, float Map, float MapWidth,
	float Players, float Ping, float PingRight);
