using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Events;
using FentaTec.Engine.Titles;

namespace FentaTec.Modding;

/// <summary>Subscriptions to <see cref="GameEvents"/>, made through <see cref="IModBuilder.Events"/>.</summary>
public sealed class ModEvents
{
    private readonly Func<ModContentModule> _module;

    internal ModEvents(Func<ModContentModule> module) => _module = module;

    /// <summary>Runs <paramref name="handler"/> when an <typeparamref name="TEvent"/> is published.</summary>
    public ModEvents On<TEvent>(Action<TEvent> handler) where TEvent : struct, IGameEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Calling the factory now makes sure the mod's module exists and is in the module list
        // before registration runs.
        var module = _module();
        // GetOrProvide lets the first subscriber create GameEvents, so mods work even when nothing
        // else has registered it yet.
        module.Registrations.Add(context => context.Services
            .GetOrProvide(() => new GameEvents(context.Logger))
            .Subscribe<TEvent>((in TEvent gameEvent) => handler(gameEvent)));
        return this;
    }
}
