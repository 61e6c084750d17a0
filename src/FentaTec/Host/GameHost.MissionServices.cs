/*
 * Nested adapter classes let mission, audio, party, weather, title-lookup and world-effect code
 * reach the GameHost's private state through narrow interfaces. Most members forward straight to
 * host fields, and optional subsystems (viewpoint, sound output, music, party, rain) are reached
 * with null-conditionals, so a missing one turns a call into a no-op or a default value.
 * MapMeshWriter differs: its Texture calls write PNGs at once, its Corner calls buffer vertex
 * floats in memory, and Finish writes the JSON index and binary vertex file, so Finish must come
 * after every other call. InstalledTitles checks a title's data folder on disk before reporting
 * it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Core.Titles;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Events;
using FentaTec.Engine.Titles;
using FentaTec.Frontend;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;
using FentaTec.Host.Audio;
using FentaTec.Host.Configuration;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Host.Titles;
using FentaTec.Game.Multiplayer.Modes;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private sealed partial class MissionHostServices : IMissionHostServices, IMissionTickHost, IPlayerSetupHost, IPlayerHarmHost,
        IMissionSetupHost, IGuardRoundHost, IBlastEffectsHost, IMissionSoundHost, IImpactEffectsHost
    {
        public void SoundVehicles(IEnumerable<VehicleSoundSource> engines, IEnumerable<VehicleGunSound> guns)
        {
            // Without a sound output nothing is played, and the vehicle sound player is not
            // created either.
            var output = host._audioOut.Sounds;
            if (output is null) return;
            // The player is created lazily on the first call that has output and is kept on the
            // host for later ticks; its Random has a fixed seed, so its random choices repeat from
            // run to run.
            host._vehicleSounds ??= new VehicleSoundPlayer(output, new Random(1229408561));
            // The listener position is multiplied by TitleUnitsPerMetre before it is passed to
            // Tick.
            host._vehicleSounds.Tick(engines, guns, host._audioOut.Device.Listener.Position * TitleUnitsPerMetre);
        }

        public IFentaTecLogger Logger => host._logger;
        public FentaTec.Input.InputState ViewInput => host.ViewInput;
        public bool FailedMenu => host._session.FailedMenu;
        public bool ComputerOpen => host._computerOpen;
        public bool MissionComputer => host.UsesMissionComputer;
        public bool MapComputerEnabled => host.MapComputerAvailable();
        public (int Width, int Height) ComputerDisplay => host.ComputerDisplaySize;
        public ComputerPointerInput TakeComputerInput() => host.TakeComputerInput();
        public void ComputerChanged(bool open) => host.MissionComputerChanged(open);
        public IComputerSaves? ComputerSaves => host.ComputerSaves;
        public bool TickTitlePlayer() => host.TickTitlePlayer();

        public void CheatWeaponsGranted() => host.ShowCheatWeapons();

        public void PresentPlayerImpacts() => host.PresentPlayerImpacts();

        public void StepWorldEffects() => host.StepWorldEffects();

        public void StepScreen() => host._hud?.Tick();

        /// <summary>
        /// Writes the test's outro variables into the loop's mission state every tick.
        /// </summary>
        public void ApplyTestWrites()
        {
            // Each value is parsed as an invariant-culture double and then cast to int, which
            // truncates toward zero: "2.9" writes 2 and "-1.5" writes -1. A value that is not a
            // number makes double.Parse throw.
            foreach (var (name, value) in host._testOutroTickWrites)
                host._loop.Variables.TryWrite(name, QvmValue.FromInt32((int)double.Parse(value, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Keeps the death view on the spectated player, or on the given centre when nobody is spectated.
        /// </summary>
        public void FollowCorpse(Vector3d centre) => host.Viewpoint?.FollowDeathView(host.Spectated()?.Position ?? centre);

        /// <summary>
        /// The camera rides its teammate's eye and gaze.
        /// </summary>
        public void FollowTeammate(Vector3d eye, float yaw, float pitch) => host.Viewpoint?.FollowTeammateView(eye, yaw, pitch);

        public FentaTec.Input.InputState Input => host._window.Input;

        public PlayerProfile InputProfile => host._configuration.Active;

        public IGroundHeightField Ground => host._mission.Ground;

        public bool IsInteractionViewActive => host.Viewpoint?.IsInteractionViewActive ?? false;

        public void BeginInteractionView(Vector3d origin, float facing, WorldRayCast walls) => host.Viewpoint?.BeginInteractionView(origin, facing, walls);

        public void FollowInteractionView(Vector3d origin) => host.Viewpoint?.FollowInteractionView(origin);

        public void TickInteractionView() => host.Viewpoint?.TickInteractionView();

        public void ResetInteractionView() => host.Viewpoint?.ResetInteractionView();

        /// <summary>
        /// Body following needs player mode, and any one of the failed menu, the open computer, an
        /// active entry camera or a menu over the showcase blocks it.
        /// </summary>
        public bool BodyFollowAllowed => host._playerMode && !host._session.FailedMenu && !host._computerOpen
            && !host._entry.IsCameraActive && !host._menuFlow.OverShowcase;

        /// <summary>
        /// Settles a latched mission outcome at frame close.
        /// </summary>
        public void CloseTick() => host._outcome.Settle(State);

        public FentaTec.Engine.Flow.GameLoop Game => host._loop;
        public FentaTec.Engine.Vfs.VirtualFileSystem FileSystem => host._fileSystem;
        public FentaTec.Engine.Resources.ResourceRegistry Resources => host._resources;
        public TerrainData Terrain => host._mission.Terrain;
        public void EndStage(string what) => host.EndStage(what);
        public void WeaponDropped(FentaTec.Game.World.LoadedMission loaded, GunPickup pickup) => host.WorldView?.WeaponDropped(loaded, pickup);
        public void WeaponRemoved(GunPickup pickup) => host.WorldView?.WeaponRemoved(pickup);
        public void LevelWasReset() => host._effects.Clear();
        public void TerrainRowRead(int? row) => host._mission.TerrainMaterialRow = row;
        public SoundSystem? SoundOutput => host._audioOut.Sounds;

        /// <summary>
        /// Nothing plays when there is no sound output; priority is passed on by name.
        /// </summary>
        public void PlayDefinition(string name, Vector3d? positionInUnits = null, int priority = 0)
            => host._audioOut.Sounds?.PlayDefinition(name, positionInUnits, priority: priority);
        public void BeginDeathCamera(Vector3d position, float facing, WorldRayCast walls) => host.Viewpoint?.BeginDeathView(position, facing, walls);
        public void EndDeathCamera() => host.Viewpoint?.ResetDeathView();
        /// <summary>
        /// A difficulty given in the run options wins and is cast to int. Otherwise the active
        /// profile's difficulty is used, and 1 when that lookup yields null.
        /// </summary>
        public int ScriptDifficulty => host._options.Difficulty is { } command ? (int)command : host._configuration.Active?.Difficulty ?? 1;
        public FentaTec.Game.Ai.AiDifficulty Difficulty => host.EffectiveDifficulty();
        public string DifficultySource => host.DifficultySource;
        public string GamePath => host._gamePath;
        public IWorkScheduler Work => host._work;
        public bool PlayCutscenes => host._options.PlayCutscenes;
        public int ActiveProfileIndex => host._configuration.ActiveIndex;
        public IReadOnlyList<FentaTec.Core.Content.ModReference> PlayedMods => host._titleRuntime.Mods;
        public void RestartMission() => host._restartMission?.Invoke();

        public void SaveReadOntoLevel() => host.SaveReadOntoLevel();

        /// <summary>
        /// Only the two music names are handled. Each sets the music Enabled flag when music exists
        /// and returns 1 even when it does not. Any other name returns null.
        /// </summary>
        public QvmValue? HostNative(string name, ScriptArguments arguments)
        {
            if (name == "Game_EnableMusic")
            {
                if (host._audioOut.Music is not null) host._audioOut.Music.Enabled = true;
                return QvmValue.FromInt32(1);
            }
            if (name == "Game_DisableMusic")
            {
                if (host._audioOut.Music is not null) host._audioOut.Music.Enabled = false;
                return QvmValue.FromInt32(1);
            }
            return null;
        }

        public void CutsceneSound(CutsceneSoundEvent sound) => host._cutsceneSounds.Set(sound);
        public void StopCutsceneSounds() => host._cutsceneSounds.StopAll();

        public bool IsRaining => host._rain?.IsWeatherEnabled ?? false;

        public bool ImpactEffectsWanted => CombatEffectCVars.ImpactEffects.Value;

        public bool BloodWanted => host._configuration.Active?.BloodEnabled ?? true;

        public bool IsKeyDown(FentaTec.Input.KeyCode key) => host._window.Input.Keyboard.IsDown(key);

        /// <summary>
        /// This overload forwards the same way as the one above, but every argument is required.
        /// </summary>
        public void PlayDefinition(string name, Vector3d positionInUnits, int priority)
            => host._audioOut.Sounds?.PlayDefinition(name, positionInUnits, priority: priority);

        public void GlassShatter(WorldPlacement placement, Vector3d atUnits) => host._effects.Particles?.SpawnGlassShatter(placement, atUnits);

        /// <summary>
        /// The ear camera position may be null, and the world is passed only when it implements
        /// IShatterableWorld, otherwise null. The return value is StartBomb's own result.
        /// </summary>
        public bool BombBlast(Vector3d atUnits, float radiusUnits, RagdollWorld? debrisWorld)
            => host._effects.StartBomb(atUnits, radiusUnits, host._earCamera?.Position, host._scene, host._world as IShatterableWorld, debrisWorld);

        /// <summary>
        /// The explicit interface member sends IGuardRoundHost's call to this class's
        /// SpawnImpactBurst and passes the hit by reference.
        /// </summary>
        void IGuardRoundHost.SpawnImpactBurst(in WorldRayHit hit) => SpawnImpactBurst(in hit);
    }

    private sealed class MissionOutcomeHost : IMissionOutcomeHost
    {
        private readonly GameHost _host;

        public MissionOutcomeHost(GameHost host) => _host = host;

        public IMissionProgress Objectives => _host._mission.Progress;

        /// <summary>True while a scripted sequence holds the screen.</summary>
        public bool CutscenePlaying => _host._mission.Scenes?.IsPlaying ?? false;

        public ITitlePlayer? TitlePlayer => _host.TitlePlayer;

        public MenuFlow Menu => _host._menuFlow;

        public IGameWindow Window => _host._window;

        public PlayerProfile ActiveProfile => _host._configuration.Active;

        public IMissionCatalogue<MissionDescriptor> Missions => _host._missions;

        public void OpenOverMission(Shell shell, Action<Shell> page) => _host.OpenOverMission(shell, page);

        /// <summary>
        /// Null when no title is loaded or when the title's services hold no GameEvents.
        /// </summary>
        public GameEvents? Events
            => _host._title is { } title ? title.Services.TryGet<GameEvents>(out var events) ? events : null : null;

        /// <summary>
        /// Saves the configuration, unless this run writes no user files.
        /// </summary>
        public void SaveConfiguration()
        {
            if (_host._options.SavesUserFiles) HostConfiguration.Save(_host._configuration, _host._logger);
        }

        public void StartMission(int id) => _host.StartMission(id);

        /// <summary>
        /// True only when the host's tick observer is a session follower.
        /// </summary>
        public bool FollowsSession => _host.TickObserver is Multiplayer.ISessionFollower;

        /// <summary>
        /// True only when the tick observer is a session mode whose mode ArenaLevel.IsVersus
        /// accepts.
        /// </summary>
        public bool PlaysArena => _host.TickObserver is ISessionMode session && ArenaLevel.IsVersus(session.Mode);

        public void ReleasePlayedMission() => _host.ReleasePlayedMission();
    }

    /// <summary>Writes the overhead map's floor mesh: a JSON index, a binary vertex file and its textures.</summary>
    private sealed class MapMeshWriter : IOverheadSink
    {
        private readonly string               _folder;
        /// <summary>
        /// The origin is subtracted from X and Y before scaling, so stored X and Y are relative to
        /// it. Z is only scaled.
        /// </summary>
        private readonly double                  _originX;
        private readonly double                  _originY;
        /// <summary>
        /// Holds vertex floats per (kind, texture) pair, seven per corner in the order x, y, z, u,
        /// v, shade, under. Finish's stride of 7 depends on this count.
        /// </summary>
        private readonly Dictionary<(int, int), List<float>> _groups = new();
        /// <summary>
        /// Maps the caller's ground texture id to the index that Texture returned for it.
        /// </summary>
        private readonly Dictionary<int, int>                _tiles  = new();
        /// <summary>
        /// The list position is the texture index, so entries must only be appended.
        /// </summary>
        private readonly List<(string Path, bool Repeat)>    _textures = new();

        public MapMeshWriter(string folder, double originX, double originY) { _folder = folder; _originX = originX; _originY = originY; }

        /// <summary>
        /// The index is the count before adding, so the first texture is 0 and is saved as
        /// textures/0.png. The PNG is written at once, and only the path and repeat flag are kept
        /// for Finish.
        /// </summary>
        public int Texture(int width, int height, ReadOnlySpan<Bgra32> pixels, bool repeat)
        {
            var index = _textures.Count;
            var file = string.Create(CultureInfo.InvariantCulture, $"textures/{index}.png");
            PngWriter.Write(Path.Combine(_folder, file), pixels, width, height);
            _textures.Add((file, repeat));
            return index;
        }

        /// <summary>
        /// A second call with the same id writes another PNG and repoints the id to it. The earlier
        /// texture stays in the list.
        /// </summary>
        public void GroundTexture(int texture, int width, int height, ReadOnlySpan<Bgra32> pixels)
            => _tiles[texture] = Texture(width, height, pixels, repeat: false);

        public void GroundPass(int texture, bool first, ReadOnlySpan<OverheadVertex> corners)
        {
            // A texture id with no ground texture recorded gets -1. The first pass goes to kind 0
            // and every later pass to kind 1.
            var native = _tiles.TryGetValue(texture, out var tile) ? tile : -1;
            // The corner's Z doubles as its under value, and its weight becomes the shade.
            foreach (var c in corners) Corner(first ? 0 : 1, native, new Vector3d(c.X, c.Y, c.Z), c.U, c.V, c.Weight, c.Z);
        }

        /// <summary>
        /// Creates the group's buffer on first use. Example: with origin X 1000, a corner at X 1500
        /// stores 500 / TitleUnitsPerMetre as x. Z and under are divided by the same factor without
        /// an offset.
        /// </summary>
        public void Corner(int kind, int texture, Vector3d at, float u, float v, float shade, double under)
        {
            if (!_groups.TryGetValue((kind, texture), out var buffer)) _groups[(kind, texture)] = buffer = new();
            buffer.Add((float)((at.X - _originX) / TitleUnitsPerMetre));
            buffer.Add((float)((at.Y - _originY) / TitleUnitsPerMetre));
            buffer.Add((float)(at.Z / TitleUnitsPerMetre));
            buffer.Add(u); buffer.Add(v); buffer.Add(shade); buffer.Add((float)(under / TitleUnitsPerMetre));
        }

        public void Finish()
        {
            // The using declarations are disposed in reverse order at method end, so the JSON
            // writer flushes before its stream closes. Existing mesh files are overwritten by
            // File.Create.
            using var json = File.Create(Path.Combine(_folder, "mesh.json"));
            using var writer = new Utf8JsonWriter(json, new JsonWriterOptions { Indented = true });
            using var bin = new BinaryWriter(File.Create(Path.Combine(_folder, "mesh.bin")));
            writer.WriteStartObject();
            writer.WriteNumber("stride", 7);
            writer.WriteStartArray("textures");
            foreach (var t in _textures) { writer.WriteStartObject(); writer.WriteString("file", t.Path); writer.WriteBoolean("repeat", t.Repeat); writer.WriteEndObject(); }
            writer.WriteEndArray();
            writer.WriteStartArray("groups");
            // Counts vertices, not floats, already written to mesh.bin, so each group's first and
            // count locate its run in that file.
            var first = 0L;
            // Groups are ordered by kind only, so every kind 0 group precedes the kind 1 groups.
            // The JSON entries and the binary data are written in the same order.
            foreach (var group in _groups.OrderBy(g => g.Key.Item1))
            {
                writer.WriteStartObject();
                writer.WriteNumber("kind", group.Key.Item1);
                writer.WriteNumber("texture", group.Key.Item2);
                writer.WriteNumber("first", first);
                // A group of 42 floats reports count 6. If it is followed by a group of 14 floats,
                // that group gets first 6 and count 2.
                writer.WriteNumber("count", group.Value.Count / 7);
                writer.WriteEndObject();
                // AsSpan reads the list's storage without copying, so the list must not change
                // during this loop. BinaryWriter writes each float as four little-endian bytes.
                foreach (var value in CollectionsMarshal.AsSpan(group.Value)) bin.Write(value);
                first += group.Value.Count / 7;
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }

    /// <summary>Exposes the host's party to the frontend's party panel.</summary>
    private sealed class PartyPanel : IPartyPanel
    {
        private readonly GameHost _host;

        public PartyPanel(GameHost host) => _host = host;

        public PartyView? Party => _host.PartyShown();

        public string? Failure => _host._partyFailure;

        public string? OrderError => _host._party?.OrderError;

        public void Kick(int member) => _host._party?.Kick(member);

        public void Promote(int member) => _host._party?.Promote(member);

        public void Create() => _host.CreateParty();

        public void Join(string code)
        {
            // Empty or whitespace-only codes are ignored and never reach JoinParty.
            if (string.IsNullOrWhiteSpace(code)) return;
            _host.JoinParty(code);
        }

        public void Leave() => _host.LeaveParty();

        public string? CopyInvite() => _host.CopyPartyInvite();
    }

    private sealed class TimeOfDayHost : ITimeOfDayHost
    {
        private readonly GameHost _host;

        public TimeOfDayHost(GameHost host) => _host = host;

        /// <summary>
        /// A weather system that is not present counts as off, so this is true only if rain or snow
        /// exists and is enabled.
        /// </summary>
        public bool WeatherFalls => _host._rain?.IsWeatherEnabled == true || _host._snow?.IsWeatherEnabled == true;

        public int Milliseconds => _host._loop.TimeSource.Milliseconds;
    }

    internal sealed class InstalledTitles : ITitleDataLocator
    {
        private readonly ITitleCatalog _titles;
        private readonly GameTitle _active;
        private readonly string _activeRoot;

        public InstalledTitles(ITitleCatalog titles, GameTitle active, string activeRoot)
        {
            _titles = titles;
            _active = active;
            _activeRoot = activeRoot;
        }

        /// <summary>
        /// The active title uses the stored root without asking the catalog. Other titles need a
        /// catalog binding.
        /// </summary>
        public bool TryGetDataRoot(GameTitle title, [NotNullWhen(true)] out string? dataRoot)
        {
            dataRoot = title == _active
                ? _activeRoot
                : _titles.TryResolve(title, out var binding) ? binding.DataRoot : null;
            // Succeeds only when the root is not blank, the directory exists and it holds the
            // title's signature file. On false, dataRoot can still be a non-null path, which
            // NotNullWhen(true) allows.
            return !string.IsNullOrWhiteSpace(dataRoot)
                && Directory.Exists(dataRoot)
                && File.Exists(Path.Combine(dataRoot, title.SignatureFile));
        }
    }

    private sealed class WorldEffectsHost : IWorldEffectsHost
    {
        private readonly GameHost _host;

        public WorldEffectsHost(GameHost host) => _host = host;

        public IMissionGameplay? Gameplay => _host._hosted;

        /// <summary>
        /// Resets the hosted gameplay's impacts with the given number of mist frames.
        /// </summary>
        public void ResetTitleImpacts(int mistFrames) => _host._hosted.Impacts.Reset(mistFrames);
    }
}
