namespace FentaTec.Frontend;

/// <summary>What the catalogue shows for a mission.</summary>
/// <param name="Number">The menu number missions are addressed by.</param>
/// <param name="Campaign">
/// The chapter the mission belongs to, for the mission list to head its groups with - null where
/// the title has no chapters.
/// </param>
public sealed record MissionInfo(int Id, int Number, string Name, string Description,
	string BriefingSprite, string? Campaign = null);
