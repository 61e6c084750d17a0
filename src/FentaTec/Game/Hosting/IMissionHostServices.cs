/*
 * Combines the separate host interfaces a mission needs into one services interface. It also
 * defines the setup host, which supplies the logger, game loop, resources, difficulty, paths,
 * cutscene playback and key queries. Several members have default bodies, so a host writes only
 * the ones it needs.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Computer;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Hosting;

/// <summary>
/// Logger, Game, Resources, Scene, EndStage and StopCutsceneSounds are declared by more than one
/// base, and one public member with a matching signature serves all of them. The two PlayDefinition
/// methods differ in their position type, so an implementing host needs both.
/// </summary>
public interface IMissionHostServices
    : IMissionTickHost,
      IPlayerSetupHost,
      IPlayerHarmHost,
      IMissionSetupHost,
      IBlastEffectsHost,
      IMissionSoundHost,
      IImpactEffectsHost
{
    /// <summary>
    /// Does nothing unless the host overrides it.
    /// </summary>
    void LevelWasReset()
    {
    }
}

public interface IMissionSetupHost : IGuardRoundHost
{
    IFentaTecLogger Logger { get; }
    GameLoop Game { get; }
    ResourceRegistry Resources { get; }
    int ScriptDifficulty { get; }
    AiDifficulty Difficulty { get; }
    string DifficultySource { get; }
    string GamePath { get; }
    bool PlayCutscenes { get; }

    QvmValue? HostNative(string name, ScriptArguments arguments);

    void CutsceneSound(CutsceneSoundEvent sound);

    void EndStage(string what);

    void StopCutsceneSounds();

    bool IsKeyDown(FentaTec.Input.KeyCode key);

    /// <summary>
    /// Falls back to InlineWorkScheduler.Instance when the host gives no scheduler of its own.
    /// </summary>
    IWorkScheduler Work => InlineWorkScheduler.Instance;

    /// <summary>
    /// Profile 0 unless overridden.
    /// </summary>
    int ActiveProfileIndex => 0;

    /// <summary>
    /// An empty array by default, never null.
    /// </summary>
    IReadOnlyList<ModReference> PlayedMods => Array.Empty<ModReference>();

    /// <summary>
    /// RestartMission and SaveReadOntoLevel do nothing unless the host overrides them.
    /// </summary>
    void RestartMission()
    {
    }

    void SaveReadOntoLevel()
    {
    }
}
