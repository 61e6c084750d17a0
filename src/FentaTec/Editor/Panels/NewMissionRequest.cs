using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Game.World;

namespace FentaTec.Editor.Panels;

/// <summary>What the New Mission dialog produced. <see cref="Blank"/> true means a blank ground was
/// requested rather than a copy.</summary>
internal sealed record NewMissionRequest(
    MissionDescriptor From, string Name, int Id, bool JoinCampaign, MissionTarget Target)
{
    public bool Blank { get; init; }

    /// <summary>
    /// Consulted only when Blank is true; a copy request still carries a default value here.
    /// </summary>
    public BlankGround Ground { get; init; }

    /// <summary>
    /// Seed pairs with Ground for blank missions.
    /// </summary>
    public int Seed { get; init; }
}
