/*
 * Wires up the level-flow side of the title by mapping type names to task classes. These cover
 * containers, computer objectives, cutscenes and cameras, doors, lifts and other interactive
 * objects, lighting and weather effects, vehicles, multiplayer objectives and security cameras. It
 * also provides the computer, quirks, flock random, water, screen overlay, flow state, level
 * natives and cutscene shake services, and registers constants and script natives. Every native
 * registration that takes script functions gets the one Igi2ScriptFunctions instance fetched near
 * the end. No table data is loaded, so LoadTables does nothing.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Flow;
using FentaTec.Game.Igi2.Computer;
using FentaTec.Game.Igi2.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Multiplayer;
using FentaTec.Game.Igi2.Paths;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Vehicles;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2;

public sealed class Igi2FlowContentModule : IContentModule
{
    public string Name => "Level flow";

    public void Register(ContentRegistrationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Each string is the key a task type is looked up by, as ModelLODSettingsContainer is
        // looked up by name in the LOD module, so it must stay exactly as written even where it
        // differs from the class name.
        context.Types.Register<Igi2ContainerTask>("Container");
        context.Types.Register<Igi2ConditionalContainerTask>("ConditionalContainer");
        // LevelTaskTypes adds its shared types to the same registry.
        LevelTaskTypes.RegisterShared(context.Types);
        context.Types.Register<Igi2MissionScoreSettingsTask>("MissionScoreSettings");
        context.Types.Register<Igi2BuildingTask>("Building");
        context.Types.Register<Igi2LevelInfoTask>("LevelInfo");
        context.Types.Register<Igi2LightmapInfoTask>("LightmapInfo");
        context.Types.Register<Igi2AmbientAreaTask>("AmbientArea");
        context.Types.Register<Igi2RotateAttachmentTask>("RotateAttachment");
        context.Types.Register<Igi2SplineObjTask>("SplineObj");
        context.Types.Register<Igi2SplineObjWaypointTask>("SplineObjWaypoint");
        context.Types.Register<Igi2MineFieldTask>("MineField");
        context.Types.Register<Igi2SmokeTask>("Smoke");
        context.Types.Register<Igi2EditBoneObjTask>("EditBoneObj");
        context.Types.Register<Igi2DefineComputerObjectiveTask>("DefineComputerObjective");
        context.Types.Register<Igi2DefineComputerLimitTask>("DefineComputerLimit");
        context.Types.Register<Igi2ComputerPlanTask>("ComputerPlan");
        context.Types.Register<Igi2ComputerHilightTask>("ComputerHilight");
        Igi2Computer.RegisterConstants(context.Natives);
        context.Services.GetOrProvide(() => new Igi2Computer());
        context.Services.GetOrProvide(() => new Igi2Quirks());
        context.Types.Register<Igi2CutSceneTask>("CutScene");
        context.Types.Register<Igi2EditCameraTask>("EditCamera");
        context.Types.Register<Igi2LevelFlowTask>("LevelFlow");
        context.Types.Register<Igi2SequenceCommandTask>("SequenceCommand");
        context.Types.Register<Igi2SoundGeneratorTask>("SoundGenerator");
        context.Types.Register<Igi2SwitchTask>("Switch");
        context.Types.Register<Igi2DoorTask>("Door");
        context.Types.Register<Igi2LiftTask>("Lift");
        context.Types.Register<Igi2FloorTask>("Floor");
        context.Types.Register<Igi2ConveyorBeltTask>("ConveyorBelt");
        context.Types.Register<Igi2ExplodeObjectTask>("ExplodeObject");
        context.Types.Register<Igi2GeneratorTask>("Generator");
        context.Types.Register<Igi2RadioTask>("Radio");
        context.Types.Register<Igi2RotatingObjectTask>("RotatingObject");
        context.Types.Register<Igi2GenericTbaTask>("GenericTBA");
        context.Types.Register<Igi2TerminalTask>("Terminal");
        context.Types.Register<Igi2LadderTask>("Ladder");
        context.Types.Register<Igi2FenceTask>("Fence");
        context.Types.Register<Igi2WireTask>("Wire");
        context.Types.Register<Igi2CabinetTask>("Cabinet");
        context.Types.Register<Igi2AlarmControlTask>("AlarmControl");
        context.Types.Register<Igi2EditRigidObjTask>("EditRigidObj");
        // These three names do not follow the class names: the node and guide tasks are registered
        // under names ending in QTask and the path itself under SplinePathDynCubeObj.
        context.Types.Register<Igi2SplinePathNodeTask>("SplinePathNodeQTask");
        context.Types.Register<Igi2SplinePathTask>("SplinePathDynCubeObj");
        context.Types.Register<Igi2SplinePathGuideTask>("SplinePathGuideQTask");
        context.Types.Register<Igi2StatusMessageTask>("StatusMessage");
        context.Types.Register<Igi2AreaActivateTask>("AreaActivate");
        context.Types.Register<Igi2OverlayHolderTask>("OverlayHolder");
        context.Types.Register<Igi2AnimTask>("AnimTask");
        context.Types.Register<Igi2RainEffectTask>("RainEffect");
        context.Types.Register<Igi2DirlightTask>("Dirlight");
        context.Types.Register<Igi2DirlightKeyframeTask>("DirlightKeyframe");
        context.Types.Register<Igi2GlobalLightTask>("GlobalLight");
        context.Types.Register<Igi2GlobalLightKeyframeTask>("GlobalLightKeyframe");
        context.Types.Register<Igi2LensflareTask>("Lensflare");
        context.Types.Register<Igi2LensflareItemTask>("LensflareItem");
        context.Types.Register<Igi2BirdFlockTask>("BirdFlock");
        context.Types.Register<Igi2StationaryGunTask>("StationaryGun");
        context.Types.Register<Igi2AiStationaryGunHolderTask>("AIStationaryGunHolder");
        context.Services.GetOrProvide(() => new Igi2FlockRandom());
        context.Services.GetOrProvide(() => new Igi2Water());
        context.Types.Register<Igi2TrainTask>("Train");
        context.Types.Register<Igi2CarTask>("Car");
        context.Types.Register<Igi2CarAiTask>("CarAI");
        context.Services.GetOrProvide(() => new Igi2ScreenOverlay());
        Igi2ScreenOverlay.RegisterConstants(context.Natives);
        context.Types.Register<Igi2MissionTimerTask>("MissionTimer");
        context.Types.Register<Igi2NetworkMissionTask>("Network_Mission");
        context.Types.Register<Igi2NetworkObjectiveTask>("Network_Objective");
        context.Types.Register<Igi2SpawnAreaTask>("SpawnArea");
        context.Types.Register<Igi2SpawnPointTask>("SpawnPoint");
        context.Types.Register<Igi2C4BombAreaTask>("C4BombArea");
        // The security camera task is registered under the short name SCamera.
        context.Types.Register<Igi2SecurityCameraTask>("SCamera");
        // Igi2ScriptFunctions is requested with GetOrProvide here and in the AI module, which
        // later passes it to the human AI config loader; the natives registered below all receive
        // this one instance.
        var functions = context.Services.GetOrProvide(() => new Igi2ScriptFunctions());
        // Flow state and level natives are provided as services and register their natives in the
        // same call, each given the shared script functions.
        context.Services.GetOrProvide(() => new Igi2FlowState()).Register(context.Natives, functions);
        context.Services.GetOrProvide(() => new Igi2LevelNatives()).Register(context.Natives, functions);
        // The sequence command, spline guide, conveyor belt and sound generator natives are
        // registered through static methods on their task classes, so no service instance is kept
        // for them.
        Igi2SequenceCommandTask.Register(context.Natives, functions);
        Igi2SplinePathGuideTask.Register(context.Natives, functions);
        context.Services.GetOrProvide(() => new Igi2CutsceneShake());
        Igi2ConveyorBeltTask.Register(context.Natives, functions);
        Igi2SoundGeneratorTask.Register(context.Natives, functions);
    }

    /// <summary>
    /// Left empty: this module registers only types, natives and services, with no table to load.
    /// </summary>
    public void LoadTables(ContentLoadContext context)
    {
    }
}
