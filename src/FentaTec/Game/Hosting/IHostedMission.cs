/*
 * Describes a mission that a host runs. It exposes its world state and separate interfaces for
 * tick, setup, audio, cries and impacts, along with prefetch, player bring-up and a hook that adds
 * its own level systems.
 */
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Hosting;

public interface IHostedMission : IMissionGameplay, ITitleGameplay
{
    MissionState World { get; }

    IMissionTick Tick { get; }
    IMissionSetup Setup { get; }
    IMissionAudio Audio { get; }
    IMissionCries Sounds { get; }
    IMissionImpacts Impacts { get; }

    void Prefetch();

    IPlayerBringUp NewPlayerSetup();

    void AddMissionSystems(LevelSystems<MissionLevelBuild> systems);

    /// <summary>
    /// True unless the mission overrides it.
    /// </summary>
    bool OwnsLevel => true;

    /// <summary>
    /// Null unless the mission supplies its own save games.
    /// </summary>
    ITitleSaveGames? SaveGames => null;
}
