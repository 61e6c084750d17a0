/*
 * Nested adapter classes that hand GameHost's private state and helpers to subsystems through
 * narrow interfaces: debug overlays, global illumination, the world inspector, level lamps,
 * mission services, mission outcome, time of day, title data lookup and world effects. Most
 * adapters keep a reference to the host and read its fields each time a member is called instead
 * of caching them, so callers always see the host's current mission, scene, camera and audio
 * objects. Several fields forwarded this way, such as the sound system, music, storm and particle
 * renderer, may be null, and the adapters usually skip the call in that case. InstalledTitles
 * wraps a title catalog rather than the host and decides whether a title's data folder can be
 * used.
 */
using System.Globalization;
using GarnoVik.Core.Numerics;
using System.Text.Json;
using GarnoVik.Audio;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Assets;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Cheats;
using GarnoVik.Engine.Events;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Movies;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Scripts;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Time;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.UI;
using GarnoVik.Game.Entities;
using GarnoVik.Input;
using GarnoVik.Platform;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation;
using GarnoVik.Host.Rendering;
using GarnoVik.Game.World;
using GarnoVik.Frontend;
using GarnoVik.Host.Titles;
using GarnoVik.Scripting.Runtime;
using GarnoVik.UI.Actions;
using GarnoVik.UI.Timeline;
using GarnoVik.Game;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Combat;
using GarnoVik.Game.Config;
using GarnoVik.Game.Gameplay;
using GarnoVik.Game.Player;
using GarnoVik.Game.Scripting;
using GarnoVik.Game.Session;
using GarnoVik.Game.Weapons;
using GarnoVik.Host.DevTools;
using GarnoVik.Host.Hud;
using GarnoVik.Host.Services;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.Boot;
using GarnoVik.Host.Menus;
using GarnoVik.Presentation.Hud;
using GarnoVik.Rendering.Textures;
using GarnoVik.Presentation.Text;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Rendering;
using GarnoVik.Shaders;
using System.Numerics;
using GarnoVik.Host.DevTools.Debug;
using GarnoVik.Host.Audio;

namespace GarnoVik.Host;

/// <summary>
/// Composition root for the GarnoVik.NET user shell: window lifecycle, retail data roots,
/// and interactive gameplay loop.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Sends named UI sounds to the host's sound system in the Ui category at priority 100; if no
    /// sound system exists yet, the call does nothing.
    /// </summary>
    private sealed class ShellSounds(GameHost host) : IUiSoundSink
    {
        public void Play(string name)
        {
            host._audioOut.Sounds?.Play(name, new VoiceParameters { Category = SoundCategory.Ui, Priority = 100 });
        }
    }

    /// <summary>
    /// Pairs a body position, in the Vector3d units it is given in, with the camera used to view
    /// it.
    /// </summary>
    private readonly record struct ComputerSubjectView(Vector3d BodyUnits, GarnoVik.Core.Graphics.Camera3D Camera);

    /// <summary>
    /// Read-only view for the debug overlay code; every property reads the host field again on each
    /// access, so swapping the mission or camera in the host is seen straight away.
    /// </summary>
    private sealed class DebugOverlaysHost : IDebugOverlaysHost
    {
        private GameHost host;
        public DebugOverlaysHost(GameHost host) { this.host = host; }
        public IWorldPresenter World => host._world;
        public GarnoVik.Presentation.Cameras.FreeCamera Camera => host._camera;
        public ITerrainPresenter Terrain => host._terrain;
        public GarnoVik.Game.World.ObjectCollisionIndex Solids => host._mission.Solids;
        public GarnoVik.Game.Ai.ISoldierBodies Soldiers => host._soldiers;
        public bool PlayerMode => host._playerMode;
        public GarnoVik.Presentation.IMissionViewpoint Viewpoint => host.Viewpoint;
        public DebugOverlayRenderer Overlay => host._debugOverlay;
        public GarnoVik.Presentation.Rendering.SunGizmo SunGizmo => host._sunGizmo;
        public ResourceOverrides Overrides => host._overrides;
        public ResourceRegistry Resources => host._resources;
        public int SafeWindowWidth => host.SafeWindowWidth;
        public int SafeWindowHeight => host.SafeWindowHeight;
        public string DescribeAimedLamp() => host._lamps.DescribeAimed();
    }

    /// <summary>
    /// Gives the global illumination service the scene, sun settings, distance field cache and
    /// probe field, and lets it trigger backdrop and terrain raster updates on the host.
    /// </summary>
    private sealed class GlobalIlluminationHost : IGlobalIlluminationHost
    {
        private GameHost host;
        public GlobalIlluminationHost(GameHost host) { this.host = host; }
        public GarnoVik.Game.World.WorldScene Scene => host._scene;
        public IWorldPresenter World => host._world;
        public GarnoVik.Game.World.DirectionalLightSettings? Sun => host._timeOfDay.Sun;
        public GarnoVik.Game.World.DirectionalLightSettings? EffectiveSun => host._timeOfDay.EffectiveSun;
        /// <summary>
        /// A level counts as present when a mission is running or the menu backdrop has a preview
        /// loaded, so lighting also works behind menus.
        /// </summary>
        public bool HasLevel => host._session.Mission != null || host._menuBackdrop.Preview != null;
        /// <summary>
        /// The running mission's id wins; the backdrop's id is used only when no mission is loaded,
        /// and the result is null when neither gives one.
        /// </summary>
        public int? CurrentMissionId => host._session.Mission?.Id ?? host._menuBackdrop.MissionId;
        public int FrameCount => host._loop.Clock.FrameCount;
        public GarnoVik.Host.Lighting.DistanceFieldCache FieldCache => host._sdfCache;
        public GarnoVik.Game.World.DirectionalLightSettings CycleSun() => host._timeOfDay.CycleSun();
        public Vector3f SkyFillColour() => host._timeOfDay.SkyFillColour();
        public void UpdateBackdropProfile() => host.UpdateBackdropProfile();
        public void UpdateTerrainRaster() => host.UpdateTerrainRaster();
        public GarnoVik.Rendering.DistanceFieldBinding DescribeDistanceField(Vector3d eye) => host.DescribeDistanceField(eye);
        public GarnoVik.Core.Graphics.IrradianceVolume ProbeField => host._baked.ProbeField;
    }

    /// <summary>
    /// Read-only snapshot source for the world inspector, including the inspector camera's eye,
    /// aspect and tangent, which are stored on the host.
    /// </summary>
    private sealed class InspectedWorld : GarnoVik.Host.DevTools.IInspectedWorld
    {
        private GameHost host;
        public InspectedWorld(GameHost host) { this.host = host; }
        public GarnoVik.Game.Player.IHostedPlayer? Player => host.HostedPlayer;
        public bool PlayerMode => host._playerMode;
        public bool PlayerDead => host._mission.IsPlayerDead;
        public GarnoVik.Presentation.Cameras.FreeCamera Camera => host._camera;
        public GarnoVik.Game.World.WorldScene? Scene => host._scene;
        public IWorldPresenter World => host._world;
        public ITerrainPresenter Terrain => host._terrain;
        public GarnoVik.Game.World.IGroundHeightField Ground => host._mission.Ground;
        public GarnoVik.Game.Ai.ISoldierBodies Soldiers => host._soldiers;
        public GarnoVik.Game.World.IInspectableMission? Mission => host._mission;
        public GarnoVik.Core.Graphics.Camera3D? InspectorEye => host._inspectorEye;
        public float InspectorAspect => host._inspectorAspect;
        public float InspectorTangent => host._inspectorTangent;
        public int WindowWidth => host._window.Width;
        public int WindowHeight => host._window.Height;
    }

    /// <summary>
    /// Supplies lamp handling with the lighting, collision, shelter and sound objects it needs;
    /// Solids and Shelter may be null, and HasScene reports whether a scene is loaded.
    /// </summary>
    private sealed class LevelLampsHost : GarnoVik.Host.Services.ILevelLampsHost
    {
        private GameHost host;
        public LevelLampsHost(GameHost host) { this.host = host; }
        public GarnoVik.Host.Services.GlobalIllumination Gi => host._gi;
        public GarnoVik.Core.Graphics.Camera3D? Eye => host._inspectorEye;
        public GarnoVik.Game.World.ObjectCollisionIndex? Solids => host._mission.Solids;
        public GarnoVik.Game.World.WorldRayCast EffectWalls => host._mission.EffectWalls;
        public GarnoVik.Game.World.ShelterHeightField? Shelter => host._shelterField;
        public GarnoVik.Host.Services.TimeOfDayLighting TimeOfDay => host._timeOfDay;
        public SoundSystem? Sounds => host._audioOut.Sounds;
        public bool HasScene => host._scene != null;
    }

    /// <summary>
    /// Main bridge from mission gameplay back to the host: audio, effects, camera viewpoints,
    /// input, the computer screen, difficulty and script natives all pass through here.
    /// </summary>
    private sealed class MissionHostServices : GarnoVik.Game.Hosting.IMissionHostServices
    {
        private GameHost host;
        public MissionHostServices(GameHost h) { host = h; }

        /// <summary>
        /// Spawns impact particles when a particle renderer exists and the ImpactParticles setting
        /// is above zero; the surface name comes from the mission's material table.
        /// </summary>
        public void SpawnImpactBurst(in GarnoVik.Game.World.WorldRayHit worldHit)
        {
            GarnoVik.Presentation.Rendering.ImpactParticleRenderer pr = host._effects.Particles;
            if (pr == null) return;
            float count = GarnoVik.Rendering.CombatEffectCVars.ImpactParticles.Value;
            // Written as a negated comparison so a NaN setting is rejected along with zero and
            // negative values.
            if (!(count > 0f)) return;
            string surfaceName = string.Empty;
            if (host._mission.Materials is { } mats
                && mats.TryGet(worldHit.Material, out GarnoVik.Game.World.GameMaterial m))
                surfaceName = m.Name;
            pr.SpawnBurst(worldHit.Position, worldHit.Normal,
                GarnoVik.Presentation.Rendering.ImpactParticleRenderer.KindOf(surfaceName), count);
        }
        /// <summary>
        /// Loop state set by the caller; CloseTick hands it to the outcome logic, so it must be
        /// current before CloseTick runs.
        /// </summary>
        public FrameLoopState State { get; set; }
        public bool PlayerMode => host._playerMode;
        public GarnoVik.Core.Numerics.Vector3d? FreeCameraPosition => host._camera?.Position;
        public GarnoVik.Game.World.WorldScene? Scene => host._scene;

        /// <summary>
        /// Ticks the storm with the host's stored storm eye position, if a storm exists.
        /// </summary>
        public void StepWeather() => host._storm?.Tick(host._stormEyeMetres);
        public void SoundVehicles(GarnoVik.Game.World.CutsceneRuntime cutscenes)
        {
            SoundSystem? sounds = host._audioOut.Sounds;
            if (sounds == null) return;
            // Created lazily the first time a sound system is present, with a fixed seed so its
            // random choices repeat from run to run.
            host._vehicleSounds ??= new VehicleSoundPlayer(sounds, new Random(0x49474931));
            // Feeds cutscene vehicle sources together with rotating-object sources (an empty array
            // when the mission has none), plus gun sounds, and the listener position scaled by
            // TitleUnitsPerMetre.
            host._vehicleSounds.Tick(
                cutscenes.VehicleSoundSources().Concat(
                    host._mission.RotatingObjects?.SoundSources()
                    ?? System.Array.Empty<GarnoVik.Game.World.VehicleSoundSource>()),
                cutscenes.VehicleGunSounds(),
                host._audioOut.Device.Listener.Position * TitleUnitsPerMetre);
        }

        public IGarnoVikLogger Logger => host._logger;
        public InputState ViewInput => host.ViewInput;
        public bool FailedMenu => host._session.FailedMenu;
        public bool ComputerOpen => host._computerOpen;
        public bool MissionComputer => host.UsesMissionComputer;
        public bool MapComputerEnabled => host.MapComputerAvailable();
        public (int Width, int Height) ComputerDisplay => host.ComputerDisplaySize;
        public GarnoVik.Game.Computer.ComputerPointerInput TakeComputerInput() => host.TakeComputerInput();
        public void ComputerChanged(bool open) => host.MissionComputerChanged(open);
        public bool TickTitlePlayer() => host.TickTitlePlayer();

        public void CheatWeaponsGranted() => host.ShowCheatWeapons();
        public void PlayMineTrigger(Vector3d origin)
            => host._audioOut.Sounds?.PlayDefinition("proxy_arm", origin, priority: 180);

        public void PresentPlayerImpacts() => host.PresentPlayerImpacts();
        public void StepWorldEffects() => host.StepWorldEffects();

        public void StepScreen() => host._hud?.Tick();

        public void ApplyTestWrites()
        {
            // Each stored test value is parsed as an invariant-culture double and truncated to an
            // integer, so "3.7" writes 3 and "-2.5" writes -2; text that does not parse throws,
            // and the bool from TryWrite is ignored.
            foreach ((string variable, string text) in host._testOutroTickWrites)
                host._loop.Variables.TryWrite(variable,
                    Scripting.Runtime.QvmValue.FromInt32((int)double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)));
        }

        public void FollowCorpse(Vector3d centre) => host.Viewpoint?.FollowDeathView(centre);
        public InputState Input => host._window.Input;
        public PlayerProfile? InputProfile => host._configuration.Active;
        public GarnoVik.Game.World.IGroundHeightField Ground => host._mission.Ground;
        public bool IsInteractionViewActive => host.Viewpoint?.IsInteractionViewActive
            ?? false;
        public void BeginInteractionView(Vector3d feet, float facing, WorldRayCast walls)
            => host.Viewpoint?.BeginInteractionView(feet, facing, walls);

        public void FollowInteractionView(Vector3d feet)
            => host.Viewpoint?.FollowInteractionView(feet);

        public void TickInteractionView()
            => host.Viewpoint?.TickInteractionView();

        public void ResetInteractionView()
            => host.Viewpoint?.ResetInteractionView();

        /// <summary>
        /// Body following is allowed only in player mode with no failure menu, no open computer, no
        /// active entry camera and no showcase shown over the menu.
        /// </summary>
        public bool BodyFollowAllowed => host._playerMode && !host._session.FailedMenu
            && !host._computerOpen && !host._entry.IsCameraActive
            && !host._menuFlow.OverShowcase;

        public void CloseTick() => host._outcome.Settle(State);

        public GameLoop Game => host._loop;
        public VirtualFileSystem FileSystem => host._fileSystem;
        public ResourceRegistry Resources => host._resources;
        public GarnoVik.Game.World.TerrainData Terrain => host._mission.Terrain;

        /// <summary>
        /// The host must read the shared animations first, because the returned set is the field
        /// that this call fills.
        /// </summary>
        public BoneAnimationSet ReadSharedAnimations()
        {
            host.ReadSharedAnimations();
            return host._playerBodyAnimations;
        }

        public void EndStage(string what) => host.EndStage(what);
        public void WeaponDropped(LoadedMission loaded, GunPickup pickup)
            => host._gunPickupRenderer?.Add(loaded, pickup);
        /// <summary>
        /// Stores the terrain material row on the mission; null clears it.
        /// </summary>
        public void TerrainRowRead(int? row) => host._mission.TerrainMaterialRow = row;

        public SoundSystem? SoundOutput => host._audioOut.Sounds;

        public void PlayDefinition(string name, Vector3d? positionInUnits = null, int priority = 0)
            => host._audioOut.Sounds?.PlayDefinition(name, positionInUnits, priority: priority);

        public void BeginDeathCamera(Vector3d position, float facing, WorldRayCast walls)
            => host.Viewpoint?.BeginDeathView(position, facing, walls);

        /// <summary>
        /// An explicit difficulty option wins, then the active profile's difficulty, then 1; for
        /// example, no option and a profile at 2 gives 2.
        /// </summary>
        public int ScriptDifficulty => (int?)host._options.Difficulty ?? host._configuration.Active?.Difficulty ?? 1;
        public AiDifficulty Difficulty => host.EffectiveDifficulty();
        public string DifficultySource => host.DifficultySource;
        public string GamePath => host._gamePath;
        public bool PlayCutscenes => host._options.PlayCutscenes;

        /// <summary>
        /// Handles exactly two native names, setting the music's Enabled flag when music exists;
        /// both return 1 even if there is no music object, and any other name returns null.
        /// </summary>
        public QvmValue? HostNative(string name, ScriptArguments arguments)
        {
            if (name == "Game_EnableMusic")
            {
                if (host._audioOut.Music != null) host._audioOut.Music.Enabled = true;
                return QvmValue.FromInt32(1);
            }
            if (name == "Game_DisableMusic")
            {
                if (host._audioOut.Music != null) host._audioOut.Music.Enabled = false;
                return QvmValue.FromInt32(1);
            }
            return null;
        }

        public void CutsceneSound(GarnoVik.Game.World.CutsceneSoundEvent sound)
            => host._cutsceneSounds.Set(sound);

        public void StopCutsceneSounds() => host._cutsceneSounds.StopAll();

        /// <summary>
        /// Only rain is checked here; snow is not counted.
        /// </summary>
        public bool IsRaining => host._rain?.IsWeatherEnabled == true;

        public bool ImpactEffectsWanted => GarnoVik.Rendering.CombatEffectCVars.ImpactEffects.Value;
        /// <summary>
        /// Blood defaults to on when no profile is active.
        /// </summary>
        public bool BloodWanted => host._configuration.Active?.BloodEnabled ?? true;
        public bool IsKeyDown(KeyCode key) => host._window.Input.Keyboard.IsDown(key);
        /// <summary>
        /// Overload with a required position; it forwards to the sound system the same way as the
        /// optional form above.
        /// </summary>
        public void PlayDefinition(string name, Vector3d positionInUnits, int priority)
            => host._audioOut.Sounds?.PlayDefinition(name, positionInUnits, priority: priority);

        public void GlassShatter(WorldPlacement placement, Vector3d atUnits)
            => host._effects.Particles?.SpawnGlassShatter(placement, atUnits);

        /// <summary>
        /// Explicit implementation for the guard round interface, delegating to the public method
        /// so both paths share one code path.
        /// </summary>
        void GarnoVik.Game.Hosting.IGuardRoundHost.SpawnImpactBurst(in GarnoVik.Game.World.WorldRayHit hit)
            => SpawnImpactBurst(in hit);
    }

    /// <summary>
    /// Gives the mission outcome logic the objectives, cutscenes, menus, profile, catalogue and
    /// host actions it needs to end or restart a mission.
    /// </summary>
    private sealed class MissionOutcomeHost : IMissionOutcomeHost
    {
        private GameHost host;
        public MissionOutcomeHost(GameHost host) { this.host = host; }
        public MissionObjectiveRuntime Objectives => host._mission.Objectives;
        public CutsceneRuntime Cutscenes => host._mission.Cutscenes;
        public ITitlePlayer TitlePlayer => host.TitlePlayer;
        public MenuFlow Menu => host._menuFlow;
        public IGameWindow Window => host._window;
        public PlayerProfile ActiveProfile => host._configuration.Active;
        public IMissionCatalogue<MissionDescriptor> Missions => host._missions;
        /// <summary>
        /// Looks up GameEvents among the active title's services; null when no title is loaded or
        /// none is registered.
        /// </summary>
        public GameEvents? Events => host._title?.Services.TryGet<GameEvents>(out GameEvents? ev) == true ? ev : null;

        /// <summary>
        /// Closes the mission computer in three steps: clears the host flag, resets the computer
        /// flight and tells the player it is closed, so host state and player state stay in step.
        /// </summary>
        public void CloseComputer()
        {
            host._computerOpen = false;
            host._computerFlight.Reset();
            host.HostedPlayer?.SetMapComputerOpen(false);
        }

        public void HoldPlayerStill() => host.HostedPlayer?.HoldStill();
        /// <summary>
        /// Writes the host configuration to storage, passing the host logger along.
        /// </summary>
        public void SaveConfiguration() => HostConfiguration.Save(host._configuration, host._logger);
        public void StartMission(int id) => host.StartMission(id);
        public void ReleasePlayedMission() => host.ReleasePlayedMission();
    }

    private sealed class TimeOfDayHost : GarnoVik.Host.Services.ITimeOfDayHost
    {
        private GameHost host;
        public TimeOfDayHost(GameHost host) { this.host = host; }
        /// <summary>
        /// Weather counts as falling when either rain or snow is present and enabled.
        /// </summary>
        public bool WeatherFalls => host._rain?.IsWeatherEnabled == true || host._snow?.IsWeatherEnabled == true;
        public int Milliseconds => host._loop.TimeSource.Milliseconds;
    }

    /// <summary>
    /// Finds a title's data folder through the catalog and accepts it only when the path is not
    /// blank, the folder exists and the title's signature file is inside it.
    /// </summary>
    private sealed class InstalledTitles(GarnoVik.Host.Titles.ITitleCatalog titles) : ITitleDataLocator
    {
        public bool TryGetDataRoot(GarnoVik.Core.Titles.GameTitle title, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string dataRoot)
        {
            // On a failed lookup dataRoot is set to null, while the check below returns false; on
            // a found binding that fails the checks, the path is still returned together with
            // false.
            dataRoot = titles.TryResolve(title, out GarnoVik.Host.Titles.TitleBinding binding)
                ? binding.DataRoot
                : null!;
            return !string.IsNullOrWhiteSpace(dataRoot) && Directory.Exists(dataRoot)
                && File.Exists(Path.Combine(dataRoot, title.SignatureFile));
        }
    }

    /// <summary>
    /// Exposes the hosted gameplay to world effects and lets them reset its impact state.
    /// </summary>
    private sealed class WorldEffectsHost : IWorldEffectsHost
    {
        private GameHost host;
        public WorldEffectsHost(GameHost host) { this.host = host; }
        public IMissionGameplay Gameplay => host._hosted;
        /// <summary>
        /// Passes the given number of mist frames to the hosted impact reset.
        /// </summary>
        public void ResetTitleImpacts(int mistFrames) => host._hosted.Impacts.Reset(mistFrames);
    }
}
