using FentaTec.Game.Multiplayer;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// What a mission screen needs of the session: the room sends what it types, takes what arrived
/// keyed by a body in the world, and keeps voice and position so far as they go.
/// </summary>
public interface ISessionTalk
{
    /// <summary>
    /// Team false sends to the whole room.
    /// </summary>
    void Say(string text, bool team = false);
    void Mark(Int3 position);
    /// <summary>
    /// The Take methods hand over what arrived since the last call.
    /// </summary>
    IReadOnlyList<ChatLine> TakeChat();
    IReadOnlyList<WorldMark> TakeMarks();
    void Speak(ReadOnlySpan<byte> packet);
    IReadOnlyList<VoicePacket> TakeVoices();
    /// <summary>
    /// Null when the entity's position is not known.
    /// </summary>
    Int3? WhereIs(int entity);
}
