namespace FentaTec.Game.Menus;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A compiled, run menu root script – the whole front end as a
/// tree of task objects.
/// </summary>
public sealed class MenuSystem
{
    /// <summary>
    /// The constructor is private, so instances come only from Load, which sets Variables in the
    /// initialiser; that is why the null-forgiven default is never seen outside.
    /// </summary>
    private MenuSystem(
        TaskTree tree,
        TaskTypeRegistry types,
        NativeRegistry natives,
        MenuManagerTask manager)
    {
        this.Tree = tree;
        this.Types = types;
        this.Natives = natives;
        this.Manager = manager;
    }

    /// <summary>
    /// Compiles and runs a menu pack's root script into a live tree.
    /// </summary>
    /// <param name="script">A <c>.nut</c>/<c>.pse</c> payload.</param>
    /// <param name="logger">Optional diagnostic sink.</param>
    public static MenuSystem Load(
        ReadOnlyMemory<byte> script,
        IFentaTecLogger? logger = null)
    {
        // A fresh tree, registry and native set are built for every call, so separate loads share
        // no state.
        IFentaTecLogger log = logger ?? NullLogger.Instance;
        NativeRegistry natives = new NativeRegistry();
        TaskTypeRegistry types = new TaskTypeRegistry();
        // The engine types are registered before the menu types, and both before the script runs,
        // because the script creates tasks by type while it executes.
        EngineTaskTypes.Register(types);
        MenuTaskTypes.RegisterAll(types);
        MenuTaskTypes.RegisterConstants(natives);

        TaskTree tree = new TaskTree(types);
        ScriptVarRegistry variables = new ScriptVarRegistry(natives);
        new TaskScriptCommands(tree, variables).Register(natives);
        // TRUE and FALSE are registered after the menu constants and the task commands, so a name
        // clash would be raised against the earlier registrations.
        natives.RegisterConstant("TRUE", 1);
        natives.RegisterConstant("FALSE", 0);

        QvmProgram program = QvmProgram.Read(script);
        QvmInterpreter interpreter = new QvmInterpreter(program, natives);
        // Any interpreter error aborts the load with the error message and identifier rather than
        // returning a half-built tree.
        QvmError result = interpreter.Run();
        if (result != QvmError.None)
        {
            throw new EngineFatalException(
                $"The menu script faulted with {result}: "
                + $"{interpreter.ErrorMessage} "
                + $"({interpreter.ErrorIdentifier})");
        }

        // The first MenuManager in depth-first pre-order is taken; any other managers are ignored.
        MenuManagerTask manager = Descend(tree.Root)
            .OfType<MenuManagerTask>()
            .FirstOrDefault()
            ?? throw new EngineFatalException(
                "The menu script built no MenuManager.");

        MenuSystem system = new MenuSystem(tree, types, natives, manager)
        {
            Variables = variables,
        };
        log.Information(
            "Menu",
            $"Loaded {system.Screens.Count} screen(s) from "
                + $"'{manager.ResourcePath}', starting on "
                + $"{manager.CurrentMenuScreen}.");
        return system;
    }

    /// <summary>Adds a script's binder natives alongside the menu tasks.</summary>
    /// <inheritdoc cref="Load(ReadOnlyMemory{byte}, IFentaTecLogger)"/>
    public static MenuSystem Load(
        ReadOnlyMemory<byte> script,
        Engine.Flow.GameLoop loop,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(loop);
        IFentaTecLogger log = logger ?? NullLogger.Instance;
        // The menu types are added to the loop's shared registries, so the script sees the loop's
        // existing natives as well.
        MenuTaskTypes.RegisterAll(loop.Types);
        MenuTaskTypes.RegisterConstants(loop.Natives);
        // The Contains checks keep this overload from registering TRUE or FALSE twice when the
        // loop already defines them.
        if (!loop.Natives.Contains("TRUE"))
        {
            loop.Natives.RegisterConstant("TRUE", 1);
        }

        if (!loop.Natives.Contains("FALSE"))
        {
            loop.Natives.RegisterConstant("FALSE", 0);
        }

        QvmProgram program = QvmProgram.Read(script);
        QvmInterpreter interpreter = new QvmInterpreter(
            program,
            loop.Natives);
        QvmError result = interpreter.Run();
        if (result != QvmError.None)
        {
            throw new EngineFatalException(
                $"The menu script faulted with {result}: "
                + $"{interpreter.ErrorMessage} "
                + $"({interpreter.ErrorIdentifier})");
        }

        // The search runs over the loop's whole task tree, which may hold tasks besides the menus.
        MenuManagerTask manager = Descend(loop.Tasks.Root)
            .OfType<MenuManagerTask>()
            .FirstOrDefault()
            ?? throw new EngineFatalException(
                "The menu script built no MenuManager.");

        MenuSystem system = new MenuSystem(
            loop.Tasks,
            loop.Types,
            loop.Natives,
            manager)
        {
            Variables = loop.Variables,
        };
        log.Information(
            "Menu",
            $"Loaded {system.Screens.Count} screen(s) from "
                + $"'{manager.ResourcePath}', starting on "
                + $"{manager.CurrentMenuScreen}.");
        return system;
    }

    /// <summary>Gets the window-tree task graph.</summary>
    public TaskTree Tree { get; }

    /// <summary>Gets the window task registry.</summary>
    public TaskTypeRegistry Types { get; }

    /// <summary>Gets the native hook registry.</summary>
    public NativeRegistry Natives { get; }

    /// <summary>Gets the root task.</summary>
    public MenuManagerTask Manager { get; }

    /// <summary>
    /// Gets the variable registry the menu's scripts bind their
    /// TASK_GET_INT/SET_INT to.
    /// </summary>
    public ScriptVarRegistry Variables { get; private init; } = null!;

    /// <summary>Gets the declared screens, in declaration order.</summary>
    public IReadOnlyList<MenuScreenTask> Screens
    {
        // The list is rebuilt on every read by walking the tree, so it reflects the current tree
        // at the cost of a full walk each time.
        get
        {
            List<MenuScreenTask> found = new List<MenuScreenTask>();
            // Only the manager's descendants are searched, and nested screens are included in
            // pre-order.
            found.AddRange(Descend(this.Manager).OfType<MenuScreenTask>());
            return new System.Collections.ObjectModel.ReadOnlyCollection<MenuScreenTask>(found);
        }
    }

    /// <summary>
    /// Gets the loaded popups, in declaration order.
    /// </summary>
    public IReadOnlyList<DialogWindowTask> Popups
    {
        get
        {
            List<DialogWindowTask> found = new List<DialogWindowTask>();
            found.AddRange(Descend(this.Manager).OfType<DialogWindowTask>());
            return new System.Collections.ObjectModel.ReadOnlyCollection<DialogWindowTask>(found);
        }
    }

    /// <summary>Resolves a window child by its <c>MW_SETID</c> number.</summary>
    /// <param name="id">The id.</param>
    public MenuWindowTask? FindWindow(int id)
    {
        // The first match in pre-order wins, so among windows that share an id only the earliest
        // is returned; the result is null when no window has that id.
        return Descend(this.Manager)
            .OfType<MenuWindowTask>()
            .FirstOrDefault(w => w.Id == id);
    }

    /// <summary>Resolves a popup by its id.</summary>
    /// <param name="id">The id.</param>
    public DialogWindowTask? FindPopup(int id)
    {
        // Popups builds a full list before the search, so each call walks the tree once.
        return this.Popups.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Resolves a declared screen by its number.
    /// </summary>
    /// <param name="id">The screen number.</param>
    public MenuScreenTask? FindScreen(int id)
    {
        return this.Screens.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// Resolves the screen a fresh menu session starts on, from
    /// <c>CMenuManagerTask::m_iCurrentMenuScreen</c>.
    /// </summary>
    public MenuScreenTask? GetInitialScreen()
    {
        // The result is null when the manager's current screen number matches no screen.
        return this.FindScreen(this.Manager.CurrentMenuScreen);
    }

    /// <summary>
    /// Children are yielded in depth-first pre-order, with the task itself excluded; the walk is
    /// recursive, so a very deep tree costs one nested iterator per level.
    /// </summary>
    private static IEnumerable<GameTask> Descend(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            yield return child;
            foreach (GameTask inner in Descend(child))
            {
                yield return inner;
            }
        }
    }
}
