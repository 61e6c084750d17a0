/*
 * Base for level builds. It holds the run, the outer service catalog and a scoped catalog wrapped
 * around that catalog, and BindTaskServices binds the scoped catalog onto the run's root task.
 */
using System;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Level;

public abstract class LevelBuild
{
    protected LevelBuild(LevelRun run, IServiceCatalog services)
    {
        Run = run ?? throw new ArgumentNullException(nameof(run));
        Services = services ?? throw new ArgumentNullException(nameof(services));
        // Each build gets its own scope over the shared outer services.
        LevelServices = new ScopedServiceCatalog(services);
    }

    public LevelRun Run { get; }
    /// <summary>
    /// Always read through Run, so it tracks Run.Root.
    /// </summary>
    public GameTask Root => Run.Root;
    public IServiceCatalog Services { get; }
    public ScopedServiceCatalog LevelServices { get; }

    public void BindTaskServices()
    {
        TaskServiceBinder.Bind(Root, LevelServices);
    }
}
