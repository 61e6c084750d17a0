using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Events;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;

namespace FentaTec.Engine.Titles;

/// <summary>
/// Everything one title needs wired into a game loop: its modules' catalog,
/// natives, value getters and services - and, once its tables are read, its
/// records.
/// </summary>
public sealed class TitleSession
{

    /// <summary>The category title content failures are reported under.</summary>
    private const string LogCategory = "Title";

    private readonly ServiceCatalog _services;

    private TitleSession(IReadOnlyList<IContentModule> modules, ServiceCatalog services)
    {
        Modules = modules;
        _services = services;
    }

    /// <summary>The modules, in registration order.</summary>
    public IReadOnlyList<IContentModule> Modules { get; }

    /// <summary>The title's service catalog.</summary>
    public IServiceCatalog Services => _services;

    /// <summary>
    /// Registers each module's catalog, natives, value getters and services into
    /// <paramref name="loop"/>, then (unless told otherwise) loads the modules'
    /// tables. <paramref name="logger"/> defaults to the null logger.
    /// </summary>
    public static TitleSession Start(
        IReadOnlyList<IContentModule> modules,
        GameLoop loop,
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        IFentaTecLogger? logger = null,
        bool loadTables = true,
        IServiceCatalog? inherited = null)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        logger ??= NullLogger.Instance;

        // An inherited catalog becomes the parent only when it is a ServiceCatalog. Any other
        // implementation is ignored and the session starts from an empty catalog.
        var session = new TitleSession(modules, inherited is ServiceCatalog owner ? new ServiceCatalog(owner) : new ServiceCatalog());
        // The event bus is the session's own, owned by its catalog, so every
        // module that asks for it finds the same bus.
        session._services.Own(new GameEvents(logger));
        // Modules register into the loop's own registries, so what they declare is visible to the
        // running loop.
        var context = new ContentRegistrationContext(
            loop.Types, loop.Natives, loop.Variables, session._services, logger);
        foreach (var module in modules)
        {
            module.Register(context);
        }

        // A caller can register without reading tables and call LoadTables later.
        if (loadTables)
        {
            session.LoadTables(loop, fileSystem, resources, logger);
        }

        return session;
    }

    /// <summary>
    /// Reads every module's tables through <paramref name="fileSystem"/>, each a
    /// separate failure domain - a module's tables that do not load warn, while
    /// every other module's tables still load.
    /// </summary>
    public void LoadTables(
        GameLoop loop, VirtualFileSystem fileSystem, ResourceRegistry resources, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        logger ??= NullLogger.Instance;

        // One context serves every module, which is visited in registration order.
        var context = new ContentLoadContext(fileSystem, resources, loop.Natives, loop.Tasks, _services, logger);
        foreach (var module in Modules)
        {
            // Only EngineFatalException is caught here. Any other exception propagates, and later
            // modules' tables are not read.
            try
            {
                module.LoadTables(context);
            }
            catch (EngineFatalException exception)
            {
                // A module's tables that do not load fail that module alone;
                // the rest of the game loads.
                logger.Warning(LogCategory, $"The {module.Name} module's tables did not load: {exception.Message}");
            }
        }
    }
}
