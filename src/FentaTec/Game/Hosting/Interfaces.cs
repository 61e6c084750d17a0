/*
 * Declares the hooks a mission host builds and runs a level through. IMissionSetup builds
 * interactions, cameras, navigation graphs, soldiers and vehicles, and IPlayerBringUp places and
 * equips the player. The tick, audio and impact interfaces drive the running mission. BuildCameras
 * returns the WorldTraceCast and ReadNavGraphs returns the graph dictionary that AnimateSoldiers
 * takes, so both must run before it.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Animation;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Hosting;

/// <summary>
/// Each constant's text equals its member name. Because these are const, the strings are copied
/// into any code that uses them, so changing one means rebuilding that code.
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

public interface IMissionTick
    {
        void Run(bool tick);

        void ResetReports();

        void ResetClimbs();

        /// <summary>
        /// Breaks the running cut-scene into the outro and settles the level state one step.
        /// </summary>
        void BreakIntoOutro();

        void AttachToLevelWalk(GameTask levelRoot);

        AreaPlayer AreaPlayerNow();
    }

public interface IMissionSetup
    {
        bool HasSoldiers { get; }

        /// <summary>
        /// placements may be left out, in which case null is passed; ReadNavGraphs takes the same
        /// optional argument.
        /// </summary>
        void BuildInteractions(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, IReadOnlyList<WorldPlacement>? placements = null);

        WorldTraceCast BuildCameras(LevelTask levelRoot, WorldScene scene, ObjectCollisionIndex solids, TerrainData terrain);

        /// <summary>
        /// The result is keyed by int and is the graphs argument AnimateSoldiers expects.
        /// </summary>
        Dictionary<int, GraphFile> ReadNavGraphs(LoadedMission loaded, LevelTask levelRoot, string gamePath, IReadOnlyList<WorldPlacement>? placements = null);

        /// <summary>
        /// Needs the WorldTraceCast from BuildCameras as worldTrace and the dictionary from
        /// ReadNavGraphs as graphs.
        /// </summary>
        void AnimateSoldiers(LevelTask levelRoot, WorldScene scene, WorldTraceCast worldTrace, Dictionary<int, GraphFile> graphs, AiDifficulty difficulty, string difficultySource);

        void BuildVehicles(LoadedMission loaded, LevelTask levelRoot, int id, WorldScene scene, ObjectCollisionIndex solids);
    }

public interface IMissionSoundHost
    {
        GameLoop Game { get; }

        IFentaTecLogger Logger { get; }

        bool IsRaining { get; }

        /// <summary>
        /// This is nullable, so users must cope with there being no sound output.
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

public interface IMissionImpacts
    {
        void Reset(int mistFrames);

        void ConnectSoldiers();

        void Tick();

        void SpawnPlayerImpacts();

        /// <summary>
        /// Takes the camera as a Func, so the implementation can ask for it at each use instead of
        /// holding one Camera3D fixed at registration.
        /// </summary>
        void Register(ConsoleSystem console, Func<Camera3D> eye, IFentaTecLogger logger);
    }

public interface IPlayerBringUp
    {
        WeaponTypeRegistry Weapons { get; }

        void Begin(LoadedMission loaded, LevelTask levelRoot, ObjectCollisionIndex solids, MissionStringResolver missionText);

        void ArmVehicles(LoadedMission loaded, LevelTask levelRoot);

        void Configure();

        /// <summary>Gives the player its first-person view rig; false where there is none to give.</summary>
        bool UseViewRig();

        /// <summary>
        /// Returns a bool and also reports carried through an out parameter, which the
        /// implementation must assign on every path, whatever it returns.
        /// </summary>
        bool CarryDeclaredLoadout(LevelTask levelRoot, out bool carried);

        /// <summary>
        /// deflected is nullable, so the signature allows passing no callback.
        /// </summary>
        void ConnectSoldiers(Action<Vector3d>? deflected);

        /// <summary>
        /// ground and opening are nullable, so a stand can be requested with no height field or no
        /// opening point. spawn is an out value that must be assigned on every path, even when
        /// false is returned.
        /// </summary>
        bool Stand(LevelTask levelRoot, IGroundHeightField? ground, ObjectCollisionIndex solids, Vector3d? opening, float openingYaw, out PlayerSpawnPoint spawn);
    }

public interface IGuardRoundHost
    {
        /// <summary>
        /// The in modifier makes hit read-only inside the method.
        /// </summary>
        void SpawnImpactBurst(in WorldRayHit hit);
    }

public interface IImpactEffectsHost
    {
        bool ImpactEffectsWanted { get; }

        bool BloodWanted { get; }
    }
