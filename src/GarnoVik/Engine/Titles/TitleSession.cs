using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Vfs;

namespace GarnoVik.Engine.Titles;

/// <summary>
/// A running content configuration: the engine's task types and native ScriptFunctions registered,
/// container and file tables loaded. It does not own the engine or its loop; one is built per
/// configuration, and the shell routes execution through it.
/// </summary>
public sealed class TitleSession
{
    private const string LogCategory = "Title";

    private TitleSession(
        IReadOnlyList<IContentModule> modules,
        ServiceCatalog services)
    {
        Modules = modules;
        _services = services;
    }

    public IReadOnlyList<IContentModule> Modules { get; }

    private readonly ServiceCatalog _services;

    /// <summary>The services modules find when they load. Modules may consume what an earlier module produced.</summary>
    public IServiceCatalog Services => _services;

    /// <summary>
    /// Assembles a configuration from the modules installed on it. <paramref name="loadTables"/> is
    /// false when only the registrations are wanted, so that the task types, handlers and script
    /// variables are known without reading any tables. A session given an
    /// <paramref name="inherited"/> catalog starts from a copy of it; otherwise it starts empty.
    /// </summary>
    public static TitleSession Start(
        IReadOnlyList<IContentModule> modules,
        GameLoop loop, VirtualFileSystem fileSystem, ResourceRegistry resources,
        IGarnoVikLogger? logger = null, bool loadTables = true,
        IServiceCatalog? inherited = null)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);

        IGarnoVikLogger log = logger ?? NullLogger.Instance;
        // The inherited catalog is copied, so services this session owns never leak back into the
        // caller's catalog.
        var session = new TitleSession(modules, inherited is ServiceCatalog catalog ? new ServiceCatalog(catalog) : new ServiceCatalog());

        // The event repository exists outside any registration — modules reach it at load time — so
        // it is installed first.
        session._services.Own(new GarnoVik.Engine.Events.GameEvents(log));

        var registration = new ContentRegistrationContext(
            loop.Types, loop.Natives, loop.Variables, session._services, log);
        // Registration runs in module order, so a module can consume services an earlier module
        // produced but not a later one's.
        foreach (IContentModule module in modules)
        {
            module.Register(registration);
        }

        if (loadTables)
        {
            session.LoadTables(loop, fileSystem, resources, log);
        }

        return session;
    }

    /// <summary>
    /// Runs every installed module's table load. Separated from <see cref="Start"/> so the composition
    /// root can install modules before opening the game's containers. Call once.
    /// </summary>
    public void LoadTables(GameLoop loop, VirtualFileSystem fileSystem, ResourceRegistry resources,
                           IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);

        IGarnoVikLogger log = logger ?? NullLogger.Instance;
        var load = new ContentLoadContext(fileSystem, resources, loop.Natives, loop.Tasks, _services, log);
        // The install has already succeeded: the next module's tables are independent, so one
        // module's failure must not withhold the others.
        foreach (IContentModule module in Modules)
        {
            // Only EngineFatalException is absorbed; any other exception from a module still
            // aborts the whole load.
            try
            {
                module.LoadTables(load);
            }
            catch (EngineFatalException ex)
            {
                // The failure is logged as a warning and the loop moves on to the next module.
                log.Warning(LogCategory, $"The {module.Name} module's tables did not load: {ex.Message}");
            }
        }
    }
}
