using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Engine.Events;

/// <summary>
/// Delivers gameplay <see cref="IGameEvent">events</see> to the handlers subscribed for their type.
/// </summary>
/// <remarks>
/// <para>
/// Events are the engine's observation channel: gameplay notifies that something happened, and
/// audio, video and UI react without gameplay knowing they exist. A subscription keys on the
/// event type itself, not on an id: IG-I names its events as <c>GameEvent-&lt;type&gt;[-&lt;variant&gt;]</c>,
/// where an optional variant only narrows which emitters a subscriber hears, so the typed bus
/// reaches every variant upward on the type. A subscriber that needs one variant (say
/// <c>GameEvent-MinicutFadeOut-Current</c>) folds the lineage check into its handler.
/// </para>
/// <para>
/// A raise delivers to the subscribers registered at that moment, in registration order.
/// Subscriptions are not reentrancy-safe mid-raise, the same constraint
/// <see cref="FentaTec.Engine.Dispatch.MessageSets"/> has, and for the same reason: gameplay's raises
/// happen between dispatch calls, never inside a handler.
/// </para>
/// </remarks>
public sealed class GameEvents
{
    private const string LogCategory = "Events";

    private readonly Dictionary<Type, Delegate[]> _handlers = new();

    private readonly IFentaTecLogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GameEvents"/> class.
    /// </summary>
    /// <param name="logger">The diagnostic sink; when <see langword="null" />, a <see cref="NullLogger"/>.</param>
    public GameEvents(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Registers <paramref name="handler"/> to be delivered every raise of <typeparamref name="TEvent"/>.
    /// Nothing is evicted: a handler subscribed here persists for the run.
    /// </summary>
    /// <typeparam name="TEvent">The event type to hear.</typeparam>
    /// <param name="handler">The subscriber to deliver to.</param>
    /// <exception cref="ArgumentNullException"><paramref name="handler"/> is <see langword="null" />.</exception>
    public void Subscribe<TEvent>(GameEventListener<TEvent> handler)
        where TEvent : struct, IGameEvent
    {
        ArgumentNullException.ThrowIfNull(handler);

        // A fresh array replaces the old one on every subscribe, so an array a raise is already
        // iterating is never changed underneath it. Subscribing the same handler twice adds it
        // twice, and it will be called twice.
        _handlers[typeof(TEvent)] = _handlers.TryGetValue(typeof(TEvent), out var existing)
            ? [.. existing, handler]
            : [handler];
    }

    /// <summary>
    /// Gets whether an event of a given type has at least one subscriber. Lets an emitter skip
    /// deriving a value kept live only for the bus (the bar snap publishes its rate just once it
    /// can hear it).
    /// </summary>
    /// <typeparam name="TEvent">The event type to test.</typeparam>
    /// <returns><see langword="true" /> if a subscriber is registered for the type.</returns>
    public bool IsHeard<TEvent>()
        where TEvent : struct, IGameEvent
    {
        // This is true once any handler has subscribed to the type and stays true, because
        // subscriptions are never removed.
        return _handlers.ContainsKey(typeof(TEvent));
    }

    /// <summary>
    /// Delivers an event to its type's subscribers, in registration order.
    /// </summary>
    /// <typeparam name="TEvent">The event type.</typeparam>
    /// <param name="gameEvent">The event; passed by reference so a large payload is not copied per subscriber.</param>
    public void Raise<TEvent>(in TEvent gameEvent)
        where TEvent : struct, IGameEvent
    {
        // A type with no subscribers returns at once, without building any invocation state.
        if (!_handlers.TryGetValue(typeof(TEvent), out var delegates))
            return;

        foreach (Delegate raw in delegates)
        {
            // Contained per subscriber: one throwing handler on a gameplay raise must not skip
            // the handlers subscribed after it, which would silence a subsystem for the rest of the run.
            // Allocation-free on success: the invocation state tuple is a struct and its only
            // methods are static, so the callee takes no captures.
            Contained.Run(_logger, LogCategory, HandlerName<TEvent>.Text, (Listener: (GameEventListener<TEvent>)raw, gameEvent), static call => call.Listener(call.gameEvent));
        }
    }

    /// <summary>
    /// Caches each closed generic type's handler description, so a contained handler fault's
    /// exception name is allocated once per event type rather than once per raise.
    /// </summary>
    private static class HandlerName<TEvent>
        where TEvent : struct, IGameEvent
    {
        /// <summary>
        /// The name is built once per closed event type, on first use, through static
        /// initialization.
        /// </summary>
        public static readonly string Text = $"A handler of {typeof(TEvent).Name}";
    }
}
