namespace FentaTec.Engine.Titles;

using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Configuration;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Time;
using FentaTec.Engine.Vfs;

/// <summary>
/// One guest title running in-process: the verbs that connect a host to a <see cref="IGameTitleRuntime"/>
/// (docs/guest-titles.md §7).
/// </summary>
/// <remarks>
/// Construction stops after the game is on: the drive picture is left for the host to bind.
/// </remarks>
public sealed class GuestTitle
{
    private GuestTitle(
        IGameTitleRuntime runtime,
        GameLoop loop,
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        TitleSession session)
    {
        Runtime = runtime;
        Loop = loop;
        FileSystem = fileSystem;
        Resources = resources;
        Session = session;
    }

    /// <summary>The runtime the lifecycle was drawn from.</summary>
    public IGameTitleRuntime Runtime { get; }

    /// <summary>The structural loop the title driver was registered on.</summary>
    public GameLoop Loop { get; }

    /// <summary>The game's virtual file system, for hosts that bind a picture to its bytes.</summary>
    public VirtualFileSystem FileSystem { get; }

    /// <summary>The game's resource registry.</summary>
    public ResourceRegistry Resources { get; }

    /// <summary>The running title session.</summary>
    public TitleSession Session { get; }

    /// <summary>
    /// Starts a guest title: mounts its data, registers the language's string archives, builds the
    /// structural loop over a manual clock and starts the title session.
    /// </summary>
    /// <remarks>
    /// The picture device is deliberately not mounted here: it is the host's to bind.
    /// </remarks>
    public static GuestTitle Start(
        IGameTitleRuntime runtime,
        string dataRoot,
        IFentaTecLogger? logger = null,
        string language = "english")
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentException.ThrowIfNullOrEmpty(dataRoot);
        logger ??= NullLogger.Instance;

        var fileSystem = new VirtualFileSystem(logger);
        // LOCAL must be mounted before the configuration is applied, since the configuration's
        // aliases and devices are checked against mounted devices.
        fileSystem.RegisterDevice(new LocalFileDevice(dataRoot, "LOCAL"));

        var layout = runtime.Layout;
        // Reads filesys.cfg from the data root, falling back to defaults from the layout when it
        // is absent.
        FileSystemConfig.LoadOrDefault(Path.Combine(dataRoot, "filesys.cfg"), layout).ApplyTo(fileSystem);

        var resources = new ResourceRegistry(fileSystem);

        // Register the language's string archives that are present.
        foreach (var archiveName in layout.StringArchives(language))
        {
            // Archives missing for the language are skipped rather than failing startup; present
            // ones are read whole into memory.
            if (fileSystem.Exists(archiveName))
            {
                resources.Register(archiveName, fileSystem.ReadAllBytes(archiveName));
            }
        }

        var loop = new GameLoop(
            new ManualTimeSource(),
            logger: logger,
            structuralTypes: layout.StructuralTaskTypes);

        // The session starts last, once the file system, resources and loop it is handed are
        // complete.
        var session = TitleSession.Start(runtime.Modules, loop, fileSystem, resources, logger);
        return new GuestTitle(runtime, loop, fileSystem, resources, session);
    }
}
