using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Systems;

// IGI-1: The sound stage of a hosted visit. It exposes the host's clock, sound
// random and materials, and plays through the host's title audio, at the
// listener's position when a sound names none.
public sealed class Igi1GuestSoundStage : IIgi1SoundStage
{
    private ITitleAudio? _audio;
    private GameMaterialRegistry _materials;
    private IgiRandom _random;
    private Func<int> _tick;
    private Func<Vector3d> _listener;

    public Igi1GuestSoundStage(ITitleAudio? audio, GameMaterialRegistry materials, IgiRandom random, Func<int> tick, Func<Vector3d> listener)
    {
        _audio = audio;
        _materials = materials;
        _random = random;
        _tick = tick;
        _listener = listener;
    }

    /// <summary>
    /// False when the host gave no audio; Play then does nothing at all.
    /// </summary>
    public bool IsHeard => _audio is not null;

    /// <summary>
    /// Read from the host on each access, so it always reflects the host's current tick.
    /// </summary>
    public int Tick => _tick();

    public IgiRandom SoundRandom => _random;

    public GameMaterialRegistry Materials => _materials;

    public PlayerCamera? Player { get; set; }

    /// <summary>
    /// Pitch, priority and gain are accepted for the stage contract but not passed on; the host
    /// audio gets only the definition and a position, the listener's when none is given.
    /// </summary>
    public void Play(string definition, Vector3d? positionInUnits, float pitch, int priority, float gain = 1f)
        => _audio?.Play(definition, positionInUnits ?? _listener(), null);
}
