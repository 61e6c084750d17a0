using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.Ai;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Computer;
using GarnoVik.Game.Config;
using GarnoVik.Game.Level;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.Weapons.Ballistics;
using GarnoVik.Game.World;
using GarnoVik.Input;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Hosting;

/// <summary>
/// Keys under which mission systems register with the level build; each value equals its constant's
/// name, so renaming one changes the key other code looks up.
/// </summary>
public static class MissionSystemNames
    {
        public const string Sounds = "Sounds";
        public const string Cutscenes = "Cutscenes";
        public const string Objectives = "Objectives";
        public const string TestCaptures = "TestCaptures";
        public const string Computer = "Computer";
        public const string Scene = "Scene";
        public const string Vehicles = "Vehicles";
        public const string SceneView = "SceneView";
        public const string Soldiers = "Soldiers";
        public const string Interactions = "Interactions";
        public const string InteractionsView = "InteractionsView";
        public const string Cameras = "Cameras";
        public const string CamerasView = "CamerasView";
        public const string NavGraphs = "NavGraphs";
        public const string LightBakes = "LightBakes";
        public const string NavigationAi = "NavigationAi";
        public const string AlarmsView = "AlarmsView";
        public const string LevelWalk = "LevelWalk";
        public const string Picture = "Picture";
        public const string Player = "Player";
        public const string Adornments = "Adornments";
        public const string Events = "Events";
    }

/// <summary>
/// Per-frame driver of a running mission.
/// </summary>
public interface IMissionTick
    {
        /// <summary>
        /// The flag separates a frame that advances simulation from one that only refreshes.
        /// </summary>
        void Run(bool tick);

        void ResetReports();

        void ResetClimbs();

        void AttachToLevelWalk(GameTask levelRoot);

        AreaPlayer AreaPlayerNow();
    }

/// <summary>
/// Services the tick borrows from its host; it reads state and calls back, never owning the host.
/// </summary>
public interface IMissionTickHost
    {
        bool PlayerMode { get; }

        void StopCutsceneSounds();

        /// <summary>
        /// Null when no free camera is in use.
        /// </summary>
        Vector3d? FreeCameraPosition { get; }

        WorldScene Scene { get; }

        void StepWeather();

        void SoundVehicles(CutsceneRuntime cutscenes);

        IGarnoVikLogger Logger { get; }

        InputState ViewInput { get; }

        bool FailedMenu { get; }

        bool ComputerOpen { get; }

        bool MissionComputer { get; }

        bool MapComputerEnabled { get; }

        (int Width, int Height) ComputerDisplay { get; }

        /// <summary>
        /// Takes the pending pointer input, so a second call in the same frame can see none.
        /// </summary>
        ComputerPointerInput TakeComputerInput();

        void ComputerChanged(bool open);

        bool TickTitlePlayer();

        bool BodyFollowAllowed { get; }

        void CheatWeaponsGranted();

        void PlayMineTrigger(Vector3d origin);

        void PresentPlayerImpacts();

        void StepWorldEffects();

        void StepScreen();

        void ApplyTestWrites();

        void FollowCorpse(Vector3d centre);

        InputState Input { get; }

        PlayerProfile InputProfile { get; }

        IGroundHeightField Ground { get; }

        bool IsInteractionViewActive { get; }

        void BeginInteractionView(Vector3d feet, float facing, WorldRayCast walls);

        void FollowInteractionView(Vector3d feet);

        void TickInteractionView();

        void ResetInteractionView();

        void CloseTick();
    }

/// <summary>
/// Builds mission systems in stages; later stages take the outputs of earlier ones, so call order
/// matters.
/// </summary>
public interface IMissionSetup
    {
        bool HasSoldiers { get; }

        /// <summary>
        /// Objectives are passed as a factory because cutscenes are built before objectives exist;
        /// the factory can return null until then.
        /// </summary>
        MissionStringResolver BuildCutscenes(LoadedMission loaded, LevelTask levelRoot, LevelUpdateWalker walker, Func<MissionObjectiveRuntime?> objectives);

        /// <summary>
        /// The callback hands out the new objectives while construction is still running.
        /// </summary>
        MissionObjectiveRuntime BuildObjectives(LevelTask levelRoot, MissionStringResolver missionText, Func<AreaPlayer> areaPlayer, Action<MissionObjectiveRuntime> made);

        /// <summary>
        /// Placements may be null; the parameter defaults to null.
        /// </summary>
        void BuildInteractions(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, IReadOnlyList<WorldPlacement>? placements = null);

        /// <summary>
        /// The returned trace feeds AnimateSoldiers, so cameras must be built first.
        /// </summary>
        WorldTraceCast BuildCameras(LevelTask levelRoot, WorldScene scene, ObjectCollisionIndex solids, TerrainData terrain);

        /// <summary>
        /// Keyed by an integer graph id; the result is passed on to AnimateSoldiers.
        /// </summary>
        Dictionary<int, GraphFile> ReadNavGraphs(LoadedMission loaded, LevelTask levelRoot, string gamePath, IReadOnlyList<WorldPlacement>? placements = null);

        void AnimateSoldiers(LevelTask levelRoot, WorldScene scene, WorldTraceCast worldTrace, Dictionary<int, GraphFile> graphs, AiDifficulty difficulty, string difficultySource);

        void BuildVehicles(LoadedMission loaded, LevelTask levelRoot, int id, WorldScene scene, ObjectCollisionIndex solids);
    }

/// <summary>
/// Inherits the impact burst callback so setup can hand the host to guard rounds.
/// </summary>
public interface IMissionSetupHost : IGuardRoundHost
    {
        IGarnoVikLogger Logger { get; }

        GameLoop Game { get; }

        ResourceRegistry Resources { get; }

        int ScriptDifficulty { get; }

        AiDifficulty Difficulty { get; }

        string DifficultySource { get; }

        string GamePath { get; }

        bool PlayCutscenes { get; }

        /// <summary>
        /// Resolves a host-provided script function; null means the name is not handled here.
        /// </summary>
        QvmValue? HostNative(string name, ScriptArguments arguments);

        void CutsceneSound(CutsceneSoundEvent sound);

        void EndStage(string what);

        void StopCutsceneSounds();

        bool IsKeyDown(KeyCode key);
    }

public interface IMissionSoundHost
    {
        GameLoop Game { get; }

        IGarnoVikLogger Logger { get; }

        bool IsRaining { get; }

        /// <summary>
        /// Null when no sound device is open.
        /// </summary>
        SoundSystem? SoundOutput { get; }
    }

public interface IMissionAudio
    {
        void OnDeviceOpened();

        void ResetForMission();

        void ForgetAmbience();

        void ForgetCameras();

        void ForgetSirens();
    }

public interface IMissionCries
    {
        void PlayPlayerImpacts();

        void PlayRicochet(Vector3d position);
    }

/// <summary>
/// Bullet impact effects for the mission.
/// </summary>
public interface IMissionImpacts
    {
        /// <summary>
        /// Mist frame count for the new mission.
        /// </summary>
        void Reset(int mistFrames);

        void ConnectSoldiers();

        void Tick();

        void SpawnPlayerImpacts();

        void Register(ConsoleSystem console, Func<Camera3D> eye, IGarnoVikLogger logger);
    }

public interface IPlayerSetupHost
    {
        IGarnoVikLogger Logger { get; }

        GameLoop Game { get; }

        VirtualFileSystem FileSystem { get; }

        ResourceRegistry Resources { get; }

        TerrainData? Terrain { get; }

        WorldScene Scene { get; }

        BoneAnimationSet ReadSharedAnimations();

        void EndStage(string what);

        void WeaponDropped(LoadedMission loaded, GunPickup pickup);

        void TerrainRowRead(int? row);
    }

/// <summary>
/// Brings the player into a mission; Begin comes before the steps that use the player, which stays
/// null until created.
/// </summary>
public interface IPlayerBringUp
    {
        WeaponTypeRegistry Weapons { get; }

        IHostedPlayer? Player { get; }

        void Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText);

        void ArmVehicles(LoadedMission loaded, LevelTask levelRoot);

        void Configure();

        void UseViewRig(BoneAnimationSet? animations);

        /// <summary>
        /// The return value and the out flag are separate results, so callers must check both.
        /// </summary>
        bool CarryDeclaredLoadout(LevelTask levelRoot, out bool carried);

        void ConnectSoldiers(Action<Vector3d>? deflected);

        /// <summary>
        /// Opening position is optional; when null the spawn is found from the level. Returns false
        /// when no spawn could be made.
        /// </summary>
        bool Stand(LevelTask levelRoot, IGroundHeightField? ground, ObjectCollisionIndex solids, Vector3d? opening, float openingYaw, out PlayerSpawnPoint spawn);
    }

public interface IGuardRoundHost
    {
        void SpawnImpactBurst(in WorldRayHit hit);
    }

public interface IBlastEffectsHost
    {
        IGarnoVikLogger Logger { get; }

        GameLoop Game { get; }

        /// <summary>
        /// Position is in world units, not metres.
        /// </summary>
        void PlayDefinition(string name, Vector3d positionInUnits, int priority);

        void GlassShatter(WorldPlacement placement, Vector3d atUnits);
    }

public interface IImpactEffectsHost
    {
        bool ImpactEffectsWanted { get; }

        bool BloodWanted { get; }
    }

public interface IPlayerHarmHost
    {
        IGarnoVikLogger Logger { get; }

        GameLoop Game { get; }

        /// <summary>
        /// A null position plays the definition without a location.
        /// </summary>
        void PlayDefinition(string name, Vector3d? positionInUnits = null, int priority = 0);

        void BeginDeathCamera(Vector3d position, float facing, WorldRayCast walls);
    }

public interface IHostedMission
    : IMissionGameplay
    {
        MissionState World { get; }

        IMissionTick Tick { get; }

        IMissionSetup Setup { get; }

        IMissionAudio Audio { get; }

        IMissionCries Sounds { get; }

        IMissionImpacts Impacts { get; }

        /// <summary>
        /// Returns a new setup object on each call rather than a shared one.
        /// </summary>
        IPlayerBringUp NewPlayerSetup();

        void AddMissionSystems(LevelSystems<MissionLevelBuild> systems);
    }
