namespace FentaTec.Core.Content;

/// <summary>
///     One campaign a submod contributes to a title's campaign list.
///     <para>
///         A campaign is a name and an ordered list of mission ids.
///     </para>
/// </summary>
public sealed record ModCampaign(string Name, IReadOnlyList<int> Missions);
