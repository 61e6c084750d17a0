/*
 * Implements the player surroundings for a hosted visit. Sound calls go through the guest sound
 * stage, either directly through its Play or through an Igi1HumanSounds built on that same stage.
 * Tick and SoundRandom read the stage on every access. Landings and the start of the death camera
 * go to the optional Heard and DeathCamera callbacks, which the owner of this object sets. The
 * body, revive, silencing and camera-end calls do nothing.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;

namespace FentaTec.Game.Igi1.Systems;

// The surroundings of the host's soldier in a hosted level: its sounds play
// through the guest sound stage, landings and the death camera are handed on,
// and its body is left to the host.
public sealed class Igi1GuestPlayerSurroundings : IIgi1PlayerSurroundings
{
    private Igi1GuestSoundStage _stage;
    private IFentaTecLogger _logger;

    public Igi1GuestPlayerSurroundings(Igi1GuestSoundStage stage, IFentaTecLogger logger)
    {
        _stage = stage;
        _logger = logger;
        // Sounds is built on the same stage, so its hit, death and impact sounds reach the host's
        // audio the same way PlayDefinition does.
        Sounds = new Igi1HumanSounds(_stage);
        // The object initializer can replace this unseeded Random, because the property is
        // init-only.
        ShotRandom = new Random();
    }

    public Igi1GuestSoundStage Stage => _stage;

    public Igi1HumanSounds Sounds { get; }

    public Action<FentaTec.Core.Numerics.Vector3d, double>? Heard { get; set; }

    public Action<FentaTec.Core.Numerics.Vector3d, float>? DeathCamera { get; set; }

    public int Tick => _stage.Tick;

    public FentaTec.Core.Numerics.IgiRandom SoundRandom => _stage.SoundRandom;

    public Random ShotRandom { get; init; }

    public IFentaTecLogger Logger => _logger;

    public void PlayHit(string prefix, int variants)
        => Sounds.PlayHit(prefix, variants, null);

    public void PlayDeath(string prefix, int variants)
        => Sounds.PlayDeath(prefix, variants, null);

    /// <summary>
    /// No position is passed, so the stage plays the sound at the listener. The stage's Play also
    /// drops pitch and priority.
    /// </summary>
    public void PlayDefinition(string name, int priority)
        => _stage.Play(name, null, 1f, priority);

    public void PlayBulletImpact(FentaTec.Core.Numerics.Vector3d position)
        => Sounds.PlayBulletImpact(position, true, 0);

    /// <summary>
    /// Priority is fixed at 60 for every landing.
    /// </summary>
    public void PlayLanding((string Definition, FentaTec.Core.Numerics.Vector3d Position) landing)
        => _stage.Play(landing.Definition, landing.Position, 1f, 60);

    public void SilenceForDeath()
    {
    }

    public void KillBody(int fall, FentaTec.Core.Numerics.Vector3d feet, float facing, int bone, FentaTec.Core.Numerics.Vector3d travel, FentaTec.Game.Weapons.WeaponCategory category, FentaTec.Core.Numerics.Vector3d velocity)
    {
    }

    /// <summary>
    /// When DeathCamera is unset, this does nothing.
    /// </summary>
    public void BeginDeathCamera(FentaTec.Core.Numerics.Vector3d feet, float facing)
        => DeathCamera?.Invoke(feet, facing);

    public void HearLanding(FentaTec.Core.Numerics.Vector3d feet, double radiusUnits)
        => Heard?.Invoke(feet, radiusUnits);

    public void ReviveBody()
    {
    }

    public void EndDeathCamera()
    {
    }
}
