using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Level;

/// <summary>
///     Tears down the level subtree under the level root and loads the next one by running its
///     <c>objects.qvm</c> script.
/// </summary>
/// <remarks>
///     The load clears the tree's IDs, sets the symbol context to the level root, runs the script,
///     sends <see cref="TaskMessage.PostLoad"/> to the root and resets its tick clock.
/// </remarks>
public sealed class LevelLoader
{
    private const string LogCategory = "Level";

    /// <summary>The per-mission logic script the loader looks for — <c>objects.qvm</c> in the mission's resource path.</summary>
    public const string ObjectsScriptName = "objects.qvm";

    private readonly TaskTree _tree;
    private readonly TaskScriptCommands _commands;
    private readonly NativeRegistry _natives;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;

    public LevelLoader(LevelTask levelRoot, TaskScriptCommands commands, NativeRegistry natives,
        ResourceRegistry resources, IFentaTecLogger? logger = null)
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

    /// <summary>The logic node loading happens under.</summary>
    public LevelTask LevelRoot { get; }

    /// <summary>The resource path the current tree was loaded from, or <see langword="null"/> when empty.</summary>
    public string? LoadedScriptPath { get; private set; }

    /// <summary>
    ///     Deletes the entire level subtree and clears the tree's ID registry.
    /// </summary>
    public void Unload()
    {
        _tree.DeleteChildren(LevelRoot);
        _tree.ClearIds();
        LoadedScriptPath = null;
        _logger.Information(LogCategory, "Unloaded the level subtree.");
    }

    /// <summary>Loads the mission rooted at <paramref name="missionPath"/> (its <c>objects.qvm</c>).</summary>
    public void LoadMission(string missionPath, int tickRate = 30)
    {
        ArgumentException.ThrowIfNullOrEmpty(missionPath);
        LoadScript(missionPath.TrimEnd('/', '\\') + "/" + ObjectsScriptName, tickRate);
    }

    /// <summary>
    ///     Runs <paramref name="scriptPath"/> under the level root and sends
    ///     <see cref="TaskMessage.PostLoad"/>.
    /// </summary>
    /// <exception cref="EngineFatalException">The script is missing or faults.</exception>
    public void LoadScript(string scriptPath, int tickRate = 30)
    {
        ArgumentException.ThrowIfNullOrEmpty(scriptPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tickRate);

        // IDs are cleared and the symbol context set before the script is read, so a missing
        // script still leaves the ID registry emptied while the existing subtree stays in place.
        _tree.ClearIds();
        _commands.SetSymbolContext(LevelRoot);

        if (!_resources.TryLoad(scriptPath, out ReadOnlyMemory<byte> bytes))
        {
            throw new EngineFatalException("Level_Load(): Couldn't load script: " + scriptPath);
        }

        // A format error surfaces as QvmFormatException, not EngineFatalException as the doc
        // states.
        QvmProgram program = QvmProgram.Read(bytes);
        _commands.BeginLoad(false);
        QvmInterpreter vm = new(program, _natives);
        QvmError result = vm.Run();
        if (result != QvmError.None)
        {
            throw new EngineFatalException($"Level_Load(): {scriptPath} faulted with {result}: {vm.ErrorMessage}");
        }

        // PostLoad is sent only after a fault-free run; the clock is reset afterwards so ticks
        // count from the end of loading.
        _tree.Send(LevelRoot, TaskMessage.PostLoad);
        LevelRoot.ResetClock(tickRate);

        // Set only on success, so after a failed load this still names the previous script.
        LoadedScriptPath = scriptPath;
        _logger.Information(LogCategory,
            $"Loaded '{scriptPath}' at {tickRate} Hz ({LevelRoot.MillisecondsPerTick} ms per tick).");
    }
}
