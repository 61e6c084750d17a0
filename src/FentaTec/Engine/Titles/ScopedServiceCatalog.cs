/*
 * Layers one scope's typed instances over a parent catalog: Provide and GetOrProvide write only to
 * the local map, while TryGet and Require look locally first and then ask the parent. A local
 * instance shadows the parent's instance of the same type, and nothing published here reaches the
 * parent.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Engine.Titles;

/// <summary>
/// A catalog view for one scope: its own map of published instances,
/// falling back to a parent catalog for lookups it does not hold itself.
/// </summary>
public sealed class ScopedServiceCatalog : IServiceCollector, IServiceCatalog
{
    private readonly IServiceCatalog _parent;
    /// <summary>
    /// Keyed by the type argument T, not the runtime type, so Provide&lt;Base&gt;(derived) is found
    /// only by asking for Base.
    /// </summary>
    private readonly Dictionary<Type, object> _services;

    public ScopedServiceCatalog(IServiceCatalog parent)
    {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _services = [];
    }

    public void Provide<T>(T service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);
        // Duplicates are checked locally only, so providing a type the parent already holds
        // succeeds and shadows it.
        if (!_services.TryAdd(typeof(T), service))
        {
            throw new InvalidOperationException(
                "A " + typeof(T).Name + " is already provided for this scope.");
        }
    }

    public T GetOrProvide<T>(Func<T> factory) where T : class
    {
        ArgumentNullException.ThrowIfNull(factory);

        // A hit in the parent also counts, so the factory is skipped and nothing is stored
        // locally.
        if (TryGet<T>(out T? existing))
        {
            return existing;
        }

        T created = factory();
        ArgumentNullException.ThrowIfNull(created);
        _services[typeof(T)] = created;
        return created;
    }

    public bool TryGet<T>([NotNullWhen(true)] out T? service) where T : class
    {
        if (_services.TryGetValue(typeof(T), out object? local))
        {
            service = (T)local;
            return true;
        }

        return _parent.TryGet(out service);
    }

    public T Require<T>() where T : class
    {
        if (!TryGet<T>(out T? service))
        {
            throw new InvalidOperationException(
                "No " + typeof(T).Name + " is provided for this scope or its parent.");
        }

        return service;
    }
}
