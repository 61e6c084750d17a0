using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>A mission's cutscenes as the host follows them (<see cref="MissionState.Scenes"/>).</summary>
public interface IMissionCutscenes
{
    /// <summary>Whether a cutscene is playing.</summary>
    bool IsPlaying { get; }

    /// <summary>The cutscene task playing, or null when none is.</summary>
    GameTask? ActiveScene { get; }

    /// <summary>The ticks the playing cutscene has run; 0 when none is playing.</summary>
    int ActiveSceneTicks { get; }

    /// <summary>Whether the playing cutscene would accept a break this instant; false when none plays.</summary>
    bool CanBreak { get; }

    /// <summary>Asks the playing cutscene to break off, as skipping it does.</summary>
    void RequestBreak();
}
