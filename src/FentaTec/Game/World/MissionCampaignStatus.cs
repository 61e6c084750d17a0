/*
 * Campaign states of a mission: locked, available or completed.
 */
namespace FentaTec.Game.World;

public enum MissionCampaignStatus
{
    Locked,
    Available,
    Completed
}
