using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Engine.Titles;

/// <summary>
/// The one shared address where content modules publish typed services
/// and request each other's. A type is published once; a second
/// provider of the same type is rejected.
/// </summary>
public sealed class ServiceCatalog : IServiceCollector, IServiceCatalog
{
    private readonly Dictionary<Type, object> _services;

    /// <summary>
    /// An empty catalog.
    /// </summary>
    public ServiceCatalog()
    {
        _services = [];
    }

    /// <summary>
    /// A catalog that starts with a copy of an inherited catalog's
    /// providers. What it publishes from then on is its own and never
    /// reaches the inherited catalog.
    /// </summary>
    public ServiceCatalog(ServiceCatalog inherited)
    {
        ArgumentNullException.ThrowIfNull(inherited);
        // The map is copied, so later Provide or Own calls on either catalog stay out of the
        // other's map.
        _services = new Dictionary<Type, object>(inherited._services);
    }

    public void Provide<T>(T service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);
        // Keyed by the static type argument, so Provide<IFoo>(x) and Provide<Foo>(x) are two
        // separate entries.
        if (!_services.TryAdd(typeof(T), service))
        {
            throw new InvalidOperationException(
                "A " + typeof(T).Name + " is already published; two content modules cannot both own one.");
        }
    }

    /// <summary>
    /// Replaces the registered provider of T, or registers it when none
    /// is. Provide's publish-once discipline stays intact for first
    /// providers.
    /// </summary>
    internal void Own<T>(T service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);
        // The indexer overwrites without a check, unlike Provide's TryAdd.
        _services[typeof(T)] = service;
    }

    /// <summary>
    /// The get-or-lazily-provide surface: the first request for an
    /// unprovided T runs factory and publishes the result; every later
    /// request returns it.
    /// </summary>
    public T GetOrProvide<T>(Func<T> factory) where T : class
    {
        ArgumentNullException.ThrowIfNull(factory);

        // A T that is already provided makes the factory never run, so only the first request's
        // factory takes effect.
        if (_services.TryGetValue(typeof(T), out object? existing))
        {
            return (T)existing;
        }

        T created = factory();
        // A factory that returns null throws before anything is stored, so a later request runs a
        // factory again.
        ArgumentNullException.ThrowIfNull(created);
        _services[typeof(T)] = created;
        return created;
    }

    public bool TryGet<T>([NotNullWhen(true)] out T? service) where T : class
    {
        if (_services.TryGetValue(typeof(T), out object? provided))
        {
            // The cast cannot fail, because every entry is stored under the type of its own
            // argument.
            service = (T)provided;
            return true;
        }

        service = null;
        return false;
    }

    public T Require<T>() where T : class
    {
        if (!TryGet<T>(out T? service))
        {
            throw new InvalidOperationException(
                "No content module published a " + typeof(T).Name + ". Is its module missing from the title?");
        }

        return service;
    }
}
