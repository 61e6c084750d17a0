using System.Globalization;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Computer;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Saves;
using FentaTec.Game.Level;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

// What one IGI 1 area IS to its level runtime: the places a regime lives, the small world
// services the player and the domain reach for, and where each regime starts when an area
// begins. This translates IGI 1's own objects into the title-neutral regimes the game loop
// drives; nothing here owns a loop of its own.
public sealed class Igi1Gameplay : IHostedMission, IMissionGameplay, ITitleGameplay, IShotTallySource, IReplicatedTitle
{
    // The host's services, handed in once at the composition root and used by every piece.
    private readonly IMissionHostServices _host;

    /// <summary>
    /// The constructor order is load-bearing: World is built first because every service takes it,
    /// Harm needs PlayerSurroundings, Blasts needs Harm and Impacts, and the lambdas below read
    /// Harm only when they run.
    /// </summary>
    public Igi1Gameplay(IMissionHostServices host)
    {
        World = new MissionWorld();
        SaveSession = new SaveSession();
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Sounds = new Igi1HumanSounds(new Igi1MissionSoundStage(World, host));
        Audio = new Igi1MissionAudio(World, host);

        Impacts = new Igi1ImpactEffects(World, host);
        // Explosion sounds go straight to the host by definition name rather than through the
        // mission sound stage.
        Impacts.Explosions.Sound = (sound, at, priority) => host.PlayDefinition(sound, at, priority);
        PlayerSurroundings = new Igi1MissionPlayerSurroundings(World, Sounds, Audio, host);
        Harm = new Igi1PlayerHarm(World, PlayerSurroundings);
        // Killing one's own player through an impact starts the player's death with zero and minus
        // one as its fixed arguments and an unknown weapon category.
        Impacts.KillOwnPlayer = from => Harm.BeginPlayerDeath(from, 0, -1, WeaponCategory.None);
        Blasts = new Igi1Blasts(World, Harm, Audio, Impacts, host);
        // The world reaches glass and round contact through these delegates, so they must be set
        // before anything touches the world.
        World.TouchGlass = Blasts.TouchGlass;
        World.RoundContact = Blasts.ApplyRoundContact;
        World.PlayerEvents = new Igi1PlayerEvents(World, Harm);
        Setup = new Igi1MissionSetup(World, Harm, Blasts, Sounds, Audio, Impacts, host);
        Tick = new Igi1MissionTick(World, Harm, Blasts, Audio, host);
        ComputerWorld = new Igi1ComputerWorld(World, Audio);
        World.Computer = new Igi1Computer(ComputerWorld);
    }

    public MissionWorld World { get; }
    public Igi1PlayerHarm Harm { get; }

    public SaveSession SaveSession { get; }
    public FentaTec.Game.Igi1.Saves.Igi1MissionSaves? Saves { get; set; }

    public ITitleSaveGames? SaveGames
    {
        get
        {
            // Saves are withheld while the save lock is held or the save setting is off; a null
            // here means no saves are offered at all.
            if (!GameplayCVars.Igi1Saves.Value || SaveGameLock.IsHeld)
            {
                return null;
            }

            // A co-op client or a level with network players offers no saves.
            if (World.CoopClient || World.NetworkPlayers.Count != 0)
            {
                return null;
            }

            return Saves;
        }
    }

    // The level body's registry key is the mission number, as it always was.
    public string Map => World.MissionId.ToString(CultureInfo.InvariantCulture);
    public object Level => World.LevelRoot;
    public ShotTally? PlayerShots => World.Player?.Shots;
    public Igi1MissionPlayerSurroundings PlayerSurroundings { get; }
    public Igi1HumanSounds Sounds { get; }
    public Igi1MissionAudio Audio { get; }
    public Igi1ImpactEffects Impacts { get; }
    public Igi1MissionSetup Setup { get; }
    public Igi1Blasts Blasts { get; }
    public Igi1ComputerWorld ComputerWorld { get; }
    public Igi1MissionTick Tick { get; }

    // IGI 1 has no rebindable slots of its own: none offered means none added, none bound.
    public IReadOnlyList<TitleInputBinding> InputBindings => Array.Empty<TitleInputBinding>();

    // The level body's player: the world's player camera, stepped through the tick's own
    // player step.
    public ITitlePlayer? CreatePlayer(in TitlePlayerRequest request)
    {
        PlayerCamera? player = World.Player;
        if (player is null)
        {
            return null;
        }

        // Each call wraps the current world player in a new title player; the step also folds
        // whether the tick was consumed into the world's PlayerTicked flag.
        return new Igi1TitlePlayer(new Igi1HumanPlayer(player, World.PlayerLife, PlayerSurroundings), request.Built.Ground)
        {
            Step = tick =>
            {
                bool consumed = Tick.StepPlayer(tick);

                // The player cannot be alone in the level if any body's tick was skipped.
                World.PlayerTicked &= consumed;
                return consumed;
            },
        };
    }

    // The level body through IHostedMission: every surface it already has,
    // named once from the title side.
    MissionState IHostedMission.World => World;

    IMissionTick IHostedMission.Tick => Tick;

    IMissionSetup IHostedMission.Setup => Setup;

    IMissionAudio IHostedMission.Audio => Audio;

    IMissionCries IHostedMission.Sounds => Sounds;

    IMissionImpacts IHostedMission.Impacts => Impacts;

    IPlayerBringUp IHostedMission.NewPlayerSetup()
        => NewPlayerSetup();

    public void AddMissionSystems(LevelSystems<MissionLevelBuild> systems)
        => Igi1MissionSystems.AddTo(systems, this, _host);

    // A body brings the player up again once its level is built.
    public Igi1PlayerSetup NewPlayerSetup()
        => PlayerSetup = new Igi1PlayerSetup(World, Harm, Audio, Sounds, PlayerAnimations, _host);

    // A level's own start position, once it is loaded and before its player is shown.
    public void MarkLevelStart() => World.MarkLevelStart();

    // Back to a level's own start as the player left it, between lives (a Restart). Clears
    // what the bodies hold and asserts the start posture; it does not load the level again.
    public void ResetToLevelStart()
    {
        // The world's own reset runs first; the per-rig clears and ClearWhatPlayLeft then drop
        // what the bodies and views still hold.
        World.ResetToLevelStart();

        // An open computer prompt is stale across a restart: it still names the device the
        // player was using.
        World.OfferedPrompt = null;
        // Remote bodies are cleared too, not only the local player, so no round in flight survives
        // the restart on any rig.
        foreach (PlayerCamera rig in Rigs())
        {
            // Every round that was in flight is gone with the level it flew in.
            rig.Grenades.Clear();
            rig.Missiles.Clear();
            rig.M203.Clear();
            rig.Marks.Clear();
            rig.ControlTaken = false;
        }
        ClearWhatPlayLeft();
    }

    // Puts the level in a state a save can hold: a dead player revived, the soldiers remade
    // for a load, and the prompt and what play left cleared.
    public void MakeReadyForSave()
    {
        PlayerCamera? player = World.Player;
        // Either the world's dead flag or zero health counts as dead; the revive keeps the body's
        // current yaw.
        if (player is not null && (World.IsPlayerDead || World.PlayerLife.Health.IsDead))
        {
            Harm.RevivePlayer(null, player.Body.Yaw);
        }

        // The player task's dead flag is reset separately, since reviving the camera does not
        // touch it here.
        if (World.PlayerTask is HumanTask task)
        {
            task.IsDead = false;
        }

        World.Soldiers?.RemakeForLoad();
        World.OfferedPrompt = null;
        ClearWhatPlayLeft();
    }

    // Clears what a restart and a save alike clear: what is showing and what
    // is flying -- the shown projectiles and the effects they left, and any view the
    // player had taken over.
    private void ClearWhatPlayLeft()
    {
        World.ViewTakeover = null;
        World.ShownProjectiles.Clear();
        World.VehicleMissiles.Clear();
        Impacts.Runtime.Clear();

        // The host is told last, after every list above has been emptied.
        _host.LevelWasReset();
    }

    // Every body the level holds, the player and each remote one, for what plays or clears
    // across all of them at once.
    private IEnumerable<PlayerCamera> Rigs()
    {
        if (World.Player is { } player)
        {
            yield return player;
        }

        foreach (Igi1NetworkPlayer remote in World.NetworkPlayers)
        {
            yield return remote.Player;
        }
    }

    public FentaTec.Game.Multiplayer.IReplicatedWorld CreateReplicatedWorld(bool includesHost)
        => new Igi1ReplicatedWorld(this) { IncludesHost = includesHost };
    public FentaTec.Game.Multiplayer.IReplicatedClientWorld CreateClientWorld() => new Igi1ClientWorld(this);

    public Igi1PlayerSetup? PlayerSetup { get; private set; }

    /// <summary>
    /// This blocks the caller until the background read finishes; calling Prefetch early moves that
    /// wait off the first use.
    /// </summary>
    public Igi1PlayerAnimations PlayerAnimations => ReadPlayerAnimations().GetAwaiter().GetResult();

    // Starts the animation read on a background worker ahead of its first consumer.
    public void Prefetch() => ReadPlayerAnimations();

    private (string Root, Task<Igi1PlayerAnimations> Task)? _animations;

    // Started once per game path and handed to its consumers; reads the cached copy.
    private Task<Igi1PlayerAnimations> ReadPlayerAnimations()
    {
        string root = _host.GamePath;
        // The cached read is reused only for the same game path, compared without case; a
        // different path starts a fresh read and replaces the cache.
        if (_animations is not (var cachedRoot, var cached) ||
            !string.Equals(cachedRoot, root, StringComparison.OrdinalIgnoreCase))
        {
            IFentaTecLogger logger = ((IMissionSetupHost)_host).Logger;
            // The logger is captured before the read is queued so the worker never reads the
            // host's Logger property.
            cached = _host.Work.Run(() => Igi1PlayerAnimations.Read(root, logger));
            _animations = (root, cached);
        }

        return cached;
    }

    ITitlePlayer? ITitleGameplay.CreatePlayer(in TitlePlayerRequest request) => CreatePlayer(request);

    // The same Tick.StepPlayer the player's step runs.
    private bool StepPlayerHeir(Action<PlayerCamera> tick)
    {
        bool consumed = Tick.StepPlayer(tick);

        // The player cannot be alone in the level if any body's tick was skipped.
        World.PlayerTicked &= consumed;
        return consumed;
    }
}
