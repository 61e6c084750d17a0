using FentaTec.Core.Numerics;
using FentaTec.Game.Hosting;
using FentaTec.Game.World;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The Project I.G.I. tier of the sound window, seen from a mission - wrapping <see cref="MissionWorld"/>.
/// The mission keeps the real state: its game, its player, its materials, its random sequence.
/// </summary>
public sealed class Igi1MissionSoundStage : IIgi1SoundStage
{
    /// <summary>
    /// The stage holds no state of its own. Every property reads through to the mission or the
    /// host.
    /// </summary>
    private MissionWorld _mission;
    private IMissionSoundHost _host;

    public Igi1MissionSoundStage(MissionWorld mission, IMissionSoundHost host)
    {
        _mission = mission;
        _host = host;
    }

    /// <summary>
    /// A missing sound output makes the stage unheard, and Play then does nothing.
    /// </summary>
    public bool IsHeard => _host.SoundOutput is not null;

    public int Tick => _host.Game.Clock.TickCount;

    public IgiRandom SoundRandom => _mission.SoundRandom;

    public GameMaterialRegistry Materials => _mission.Materials;

    public PlayerCamera Player => _mission.Player;

    /// <summary>
    /// PlayDefinition takes gain before priority and pitch, a different order from this method's
    /// parameters.
    /// </summary>
    public void Play(string definition, Vector3d? positionInUnits, float pitch, int priority, float gain = 1f) =>
        _host.SoundOutput?.PlayDefinition(definition, positionInUnits, gain, priority, pitch);
}
