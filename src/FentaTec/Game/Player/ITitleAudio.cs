using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The client/presentation boundary of gameplay sound.
/// </summary>
public interface ITitleAudio
{
    /// <summary>
    /// Supplies the definition lookup and bank folders that later Play calls resolve names against.
    /// </summary>
    void UseDefinitions(Engine.Audio.ISoundDefinitionLookup definitions, IReadOnlyList<string> bankDirectories);

    /// <summary>
    /// A null looping argument leaves looping to the implementation instead of forcing it on or
    /// off.
    /// </summary>
    ITitleVoice Play(string definition, Vector3d positionInUnits, bool? looping = null);

    /// <summary>A sample's length in seconds; zero by default.</summary>
    double SampleSeconds(string bankKey) => 0;

    /// <summary>Whether the definition may be borrowed; false by default.</summary>
    bool CanBorrow(string definition) => false;

    /// <summary>Plays a sound set; none by default.</summary>
    ITitleSoundSet? PlaySet(string definition) => null;
}

/// <summary>
/// One positioned voice.
/// </summary>
public interface ITitleVoice
{
    /// <summary>
    /// Callers use this to find out when a voice has stopped without needing a Silence call.
    /// </summary>
    bool IsPlaying { get; }
    void MoveTo(Vector3d positionInUnits);
    void Silence();

    /// <summary>
    /// The default ignores the gain, so implementations without volume control still compile.
    /// </summary>
    void SetGain(float gain)
    {
    }
}
