using GarnoVik.Core.Diagnostics;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Expressions.Nodes;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Tasks;

/// <summary>
/// Registers the task commands a level script calls while it builds the tree: <c>Task_New</c> and
/// <c>Task_DeclareParameters</c>. It resolves a task-type name against the <see cref="TaskTypeRegistry"/>, creates the task
/// as a child of the task the running script code is attached to (or as its first child in the <c>Task_NewBefore</c> mode),
/// binds the script id, turns the commands' parameters into typed <see cref="TaskParameter"/> entries, and creates the
/// task's children by evaluating them.
/// </summary>
public sealed class TaskScriptCommands
{
    private const string LogCategory = "Tasks";
    /// <summary>The command that creates a task.</summary>
    public const string TaskNew = "Task_New";
    /// <summary>The command that declares a task type's parameters during its declaration statement.</summary>
    public const string TaskDeclareParameters = "Task_DeclareParameters";

    private readonly TaskTree _tree;
    private readonly ScriptVarRegistry _variables;
    private readonly IGarnoVikLogger _logger;
    private QvmSymbol? _taskNewSymbol;

    /// <summary>Creates the command provider over a task tree, the script variable registry, and an optional logger.</summary>
    public TaskScriptCommands(TaskTree tree, ScriptVarRegistry variables, IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(variables);
        _tree = tree;
        _variables = variables;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// When set, the next <c>Task_New</c> inserts its task at the front of the context task's child list rather than the
    /// end — the load-only <c>Task_NewBefore</c> mode. Cleared after each creation.
    /// </summary>
    public bool CreateAsFirstChild { get; set; }

    /// <summary>
    /// The first task created through this provider since <see cref="BeginLoad"/>, or <see langword="null"/> before any creation.
    /// </summary>
    public GameTask? FirstCreatedTask { get; private set; }

    /// <summary>Registers <c>Task_New</c> and <c>Task_DeclareParameters</c> into a native registry, creating children of <paramref name="parent"/> (the level root when omitted).</summary>
    public void Register(NativeRegistry symbols, GameTask? parent = null)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // The Task_New symbol is kept because its context is moved from parent to parent while a
        // nested build runs.
        _taskNewSymbol = symbols.RegisterFunction(TaskNew, OnTaskNew, 0, default, parent ?? _tree.Root);
        symbols.RegisterFunction(TaskDeclareParameters, OnDeclareParameters, 0, default, null);
    }

    /// <summary>
    /// Readies the provider before running a level's build script: sets the first-child flag and resets the remembered first
    /// created task.
    /// </summary>
    public void BeginLoad(bool createAsFirstChild = false)
    {
        CreateAsFirstChild = createAsFirstChild;
        FirstCreatedTask = null;
    }

    /// <summary>
    /// Points the reusable <c>Task_New</c> native symbol at a new parent task context, so the next created tasks become its
    /// children. Requires a prior <see cref="Register"/> so the symbol exists.
    /// </summary>
    /// <param name="parent">The task the next created tasks become the children of.</param>
    public void SetSymbolContext(GameTask parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (_taskNewSymbol is null)
        {
            throw new InvalidOperationException("Register must be called before SetSymbolContext.");
        }

        // Changing the one shared symbol's context affects every later Task_New until the context
        // is changed again.
        _taskNewSymbol.Context = parent;
    }

    private QvmValue OnDeclareParameters(QvmCallContext call)
    {
        // Without a type name there is nothing to declare, so the call returns zero and declares
        // nothing.
        if (call.ArgumentCount < 1)
        {
            return QvmValue.Zero;
        }

        string name = call.GetString(0);
        // Each parameter after the name is a name/type pair, so two arguments make one entry; for
        // 5 arguments that is (5 - 1) / 2 = 2 parameters.
        var parameters = new List<TaskParameter>(Math.Max(0, call.ArgumentCount - 1) / 2);
        // A trailing name with no type after it fails the i + 1 bound and is dropped without an
        // error.
        for (int i = 1; i + 1 < call.ArgumentCount; i += 2)
        {
            string parameterName = call.GetString(i);
            string parameterTypeName = call.GetString(i + 1);
            if (!ScriptParamTypeInfo.TryParseName(parameterTypeName, out ScriptParamType type))
            {
                throw new EngineFatalException($"Task type '{name}' declares parameter '{parameterName}' with unknown type '{parameterTypeName}'.");
            }

            parameters.Add(new TaskParameter(parameterName, type));
        }

        _tree.Types.Declare(name, parameters);
        return QvmValue.Zero;
    }

    private QvmValue OnTaskNew(QvmCallContext call)
    {
        if (call.ArgumentCount < 3)
        {
            throw new EngineFatalException(
                $"{TaskNew} needs at least an id, a type name and a label, but got {call.ArgumentCount} arguments.");
        }

        // A symbol with no task context creates its tasks under the level root.
        GameTask parent = call.Context as GameTask ?? _tree.Root;
        int scriptId = call.GetInt32(0);
        string typeName = call.GetString(1);
        string label = call.GetString(2);

        TaskType type = _tree.Types.Get(typeName);
        // NewSibling puts the task at the front of the parent's child list, while New appends it
        // at the end.
        GameTask task = CreateAsFirstChild ? _tree.NewSibling(parent, type) : _tree.New(parent, type);

        // One-shot: the first-child mode reaches just this task.
        CreateAsFirstChild = false;
        task.Label = label;
        // Only the first creation since BeginLoad is kept; nested children created later never
        // replace it.
        FirstCreatedTask ??= task;
        // Negative ids and ids at or past IdCapacity are never bound, and of these only a negative
        // id stays silent below.
        bool bound = scriptId >= 0 && scriptId < TaskTree.IdCapacity && _tree.TryBindId(scriptId, task);

        // An id already bound leaves the task unbound.
        if (scriptId >= 0 && !bound)
        {
            _logger.Warning(LogCategory, $"Task id {scriptId} is already bound; '{typeName}' was created without one.");
        }

        // The reader starts after the id, type name and label, so its position after binding marks
        // where the nested children begin.
        var reader = new ScriptArgumentReader(call, 3);
        ITaskParameterAdapter? adapter = type.ParameterAdapter;
        if (adapter is not null)
        {
            // An adapter, when present, takes over the binding from the task's own parameter
            // binding.
            adapter.Apply(TaskParameterValues.Read(reader, type.Parameters), task);
        }
        else
        {
            // Unmarshals the declared parameters by their script types, advancing the reader past them.
            task.InvokeBindScriptParameters(reader);
        }

        // Only a bound task exports its variables.
        if (bound)
        {
            _variables.Export(task);
        }

        // Parsed is sent after the parameters are bound and the variables exported, and before any
        // child exists.
        task.Receive(TaskMessage.Parsed);

        // The call's remaining arguments are the task's nested children; evaluating them — each a Task_New — creates them
        // as this task's children, since the symbol context has been set to this task for the duration.
        EvaluateNestedChildren(call, task, reader.Position);
        return QvmValue.Zero;
    }

    private void EvaluateNestedChildren(QvmCallContext call, GameTask task, int firstChildArgument)
    {
        // Without Register the symbol does not exist, so nested children are never evaluated.
        if (_taskNewSymbol is null)
        {
            return;
        }

        // The context is restored in the finally block, so a nested Task_New that throws still
        // leaves later siblings under the right parent.
        object? previousContext = _taskNewSymbol.Context;
        _taskNewSymbol.Context = task;
        try
        {
            for (int i = firstChildArgument; i < call.ArgumentCount; i++)
            {
                // Evaluating the argument is what runs the nested Task_New; the returned value is
                // not used.
                call.GetInt32(i);
            }
        }
        finally
        {
            _taskNewSymbol.Context = previousContext;
        }
    }
}
