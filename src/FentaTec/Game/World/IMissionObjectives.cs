using FentaTec.Game.Hosting;

namespace FentaTec.Game.World;

/// <summary>
/// A mission's objectives and status messages as the host shows them
/// (<see cref="MissionState.Progress"/>).
/// </summary>
public interface IMissionObjectives : IComputerObjectives, IMissionProgress
{
    /// <summary>The status message rows on screen now.</summary>
    IEnumerable<StatusMessageDisplay> DisplayedMessages { get; }

    /// <summary>Shows one fixed event message; false when it could not be shown.</summary>
    bool ShowTransientMessage(string text, float durationSeconds = 2f, string portrait = "");

    /// <summary>Removes the rows a cutscene put up.</summary>
    void ClearCutsceneMessages();
}
