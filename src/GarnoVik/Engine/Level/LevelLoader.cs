using GarnoVik.Core;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Engine.Level;

/// <summary>
/// The level life cycle of the original engine: teardown of the previous level, then the mission script that
/// builds the new one by creating tasks, all of it ended by a second life-cycle pass -- <c>PostLoad</c> and the
/// level's clock.
///
/// Nothing is registered in code; the engine runs the level its content describes.
/// </summary>
public sealed class LevelLoader
{
    private readonly TaskTree _tree;
    private readonly TaskScriptCommands _commands;
    private readonly NativeRegistry _natives;
    private readonly ResourceRegistry _resources;
    private readonly IGarnoVikLogger _logger;

    private const string LogCategory = "Level";

    /// <summary>The script a mission directory is built with.</summary>
    public const string ObjectsScriptName = "objects.qvm";

    /// <summary>Initializes a new instance of the LevelLoader class.</summary>
    public LevelLoader(
        LevelTask levelRoot,
        TaskScriptCommands commands,
        NativeRegistry natives,
        ResourceRegistry resources,
        IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(resources);

        LevelRoot = levelRoot;
        _tree = levelRoot.Tree;
        _commands = commands;
        _natives = natives;
        _resources = resources;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The level container task; its clock decides the tick rate.</summary>
    public LevelTask LevelRoot { get; }

    /// <summary>The script currently driving the level, when one was loaded.</summary>
    public string? LoadedScriptPath { get; private set; }

    /// <summary>Unloads the current level: its subtree is deleted and the named references forgotten.</summary>
    public void Unload()
    {
        // Ids are cleared after the subtree is deleted, so no id outlives its task.
        _tree.DeleteChildren(LevelRoot);
        _tree.ClearIds();
        LoadedScriptPath = null;
        _logger.Information(LogCategory, "Unloaded the level subtree.");
    }

    /// <summary>Loads a mission from its directory, the script the engine itself builds it with.</summary>
    public void LoadMission(string missionPath, int tickRate = 30)
    {
        ArgumentException.ThrowIfNullOrEmpty(missionPath);

        // The mission's script lives in the mission's own directory.
        LoadScript(missionPath.TrimEnd('/', '\\') + "/" + ObjectsScriptName, tickRate);
    }

    /// <summary>Loads a level script and performs the engine's end-of-load sequence.</summary>
    public void LoadScript(string scriptPath, int tickRate = 30)
    {
        ArgumentException.ThrowIfNullOrEmpty(scriptPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        // The id counter restarts per load.
        _tree.ClearIds();

        // Level entry and the symbol context are set before the script runs, because the script's
        // create calls rely on both.
        _commands.EnterLevel();

        _commands.SetSymbolContext(LevelRoot);

        if (!_resources.TryLoad(scriptPath, out var source))
            throw new EngineFatalException($"Level_Load(): Couldn't load script: {scriptPath}");

        // A format error here propagates as it is, unlike the table loader, which wraps it in
        // EngineFatalException.
        var program = QvmProgram.Read(source);

        _commands.PlaySession?.NoteMissionLoaded(scriptPath);

        _commands.BeginLoad(borrowsRequestedMaterials: false);

        // Run synchronously: every create/add/link is resolved before the end-of-load sequence.
        var interpreter = new QvmInterpreter(program, _natives);
        // A fault aborts before PostLoad, so the clock and LoadedScriptPath are left unchanged by
        // a failed load.
        var error = interpreter.Run();
        if (error != QvmError.NoError)
            throw new EngineFatalException($"Level_Load(): {scriptPath} faulted with {error}: {interpreter.ErrorMessage}");

        // The original's end-of-load sequence, in the original's order.
        _tree.Send(LevelRoot, TaskMessage.PostLoad);
        // The clock is reset only after PostLoad has gone through the tree; this order follows the
        // original engine.
        LevelRoot.ResetClock(tickRate);

        LoadedScriptPath = scriptPath;
        _logger.Information(LogCategory, $"Loaded '{scriptPath}' at {tickRate} Hz ({LevelRoot.MillisecondsPerTick} ms per tick).");
    }
}
