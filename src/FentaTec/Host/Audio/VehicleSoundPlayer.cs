using FentaTec.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Host.Audio;

/// <summary>
/// Each vehicle's machinery, the engine and its guns, followed tick to tick: the engine's
/// voices selected and placed from its pieces, the gun and turret sounds by their firing state.
/// </summary>
internal sealed class VehicleSoundPlayer
{
    /// <summary>
    /// The priority the machinery's voices play at.
    /// </summary>
    private const int Priority = 180;

    private readonly SoundSystem _sounds;
    /// <summary>
    /// Keyed by reference, so two distinct keys that compare equal still get separate engines.
    /// </summary>
    private readonly Dictionary<object, VehicleEngineSound> _engines = new(ReferenceEqualityComparer.Instance);

    private readonly Random _random;
    private readonly Dictionary<(GameTask Vehicle, int Index), GunVoices> _guns = [];
    private readonly HashSet<object> _seenEngines = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<(GameTask Vehicle, int Index)> _seenGuns = [];

    public VehicleSoundPlayer(SoundSystem sounds, Random random)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        ArgumentNullException.ThrowIfNull(random);
        _sounds = sounds;
        _random = random;
    }

    /// <summary>
    /// Each vehicle from where it stands, each gun from where its barrel is at that instant; voices
    /// of vehicles that stopped being reported are stopped rather than finished.
    /// </summary>
    public void Tick(
        IEnumerable<VehicleSoundSource> vehicles,
        IEnumerable<VehicleGunSound> guns,
        Vector3d listenerUnits)
    {
        ArgumentNullException.ThrowIfNull(vehicles);
        ArgumentNullException.ThrowIfNull(guns);
        _seenEngines.Clear();
        foreach (var vehicle in vehicles)
        {
            if (!vehicle.SoundOn)
            {
                continue;
            }

            // The vehicle's Key names its engine when present; otherwise the vehicle itself does.
            var key = vehicle.Key ?? vehicle.Vehicle;
            if (!_engines.TryGetValue(key, out var engine))
            {
                engine = VehicleEngineSound.Create(_sounds, vehicle.SoundSet);
                _engines[key] = engine;
            }

            _seenEngines.Add(key);
            // Parameter order is throttle, running, speed; a definition's parameter indices refer
            // to these positions.
            engine.Tick(_sounds, [vehicle.Throttle, vehicle.Running, vehicle.Speed], vehicle.PositionUnits, listenerUnits);
        }

        // Keys are copied to an array first because entries are removed during the loop.
        foreach (var key in _engines.Keys.Where(vehicle => !_seenEngines.Contains(vehicle)).ToArray())
        {
            _engines[key].Stop(_sounds);
            _engines.Remove(key);
        }

        _seenGuns.Clear();
        foreach (var gun in guns)
        {
            var key = (gun.Vehicle, gun.Index);
            if (!_guns.TryGetValue(key, out var voices))
            {
                voices = new GunVoices();
                _guns[key] = voices;
            }

            _seenGuns.Add(key);
            TickGun(gun, voices);
        }

        foreach (var key in _guns.Keys.Where(key => !_seenGuns.Contains(key)).ToArray())
        {
            _guns[key].Stop(_sounds);
            _guns.Remove(key);
        }
    }

    /// <summary>Silences every voice, on swapping a level out.</summary>
    public void StopAll()
    {
        foreach (var engine in _engines.Values)
        {
            engine.Stop(_sounds);
        }

        foreach (var gun in _guns.Values)
        {
            gun.Stop(_sounds);
        }

        _engines.Clear();
        _guns.Clear();
    }

    private void TickGun(in VehicleGunSound gun, GunVoices voices)
    {
        // Guns of at most one round a burst play one shot per round fired this tick, each chosen
        // at random between the fire and loop-end sounds.
        if (gun.Weapon.MaximumRoundsPerBurst <= 1)
        {
            // Each round fired plays either the fire sound or the loop's end, at random.
            for (var repetition = 0; repetition < gun.RoundsFired; repetition++)
            {
                var fire = _random.Next(2) == 0;
                var sound = fire ? gun.Weapon.FireSound : gun.Weapon.FireLoopEndSound;
                _ = _sounds.PlayDefinition(sound, gun.PositionUnits, priority: Priority);
            }
        }
        else if (gun.Hold)
        {
            // A held burst plays the fire sound once and keeps it placed while it lasts;
            // the release plays the loop's end.
            if (!voices.FireHeld)
            {
                voices.FireHeld = true;
                voices.Fire = _sounds.PlayDefinition(gun.Weapon.FireSound, gun.PositionUnits, priority: Priority);
            }
            else if (voices.Fire != AudioVoiceHandle.None && _sounds.IsPlaying(voices.Fire))
            {
                _sounds.SetDefinitionVoicePosition(gun.Weapon.FireSound, voices.Fire, gun.PositionUnits, 1, Priority);
            }
        }
        else if (voices.FireHeld)
        {
            // Releasing a held burst cuts the fire voice and plays the loop's end in its place.
            voices.FireHeld = false;
            _sounds.Stop(voices.Fire);
            voices.Fire = AudioVoiceHandle.None;
            _ = _sounds.PlayDefinition(gun.Weapon.FireLoopEndSound, gun.PositionUnits, priority: Priority);
        }

        if (gun.Turning && gun.TurnSound.Length > 0)
        {
            // A turn voice that ended while turning continues is started afresh.
            if (voices.Turn == AudioVoiceHandle.None || !_sounds.IsPlaying(voices.Turn))
            {
                voices.Turn = _sounds.PlayDefinition(gun.TurnSound, gun.PositionUnits, priority: Priority);
            }
            else
            {
                _sounds.SetDefinitionVoicePosition(gun.TurnSound, voices.Turn, gun.PositionUnits, 1, Priority);
            }
        }
        else if (voices.Turn != AudioVoiceHandle.None)
        {
            _sounds.Stop(voices.Turn);
            voices.Turn = AudioVoiceHandle.None;
        }
    }

    /// <summary>A gun's looping voices, alive or not.</summary>
    private sealed class GunVoices
    {
        public bool FireHeld { get; set; }

        public AudioVoiceHandle Fire { get; set; }

        public AudioVoiceHandle Turn { get; set; }

        public void Stop(SoundSystem sounds)
        {
            sounds.Stop(Fire);
            sounds.Stop(Turn);
            Fire = AudioVoiceHandle.None;
            Turn = AudioVoiceHandle.None;
            FireHeld = false;
        }
    }
}
