/*
 * Moves a profile along the mission chain and rates any mission against the active one, both by
 * position in the catalogue's progression order. A mission outside that order can never be
 * unlocked and always rates Locked.
 */
using GarnoVik.Engine.Titles;
using GarnoVik.Game.Config;

namespace GarnoVik.Game.World;

public static class MissionProgression
{
    public static bool UnlockNext(PlayerProfile profile, IMissionCatalogue<MissionDescriptor> missions, int nextMissionId)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(missions);
        // A next ID of -1 means there is no next mission.
        if (nextMissionId == -1)
            return false;
        bool unlock = false;
        foreach (MissionDescriptor candidate in missions.InProgressionOrder())
        {
            if (candidate.Id == nextMissionId)
            {
                // The next mission must come after the active one in the order. If it is reached
                // first, or is the active mission itself, nothing changes.
                if (!unlock)
                    return false;
                profile.ActiveMission = nextMissionId;
                return true;
            }
            if (candidate.Id == profile.ActiveMission)
                unlock = true;
        }
        return false;
    }

    public static MissionCampaignStatus Status(IMissionCatalogue<MissionDescriptor> missions, int activeMissionId, int missionId)
    {
        int activeIndex = -1, targetIndex = -1, position = 0;
        foreach (MissionDescriptor mission in missions.InProgressionOrder())
        {
            if (mission.Id == activeMissionId)
                activeIndex = position;
            if (mission.Id == missionId)
                targetIndex = position;
            position++;
        }
        // An active ID that is not in the order counts as the first mission. For chain 1,2,3 with
        // active 2: mission 1 is Completed, 2 is Available and 3 is Locked.
        if (activeIndex < 0)
            activeIndex = 0;
        if (targetIndex < 0)
            return MissionCampaignStatus.Locked;
        if (targetIndex < activeIndex)
            return MissionCampaignStatus.Completed;
        return targetIndex == activeIndex ? MissionCampaignStatus.Available : MissionCampaignStatus.Locked;
    }
}
