using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Config;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Player;

/// <summary>A script animation trigger: its event id, the task type it names, its resource and whether it is attached.</summary>
public readonly record struct AnimTriggerDefinition(int EventId, string TaskType, string Resource, bool Attached);

/// <summary>
/// Registry of the animation triggers the script defines through <c>DefineAnimTrigger</c>, keyed by event id.
/// </summary>
public sealed class AnimTriggerRegistry
{
    private const string LogCategory = "Animation";

    /// <summary>The script's resource path.</summary>
    public const string ScriptResource = "LOCAL:animtrigger/animtrigger.qvm";

    /// <summary>The host function the script calls once per trigger.</summary>
    public const string DefineNative = "DefineAnimTrigger";

    /// <summary>The constant-name prefix that marks a script constant as a task type.</summary>
    public const string TaskTypeConstantPrefix = "TASKTYPE_";

    private readonly IFentaTecLogger _logger;
    private readonly Dictionary<int, AnimTriggerDefinition> _byId = new();
    private readonly TaskTypeConstants _taskTypes = new();

    /// <param name="logger">Diagnostic sink; null uses the engine's null logger.</param>
    public AnimTriggerRegistry(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>The defined triggers.</summary>
    public IReadOnlyDictionary<int, AnimTriggerDefinition> Definitions => _byId;

    /// <summary>How many triggers the last run defined.</summary>
    public int Count => _byId.Count;

    /// <summary>Installs the <b>DefineAnimTrigger</b> host function on <paramref name="natives"/>.</summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction(DefineNative, Define);
    }

    /// <summary>
    /// Reads <see cref="ScriptResource"/> from <paramref name="resources"/>, declares its
    /// <c>TASKTYPE_*</c> constants, and runs it.
    /// </summary>
    /// <returns>The number of triggers defined this run.</returns>
    public int Load(ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Rebuilt from scratch on every load.
        _byId.Clear();
        // Task-type names are cleared too, so names from an earlier script don't carry over.
        _taskTypes.Clear();

        // A missing script is only a warning and defines no triggers, while a malformed one is
        // fatal.
        if (!resources.TryLoad(ScriptResource, out ReadOnlyMemory<byte> file))
        {
            _logger.Warning(LogCategory, $"AnimTrigger_ParseConfigFile(): Couldn't load script: {ScriptResource}");
            return 0;
        }

        QvmProgram program;
        try
        {
            program = QvmProgram.Read(file);
        }
        catch (QvmFormatException exception)
        {
            // A corrupt script is fatal.
            throw new EngineFatalException($"Couldn't load script: {ScriptResource}", exception);
        }

        // The constants must be declared before the interpreter runs so the script can resolve
        // them.
        _taskTypes.Declare(program, natives);

        var interpreter = new QvmInterpreter(program, natives);
        QvmError status = interpreter.Run();
        if (status != QvmError.None)
        {
            // Triggers defined before the fault stay in the map, but the exception stops the load.
            throw new EngineFatalException($"{ScriptResource} faulted with {status}: {interpreter.ErrorMessage}");
        }

        _logger.Information(LogCategory, $"Registered {Count} animation trigger(s).");
        return Count;
    }

    /// <summary>Attempts to get the trigger data for an event id.</summary>
    /// <param name="eventId">The event id.</param>
    /// <param name="definition">The registered definition, when it exists.</param>
    public bool TryGet(int eventId, out AnimTriggerDefinition definition) => _byId.TryGetValue(eventId, out definition);

    /// <summary>A task type's script name, by value.</summary>
    public string TaskTypeName(int taskType) => _taskTypes.NameOf(taskType);

    /// <summary>
    /// The script passes event id, task type, resource and attached flag in argument slots 0 to 3.
    /// </summary>
    private QvmValue Define(QvmCallContext call)
    {
        int eventId = call.GetInt32(0);
        int taskType = call.GetInt32(1);
        // Any nonzero value in slot 3 counts as attached.
        var definition = new AnimTriggerDefinition(eventId, TaskTypeName(taskType), call.GetString(2), call.GetInt32(3) != 0);

        // First registration wins; a reload starts from a cleared map.
        _byId.TryAdd(eventId, definition);

        // The script always gets 1 back, even when the id was a duplicate.
        return QvmValue.FromInt32(1);
    }
}
