/*
 * Nested adapters that give the cockpit computer, debug overlays, editor, global illumination,
 * inspector, lamp catalogue and mission layer each their own view of this host, with every member
 * reading the host's fields again on each call rather than keeping a copy. So when the host
 * replaces its scene, camera or mission, each view follows at once. Editor commands that switch
 * title, open, reload or close a mission only set request fields on the host. Other editor calls
 * act at once: spawning placements swaps in a new scene, mounting content reapplies overrides, and
 * rescanning reads the files again.
 */
using Concentus;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Iff;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.DevTools;
using FentaTec.Host.Editor;
using FentaTec.Host.Lighting;
using FentaTec.Host.Services;
using FentaTec.Host.Titles;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;
using FentaTec.Scripting.Vocabulary;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private readonly partial record struct ComputerSubjectView
    {
    }

    /// <summary>
    /// What the cockpit computer reads and says, with its files behind it.
    /// </summary>
    private sealed class HostComputerSaves(GameHost host) : Game.Computer.IComputerSaves
    {

        /// <summary>What to reload when the computer's dialog closes, if it asked for one at all.</summary>
        public int PendingLoad { get; set; }

        /// <summary>The slot a save picked its description for, to be written once the computer says goodbye.</summary>
        public int PendingSave { get; set; }

        /// <summary>
        /// With no mission save games the battery reads as empty rather than failing.
        /// </summary>
        public float BatteryLevel => host.MissionSaveGames?.BatteryLevel ?? 0f;

        public float BatteryAfterSave => host.MissionSaveGames?.BatteryAfterSave ?? 0f;

        /// <summary>
        /// Comparing with true makes a missing save-game source count as not allowed.
        /// </summary>
        public bool IsSaveAllowed => host.MissionSaveGames?.CanSave == true;
        public int QuickLoadSlot => 0;

        /// <summary>
        /// Slot list from the last refresh, kept so that a sweep over all slots reads the save
        /// games only once.
        /// </summary>
        private IReadOnlyList<TitleSaveSlot> _listed;

        /// <summary>
        /// Refreshes on slot 0 or when nothing is cached, so a sweep 0, 1, …, 9 reads the list once
        /// at 0 and the other nine reuse it. The first entry that is used and has a matching number
        /// wins; with no save-game source, every slot reports unused.
        /// </summary>
        public (bool Saved, string Info, string When) Slot(int slot)
        {
            // Cached because the computer asks for every slot on every frame it is open.
            if (slot == 0 || _listed is null)
                _listed = host.MissionSaveGames?.Slots ?? [];

            foreach (var s in _listed)
                if (s.Slot == slot && s.IsUsed)
                    return (true, "Mission time: " + s.Description, s.When);

            return (false, string.Empty, string.Empty);
        }

        public void BeginSave(int slot) { }

        /// <summary>
        /// Stored one higher so the default 0 can mean nothing is pending: saving to slot 3 leaves
        /// 4, and slot 0 leaves 1.
        /// </summary>
        public void FinishSave(int slot) => PendingSave = slot + 1;

        /// <summary>
        /// Same one-higher rule as saving, so slot 0 is still told apart from no load at all.
        /// </summary>
        public void Load(int slot) => PendingLoad = slot + 1;

        public void FreezeFire() { }

        /// <summary>
        /// Only raises a flag on the host; the computer is not torn down here.
        /// </summary>
        public void QuitComputer() => host._computerQuit = true;
    }

    /// <summary>One comrade we have heard, with the live stream their voice arrived on (none yet).</summary>
    private sealed class HeardVoice(IOpusDecoder decoder)
    {
        public IOpusDecoder Decoder { get; } = decoder;
        public LiveVoice Stream { get; set; }
        public AudioVoiceHandle Voice { get; set; }
        public int? HeardAt { get; set; }
    }

    /// <summary>
    /// Every member forwards straight to a host field or method at the moment it is read.
    /// </summary>
    private sealed class DebugOverlaysHost : IDebugOverlaysHost
    {
        private GameHost host;

        public DebugOverlaysHost(GameHost host)
        {
            this.host = host;
        }

        public IWorldPresenter World => host._world;

        public FreeCamera Camera => host._camera;

        public ITerrainPresenter Terrain => host._terrain;

        public ObjectCollisionIndex Solids => host._mission.Solids;

        public Game.Ai.ISoldierBodies Soldiers => host._soldiers;

        public bool PlayerMode => host._playerMode;

        public IMissionViewpoint Viewpoint => host.Viewpoint;

        public DebugOverlayRenderer Overlay => host._debugOverlay;

        public SunGizmo SunGizmo => host._sunGizmo;

        public ResourceOverrides Overrides => host._overrides;

        public ResourceRegistry Resources => host._resources;

        public int SafeWindowWidth => host.SafeWindowWidth;

        public int SafeWindowHeight => host.SafeWindowHeight;

        public string DescribeAimedLamp() => host._lamps.DescribeAimed();
    }

    /// <summary>
    /// What the editor is offered of the host. The script vocabulary is built once per title rather than
    /// anew for each compile.
    /// </summary>
    private sealed class EditorHostServices(GameHost host) : IEditorHost
    {
        /// <summary>
        /// Cached vocabulary and the title it was built for; the getter below rebuilds both
        /// together when the title moves on.
        /// </summary>
        private ScriptVocabulary _vocabulary;
        private Core.Titles.GameTitle _vocabularyTitle;

        public IGraphicsDevice Device => host._device;

        public InputState Input => host._window.Input;

        public IAudioDevice Audio => host._audioOut.Device;

        public float Width => host._window.Width;

        public float Height => host._window.Height;

        /// <summary>
        /// Recomputed on every read from the editor's UI scale setting and the current window
        /// height, so resizing takes effect without a signal.
        /// </summary>
        public float UiScale => FentaTec.Core.Graphics.UiScale.Desktop(EditorCVars.UiScale.Value, host._window.Height);

        public string ClipboardText
        {
            get => host._window.ClipboardText;
            set => host._window.ClipboardText = value;
        }

        /// <summary>
        /// Write-only: the editor can lock or free the cursor but not read its state back here.
        /// </summary>
        public bool CursorLocked
        {
            set => host._window.CursorLocked = value;
        }

        public GameTitle Title => host.ActiveTitle;

        /// <summary>
        /// Keeps only the titles that resolve to an installed binding, and builds a new array on
        /// each read.
        /// </summary>
        public IReadOnlyList<GameTitle> InstalledTitles
            => [.. host._titles.Titles.Where(t => host._titles.TryResolve(t, out TitleBinding binding) && binding.IsInstalled)];

        /// <summary>
        /// Records the wanted title and a copy of the commands; ToList detaches them from the
        /// caller's list, and no switch happens inside this call.
        /// </summary>
        public void SwitchTitle(string titleId, IReadOnlyList<string[]> editorCommands)
        {
            host._editorTitleWanted = titleId;
            host._editorAfterSwitch = editorCommands.ToList();
        }

        /// <summary>
        /// A fresh array in campaign order on each read.
        /// </summary>
        public IReadOnlyList<Game.World.MissionDescriptor> Missions => [.. host._missions.InCampaignOrder()];

        public Game.World.MissionDescriptor Mission => host._session.Mission;

        /// <summary>
        /// Falls back to the raw name when there is no menu string table or it has no entry.
        /// </summary>
        public string MissionName(Game.World.MissionDescriptor mission)
            => host._menuStrings?.Get(mission.Name) ?? mission.Name;

        public bool IsWarmingUp => host.IsWarmingUp;

        public VirtualFileSystem Files => host._fileSystem;

        public FreeCamera Camera => host._camera;

        public IGroundHeightField Ground => host._mission.Ground;

        /// <summary>
        /// Three answers: null when no model lookup exists yet, otherwise whether the lookup found
        /// the model.
        /// </summary>
        public bool? HasModel(string model)
        {
            var lookup = host._mission.Models;

            return lookup is null ? null : lookup(model) is not null;
        }

        /// <summary>
        /// Works in title units: multiplies by TitleUnitsPerMetre, casts straight down by the
        /// reach, and divides the hit height back. With scale s, a point at Z 10 m and reach 5 m
        /// casts from 10s to 5s; a hit at 7s returns 7. Empty collision or no hit gives null.
        /// </summary>
        public double? SurfaceBelow(Vector3d pointMetres, double reachMetres)
        {
            LevelCollision collision = host._mission.Collision;

            double scale = TitleUnitsPerMetre;
            Vector3d from = pointMetres * scale;
            Vector3d to = new(from.X, from.Y, from.Z - reachMetres * scale);

            return !collision.IsEmpty && collision.Cast(from, to, out WorldRayHit hit)
                ? hit.Position.Z / scale
                : null;
        }

        public ScriptVarRegistry ScriptVariables => host._loop.Variables;

        public IReadOnlyCollection<string> ScriptNames => host._loop.Natives.Names;

        /// <summary>
        /// Built on first use and then kept for the life of this object.
        /// </summary>
        private Game.World.MissionStringResolver _missionText;

        public string MissionText(string key)
        {
            // Built the first time it is asked for.
            _missionText ??= new(host._resources, new MenuStringTable(host._resources, "english"));

            // Null for a blank key, an unknown key or an empty string, so callers need only check
            // for null.
            return !string.IsNullOrWhiteSpace(key) && _missionText.TryGet(key, out string text) && text.Length > 0
                ? text
                : null;
        }

        public ScriptVocabulary Vocabulary
        {
            get
            {
                // object.Equals copes with the null title before the first build.
                if (_vocabulary is null || !Equals(_vocabularyTitle, host._titleRuntime.Title))
                {
                    _vocabulary = host._titleRuntime.CreateScriptVocabulary();
                    _vocabularyTitle = host._titleRuntime.Title;
                }

                return _vocabulary;
            }
        }

        /// <summary>
        /// Chains three steps: resolve the model's binding, ask its pack for the texture name in
        /// that material slot, then load the texture resource. Any step failing leaves data empty
        /// and returns false.
        /// </summary>
        public bool TryReadModelTexture(string model, int materialSlot, out ReadOnlyMemory<byte> data)
        {
            data = ReadOnlyMemory<byte>.Empty;

            WorldModelBinding binding = host._mission.Models?.Invoke(model);

            return binding is not null
                && binding.Pack.TryGetTextureName(binding.Instance, materialSlot, out string name)
                && host._resources.TryLoad(LoadedPack.TextureResourceName(name), out data);
        }

        public AnimationFilePreview PreviewAnimation(ReadOnlyMemory<byte> file)
        {
            // The bytes handed in are not a promise to be the file their magic says they are, so the throw
            // out of the format reader is answered here rather than left to unwind into the editor's panel.
            try
            {
                // Null as well when the mission has no animation reader.
                return host._mission.AnimationFiles?.Invoke(file);
            }
            catch (Exception e) when (e is ArgumentException or System.IO.InvalidDataException or IffFormatException or IlffFormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only ArgumentException is turned into null here; other exceptions from the animator
        /// factory still propagate.
        /// </summary>
        public IModelAnimator AnimateModel(MefModel model, string name = null)
        {
            try
            {
                return host._mission.Animators?.Invoke(model, name);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public IEditableTerrain Terrain => host._terrain?.Editable;

        /// <summary>
        /// A host with no editor view hands over the default view instead of failing.
        /// </summary>
        public Editor.EditorView View => host._editorView ?? default;

        public IWorldInspector Inspector => host._inspector;

        public IFentaTecLogger Logger => host._logger;

        /// <summary>
        /// Only records the wanted mission id; the mission is not opened inside this call.
        /// </summary>
        public void OpenMission(int id) => host._editorMissionWanted = id;

        public void CloseMission() => host._editorMissionCloseWanted = true;

        /// <summary>
        /// Runs at once against the current file system, resources and script natives.
        /// </summary>
        public void RescanMissions() => host._missions.Scan(host._fileSystem, host._resources, host._loop.Natives);

        public bool TryReadFile(string path, out ReadOnlyMemory<byte> data) => host._resources.TryLoad(path, out data);

        /// <summary>
        /// For example "DATA:\maps\a.bin" gives device DATA and inner path "maps/a.bin". With no
        /// colon, or one at index 0, the device is LOCAL and the inner path is what follows.
        /// </summary>
        public bool TryReadShippedFile(string path, out ReadOnlyMemory<byte> data)
        {
            data = default;

            // A device-qualified path is a game file as it sits on disk; anything else is within the
            // title's own tree.
            int colon = path.IndexOf(':', StringComparison.Ordinal);

            string device = colon > 0 ? path[..colon] : "LOCAL";
            string inner = path[(colon + 1)..].Replace('\\', '/').TrimStart('/');

            // The project's own copy first, so what the file reads is what its owner wrote rather than the
            // title's copy behind it.
            string overridden = Path.Combine(EditorProjects.DefaultFiles(host._titleRuntime.Title.Id), inner.Replace('/', Path.DirectorySeparatorChar));

            if (File.Exists(overridden)) { data = File.ReadAllBytes(overridden); return true; }

            // Fails when the device is unknown, the file won't open, or the stream comes back
            // null.
            if (!host._fileSystem.TryGetDevice(device, out IFileDevice fileDevice) || !fileDevice.TryOpenRead(inner, out Stream stream) || stream is null) return false;

            using (stream)
            using (MemoryStream readable = new())
            { stream.CopyTo(readable); data = readable.ToArray(); }

            return true;
        }

        public void MountContent(string id, string name, string root)
        {
            // The "(editor)" suffix marks layers mounted from here apart from others in the
            // override list.
            host._overrides.Mount(new OverrideLayer(id, $"{name} (editor)", root));
            host.ApplyOverrideChange(out _);
        }

        public void UnmountContent(string id)
        {
            // Overrides are reapplied only when something was actually unmounted, so unknown ids
            // cost nothing.
            if (host._overrides.Unmount(id, out _)) host.ApplyOverrideChange(out _);
        }

        public IReadOnlyList<Game.World.WorldPlacement> Placements => host._scene?.Placements ?? [];

        public void SetPlacementHidden(Game.World.PlacementKey owner, bool hidden)
            => host._editorVisibility.SetHidden(owner, hidden);

        public void SetPlacementIsolation(IReadOnlyCollection<Game.World.PlacementKey> owners)
            => host._editorVisibility.SetIsolated(owners);

        /// <summary>
        /// Copies every placement that shares the source key, since one key may cover several
        /// placements, and gives them one new LevelId. Returns null with no scene or no match,
        /// though a failed match still uses up an id.
        /// </summary>
        public Game.World.PlacementKey? SpawnPlacementCopy(Game.World.PlacementKey source)
        {
            Game.World.WorldScene scene = host._scene;
            if (scene is null) return null;

            // Ids count down from here and share the host counter with SpawnPlacement: a counter
            // at 0 gives -1001, then -1002, so the two never hand out the same id.
            const int OwnerBase = -1000;
            int owner = OwnerBase - (++host._editorSpawned);

            List<Game.World.WorldPlacement> copies = new();

            foreach (Game.World.WorldPlacement p in scene.Placements)
                if (Game.World.PlacementKey.Of(p) == source)
                    copies.Add(p with { LevelId = owner });

            if (copies.Count == 0) return null;

            // Installs a new scene holding the originals plus the copies.
            host._scene = scene.WithPlacements([.. scene.Placements, .. copies]);

            host._logger.Information("Editor", $"Drew a copy of {copies[0].Owner.Label}: {copies.Count} placement(s), {copies[0].Instance.Name}.");
            // The key pairs the first copy's owner with the new id, covering all copies made in
            // this call.
            return new Game.World.PlacementKey(copies[0].Owner, owner);
        }

        public Game.World.PlacementKey? SpawnPlacement(string model, Vector3d positionMetres, Matrix3f orientation)
        {
            Game.World.WorldScene scene = host._scene;
            LevelTask root = host._session.LevelRoot;

            // Needs a scene, a level root and a model the mission can bind; the counter is not
            // advanced when any is missing.
            if (scene is null || root is null || host._mission.Models?.Invoke(model) is not Game.World.WorldModelBinding binding)
                return null;

            const int OwnerBase = -1000;
            int owner = OwnerBase - (++host._editorSpawned);

            // Owned by the level root and labelled "editor:" plus the model name, to tell it apart
            // from placements the level made.
            Game.World.WorldPlacement placement = new(positionMetres, orientation, binding.Instance, binding.Pack, binding.Model,
                $"editor:{model}", root) { LevelId = owner };

            host._scene = scene.WithPlacements([.. scene.Placements, placement]);

            host._logger.Information("Editor", $"Drew {model}, which the level did not place.");
            return new Game.World.PlacementKey(root, owner);
        }

        public void SetPlacementPose(Game.World.PlacementKey owner, EditorPose pose) => host._editorMotion.SetPose(owner, pose);

        /// <summary>
        /// Asks for the current mission to be opened again, optionally straight into play, and does
        /// nothing when no mission is open.
        /// </summary>
        public void ReloadMission(bool play = false)
        {
            Game.World.MissionDescriptor mission = host._session.Mission;

            if (mission is null) return;

            host._editorMissionWanted = mission.Id;
            host._editorPlayWanted = play;
        }

        public void Close() => host._editorCloseWanted = true;
    }

    /// <summary>What the global illumination pass reads of the host: the scene, the sun, and the distance field
    /// built over it.</summary>
    private sealed class GlobalIlluminationHost(GameHost host) : IGlobalIlluminationHost
    {
        public WorldScene Scene => host._scene;

        public IWorldPresenter World => host._world;

        public DirectionalLightSettings? Sun => host._timeOfDay.Sun;

        public DirectionalLightSettings? EffectiveSun => host._timeOfDay.EffectiveSun;

        /// <summary>
        /// A menu backdrop preview counts as a level, so lighting still runs behind the menu.
        /// </summary>
        public bool HasLevel => host._session.Mission is not null || host._menuBackdrop.Preview is not null;

        /// <summary>
        /// Prefers the open mission's id and otherwise takes the backdrop's, which may itself be
        /// null.
        /// </summary>
        public int? CurrentMissionId => host._session.Mission is { } mission ? mission.Id : host._menuBackdrop.MissionId;

        public int FrameCount => host._loop.Clock.FrameCount;

        public DistanceFieldCache FieldCache => host._sdfCache;

        public DirectionalLightSettings CycleSun() => host._timeOfDay.CycleSun();

        public Vector3f SkyFillColour() => host._timeOfDay.SkyFillColour();

        public void UpdateBackdropProfile() => host.UpdateBackdropProfile();

        public void UpdateTerrainRaster() => host.UpdateTerrainRaster();

        public DistanceFieldBinding DescribeDistanceField(Vector3d eye) => host.DescribeDistanceField(eye);

        public IrradianceVolume ProbeField => host._baked.ProbeField;
    }

    /// <summary>What the inspector reads of a world it inspects but does not own.</summary>
    private sealed class InspectedWorld(GameHost host) : IInspectedWorld
    {
        public ITitlePlayer Player => host.TitlePlayer;

        /// <summary>
        /// Comparing with true makes a missing viewpoint count as not orbiting.
        /// </summary>
        public bool PlayerViewOrbits => host.Viewpoint?.OrbitsBody == true;

        public bool PlayerMode => host._playerMode;

        public bool PlayerDead => host._mission.IsPlayerDead;

        public FreeCamera Camera => host._camera;

        public WorldScene Scene => host._scene;

        public IWorldPresenter World => host._world;

        public ITerrainPresenter Terrain => host._terrain;

        public IGroundHeightField Ground => host._mission.Ground;

        public Game.Ai.ISoldierBodies Soldiers => host._soldiers;

        /// <summary>
        /// Null when the current mission does not offer inspection.
        /// </summary>
        public Game.World.IInspectableMission Mission => host._mission as Game.World.IInspectableMission;

        public Camera3D InspectorEye => host._inspectorEye;

        public float InspectorAspect => host._inspectorAspect;

        public float InspectorTangent => host._inspectorTangent;

        public int WindowWidth => host._window.Width;

        public int WindowHeight => host._window.Height;
    }

    /// <summary>What the lamp catalogue works from while it is open.</summary>
    private sealed class LevelLampsHost(GameHost host) : ILevelLampsHost
    {
        public Services.GlobalIllumination Gi => host._gi;

        public Camera3D Eye => host._inspectorEye;

        public ObjectCollisionIndex Solids => host._mission.Solids;

        public WorldRayCast EffectWalls => host._mission.EffectWalls;

        public FentaTec.Game.World.ShelterHeightField Shelter => host._shelterField;

        public TimeOfDayLighting TimeOfDay => host._timeOfDay;

        public Engine.Audio.SoundSystem Sounds => host._audioOut.Sounds;

        public bool HasScene => host._scene is not null;

        /// <summary>A sun direction given at launch pins the sun, and the lamps then keep off daylight.</summary>
        public bool SunPinned => host._options.SunDirection is not null;
    }

    /// <summary>What a mission cut's strategy layer needs of the host beneath it: the loop it runs on and whether the
    /// player is driving.</summary>
    private sealed partial class MissionHostServices : Game.Hosting.IMissionHostServices,
                                                Game.Hosting.IMissionTickHost,
                                                Game.Hosting.IPlayerSetupHost,
                                                Game.Hosting.IPlayerHarmHost,
                                                Game.Hosting.IMissionSetupHost,
                                                Game.Hosting.IGuardRoundHost,
                                                Game.Hosting.IBlastEffectsHost,
                                                Game.Hosting.IMissionSoundHost,
                                                Game.Hosting.IImpactEffectsHost
    {
        /// <summary>
        /// Holds the host for the mission layer; every member reads host state at the time of the
        /// call.
        /// </summary>
        private GameHost host;

        public MissionHostServices(GameHost host) => this.host = host;

        /// <summary>
        /// Returns without spawning when there is no particle renderer or the impact-particle
        /// setting is zero or below. An unknown or missing material table gives an empty name,
        /// which still picks a kind.
        /// </summary>
        public void SpawnImpactBurst(in WorldRayHit hit)
        {
            ImpactParticleRenderer particles = host._effects.Particles;
            if (particles is null) return;

            float count = CombatEffectCVars.ImpactParticles.Value;
            if (count <= 0f) return;

            string material = host._mission.Materials is { } materials
                && materials.TryGet(hit.Material, out GameMaterial found) ? found.Name : string.Empty;

            particles.SpawnBurst(hit.Position, hit.Normal, ImpactParticleRenderer.KindOf(material), count);
        }

        /// <summary>
        /// Set and read by the mission layer through this object; the host fields are not involved.
        /// </summary>
        public FrameLoopState State { get; set; }

        public bool PlayerMode => host._playerMode;

        /// <summary>
        /// Null when there is no free camera.
        /// </summary>
        public Vector3d? FreeCameraPosition => host._camera?.Position;

        public WorldScene Scene => host._scene;

        /// <summary>
        /// Does nothing without a storm; otherwise steps it around the host's stored storm eye
        /// position.
        /// </summary>
        public void StepWeather() => host._storm?.Tick(host._stormEyeMetres);

    }
}
