using FentaTec.Engine.Titles;
using FentaTec.Game.Config;

namespace FentaTec.Game.World;

/// <summary>
/// Campaign progression: when a mission is finished and its <c>nextMissionID</c> has not already
/// been unlocked, it is recorded on the player profile. This is the single place unlocking is
/// decided, so the briefing's "is the next mission in the campaign" test asks it too rather than
/// comparing ids itself.
/// </summary>
public static class MissionProgression
{
    /// <summary>
    /// Unlocks <paramref name="nextMissionId"/> on <paramref name="profile"/> when the completed
    /// mission points at a strictly later, not-yet-reached campaign entry. Returns whether the
    /// profile changed.
    /// </summary>
    /// <param name="profile">The active profile, advanced in place.</param>
    /// <param name="missions">The mission catalogue (mission order is campaign order).</param>
    /// <param name="nextMissionId">The finished mission's next-mission id (may be
    /// <see cref="MissionDescriptor.NextMissionUndefined"/>; unknown ids also unlock nothing).</param>
    public static bool UnlockNext(PlayerProfile profile, IMissionCatalogue<MissionDescriptor> missions, int nextMissionId)
    {
        // The profile is changed in place, so a null profile would have nothing to advance.
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(missions);

        // A terminal mission unlocks nothing, and the catalogue is not walked.
        if (nextMissionId == MissionDescriptor.NextMissionUndefined)
            return false;

        // This becomes true once the walk passes the profile's current mission, which marks
        // everything after it as still ahead.
        var sawActive = false;
        foreach (MissionDescriptor mission in missions.InProgressionOrder())
        {
            // The named next mission sits later in the campaign than the record, so it is new:
            // advance, and only that changed anything.
            if (mission.Id == nextMissionId)
            {
                // If the next id appears before the active mission, or is the active mission
                // itself, it has already been reached. For order 1,2,3 with active 2: next 3
                // unlocks, while next 2 or 1 returns false.
                if (!sawActive)
                    return false; // not strictly after the record: already reached — unlocks nothing

                profile.ActiveMission = nextMissionId;
                return true;
            }

            // Reaching the recorded mission before the named next one shows the named mission is still ahead.
            if (mission.Id == profile.ActiveMission)
                sawActive = true;
        }

        // The id is not in the catalogue, or the active mission was never found before it, so the
        // profile stays unchanged.
        return false; // unknown id
    }

    /// <summary>The campaign standing of <paramref name="missionId"/> against the record.</summary>
    public static MissionCampaignStatus Status(
        IMissionCatalogue<MissionDescriptor> missions, int activeMissionId, int missionId)
    {
        // Both indexes start at -1, meaning not found.
        var activeIndex = -1;
        var index = 0;
        var candidateIndex = -1;
        foreach (MissionDescriptor mission in missions.InProgressionOrder())
        {
            if (mission.Id == activeMissionId)
                activeIndex = index;

            if (mission.Id == missionId)
                candidateIndex = index;

            index++;
        }

        // If the active id is not in the catalogue, the opening mission is treated as the active
        // one.
        if (activeIndex < 0)
            activeIndex = 0; // unreadable record: only the opening mission is open

        if (candidateIndex < 0)
            return MissionCampaignStatus.Locked;

        // With order 1,2,3 and active 2: mission 1 is Completed, 2 is Available and 3 is Locked;
        // an id missing from the catalogue is also Locked.
        if (candidateIndex < activeIndex)
            return MissionCampaignStatus.Completed;

        return candidateIndex == activeIndex
            ? MissionCampaignStatus.Available
            : MissionCampaignStatus.Locked;
    }
}
