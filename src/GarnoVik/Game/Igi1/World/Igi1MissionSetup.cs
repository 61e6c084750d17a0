using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.IO;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Ai;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Game.Ai;
using GarnoVik.Game.DFX;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.World;
using System.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Scripting.Runtime;
using GarnoVik.Game.Menus;
using GarnoVik.Audio.Mixing;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// Builds a mission's world systems: interactions, cameras, soldiers,
/// vehicles and nav graphs.
/// </summary>
public sealed partial class Igi1MissionSetup : IMissionSetup
{
    private readonly MissionWorld world;
    private readonly Igi1PlayerHarm playerHarm;
    private readonly Igi1Blasts blasts;
    private readonly Igi1HumanSounds humanSounds;
    private readonly Igi1MissionAudio missionAudio;
    private readonly Igi1ImpactEffects impacts;
    private readonly IMissionSetupHost host;

    public Igi1MissionSetup(
        MissionWorld mission,
        Igi1PlayerHarm harm,
        Igi1Blasts blasts,
        Igi1HumanSounds sounds,
        Igi1MissionAudio audio,
        Igi1ImpactEffects impacts,
        IMissionSetupHost host)
    {
        this.world = mission;
        this.playerHarm = harm;
        this.blasts = blasts;
        this.humanSounds = sounds;
        this.missionAudio = audio;
        this.impacts = impacts;
        this.host = host;
    }

    /// <summary>Gets whether the mission spawned any soldiers.</summary>
    public bool HasSoldiers
    {
        get
        {
            // Only a null roster counts as no soldiers; an empty simulation that was built still
            // reports true.
            return this.world.Soldiers != null;
        }
    }

    /// <summary>The wheel radius of a carried cutscene model, or <c>0</c> when
    /// the model is not loaded.</summary>
    public static float CutsceneWheelRadius(LoadedMission mission, string name)
    {
        // Both a failed lookup and a null model give 0, so callers cannot tell a missing model
        // from a zero radius.
        if (!mission.TryGetModel(name, out MefModel? model) || model == null)
        {
            return 0;
        }

        return WorldScene.WheelRadius(model);
    }

    /// <summary>The coupling distance of a carried cutscene vehicle model, or
    /// <c>0</c> when the model is not loaded.</summary>
    public static float CutsceneModelLength(LoadedMission mission, string name)
    {
        // A missing or null model gives a coupling distance of 0 rather than throwing.
        if (!mission.TryGetModel(name, out MefModel? model) || model == null)
        {
            return 0;
        }

        return WorldScene.TrainCouplingDistance(model);
    }

    /// <summary>The coupling pivot fraction of a carried cutscene vehicle model,
    /// or <c>0</c> when the model is not loaded.</summary>
    public static float CutsceneModelPivot(LoadedMission mission, string name)
    {
        // A missing or null model gives a pivot fraction of 0 rather than throwing.
        if (!mission.TryGetModel(name, out MefModel? model) || model == null)
        {
            return 0;
        }

        return WorldScene.TrainCouplingPivotFraction(model);
    }

}
