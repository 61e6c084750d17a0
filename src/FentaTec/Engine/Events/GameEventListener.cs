namespace FentaTec.Engine.Events;

/// <summary>
/// A typed event outcome callback. The event is passed by reference for the
/// duration of the listener invocation only and must not be retained.
/// </summary>
public delegate void GameEventListener<TEvent>(in TEvent gameEvent) where TEvent : struct, IGameEvent;
