/*
 * Builds one mission's world and the gameplay services around it, and exposes them both as
 * concrete types and through the generic hosted-mission contract. The constructor creates each
 * service over the same World in dependency order. Sounds, audio and impact effects come first,
 * then harm (which uses sounds and audio), then blasts (which use harm, audio and impacts). Only
 * after that come the world callbacks, player events, setup, tick and computer that rely on them.
 */
using System;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Igi1.Computer;
using GarnoVik.Game.Level;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Core.Numerics;


namespace GarnoVik.Game.Igi1.World;

/// <summary>The mission's world and the gameplay services wired around it.</summary>
public sealed class Igi1Gameplay : IHostedMission, IMissionGameplay, IShotTallySource
{
    private readonly IMissionHostServices _host;

    public Igi1Gameplay(IMissionHostServices host)
    {
        // Host is checked before any service or lambda captures it.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Sounds = new Igi1HumanSounds(World, host);
        Audio = new Igi1MissionAudio(World, host);
        Impacts = new Igi1ImpactEffects(World, host);
        Impacts.Explosions.Sound = (sound, at, priority) => host.PlayDefinition(sound, at, priority);
        Harm = new Igi1PlayerHarm(World, Sounds, Audio, host);
        Blasts = new Igi1Blasts(World, Harm, Audio, Impacts, host);
        // The world's glass and round-contact callbacks are bound to this Blasts instance, so they
        // can only be set once Blasts exists.
        World.TouchGlass = Blasts.TouchGlass;
        World.RoundContact = Blasts.ApplyRoundContact;
        World.PlayerEvents = new Igi1PlayerEvents(World, Harm, Blasts, Sounds);
        Setup = new Igi1MissionSetup(World, Harm, Blasts, Sounds, Audio, Impacts, host);
        Tick = new Igi1MissionTick(World, Harm, Blasts, Audio, host);
        Igi1ComputerWorld computerWorld = new(World, Audio);
        ComputerWorld = computerWorld;
        World.Computer = new Igi1Computer(computerWorld);
    }

    /// <summary>
    /// This initializer runs before the constructor body, so World is already set when each service
    /// receives it.
    /// </summary>
    public MissionWorld World { get; } = new();

    /// <summary>The player, for the generic mission contract.</summary>
    public IHostedPlayer? Player => World.Player;

    /// <summary>The player's shot tally.</summary>
    public ShotTally? PlayerShots => World.Player?.Shots;
    public Igi1PlayerHarm Harm { get; }

    public Igi1HumanSounds Sounds { get; }

    public Igi1MissionAudio Audio { get; }
    public Igi1ImpactEffects Impacts { get; }
    public Igi1MissionSetup Setup { get; }
    public Igi1Blasts Blasts { get; }
    public Igi1ComputerWorld ComputerWorld { get; }
    public Igi1MissionTick Tick { get; }

    /// <summary>
    /// Explicit implementations hand the host the same instances the concrete properties return.
    /// </summary>
    MissionState IHostedMission.World => World;
    IMissionTick IHostedMission.Tick => Tick;
    IMissionSetup IHostedMission.Setup => Setup;
    IMissionAudio IHostedMission.Audio => Audio;
    IMissionCries IHostedMission.Sounds => Sounds;
    IMissionImpacts IHostedMission.Impacts => Impacts;
    IPlayerBringUp IHostedMission.NewPlayerSetup() => NewPlayerSetup();

    public void AddMissionSystems(LevelSystems<MissionLevelBuild> systems)
        => Igi1MissionSystems.AddTo(systems, this, _host);

    /// <summary>
    /// Each call builds a new setup rather than reusing one.
    /// </summary>
    public Igi1PlayerSetup NewPlayerSetup()
        => new(World, Harm, Audio, Sounds, _host);
}
