namespace FentaTec.Engine.Events;

/// <summary>
/// Marks a struct as a gameplay event that <see cref="GameEvents"/> delivers to the handlers
/// subscribed for its type. The event type itself is the subscription key, so the marker carries
/// no members.
/// </summary>
public interface IGameEvent
{
}
