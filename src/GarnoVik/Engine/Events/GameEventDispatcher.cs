/*
 * Declares the listener signature for struct game events, which are passed by readonly reference.
 */
namespace GarnoVik.Engine.Events;

public delegate void GameEventListener<TEvent>(in TEvent gameEvent)
    where TEvent : struct, IGameEvent;
