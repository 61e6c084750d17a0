namespace FentaTec.Engine.Titles;

/// <summary>
/// A campaign's name with its missions in story order.
/// </summary>
/// <param name="Name">The campaign's name.</param>
/// <param name="Missions">Its mission numbers, in order.</param>
public sealed record TitleCampaign(string Name, IReadOnlyList<int> Missions);
