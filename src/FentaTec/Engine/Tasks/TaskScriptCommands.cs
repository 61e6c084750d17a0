using FentaTec.Core.Diagnostics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// The original's <c>Task_New</c>: the binding through which a script
/// instantiates a task of a named type beneath the enclosing one.
/// </summary>
public sealed class TaskScriptCommands
{
    private const string LogCategory = "Tasks";

    /// <summary>
    /// Scripts instantiate tasks by name through this binding: <c>Task_New (
    /// &lt;id&gt;, "&lt;type&gt;", "&lt;label&gt;" [, &lt;parameters&gt;, ...] )</c>.
    /// The id is the script's own handle for the new task; the parameters are
    /// the instance's, read in the type's declared order. Nested task-new calls
    /// in that tail run to build child subtrees.
    /// </summary>
    public const string TaskNew = "Task_New";

    /// <summary>
    /// <c>Task_DeclareParameters ( "TypeName", "param", "type", ... )</c>: a
    /// registered type's parameters, by name and type.
    /// </summary>
    public const string TaskDeclareParameters = "Task_DeclareParameters";

    private readonly TaskTree _tree;
    private readonly ScriptVarRegistry _variables;
    private readonly IFentaTecLogger _logger;

    // The enclosing task is recorded at registration but the script-visible argument record is
    // rebound before each command so nested creation sees its real parent.
    private QvmSymbol? _taskNewSymbol;

    public TaskScriptCommands(
        TaskTree tree,
        ScriptVarRegistry variables,
        IFentaTecLogger? logger = null
    )
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(variables);

        _tree = tree;
        _variables = variables;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// When set, the next task created goes in through the tree's sibling
    /// insert rather than as an ordinary child. Cleared after each creation.
    /// </summary>
    public bool CreateAsFirstChild { get; set; }

    /// <summary>
    /// The first task created since the last <see cref="BeginLoad"/>.
    /// </summary>
    public GameTask? FirstCreatedTask { get; private set; }

    /// <summary>
    /// Registers <c>Task_New</c> and <c>Task_DeclareParameters</c> on
    /// <paramref name="symbols"/>, building new tasks beneath
    /// <paramref name="parent"/> — or beneath the tree's root when none is
    /// supplied.
    /// </summary>
    public void Register(NativeRegistry symbols, GameTask? parent = null)
    {
        ArgumentNullException.ThrowIfNull(symbols);

        // The parent is stored as the symbol's context, which OnTaskNew reads back on every call;
        // without a parent, tasks go under the root.
        _taskNewSymbol = symbols.RegisterFunction(
            TaskNew,
            OnTaskNew,
            argumentCount: 0,
            returnType: default(QvmValueKind),
            context: parent ?? _tree.Root
        );

        symbols.RegisterFunction(
            TaskDeclareParameters,
            OnDeclareParameters,
            argumentCount: 0,
            returnType: default(QvmValueKind)
        );
    }

    /// <summary>
    /// Readies the command for a fresh task-image pass.
    /// </summary>
    public void BeginLoad(bool createAsFirstChild = false)
    {
        CreateAsFirstChild = createAsFirstChild;
        FirstCreatedTask = null;
    }

    /// <summary>
    /// Rebinds the enclosing task the <c>Task_New</c> native creates children
    /// under.
    /// </summary>
    public void SetSymbolContext(GameTask parent)
    {
        ArgumentNullException.ThrowIfNull(parent);

        if (_taskNewSymbol is null)
            throw new InvalidOperationException("Register must be called before SetSymbolContext.");

        _taskNewSymbol.Context = parent;
    }

    private QvmValue OnDeclareParameters(QvmCallContext call)
    {
        // ( name, ( "param", "type" )* ).
        if (call.ArgumentCount < 1)
            return QvmValue.Zero;

        string typeName = call.GetString(0);
        // Arguments after the type name come in pairs, so 5 arguments give 2 parameters.
        List<TaskParameter> declared = new((call.ArgumentCount - 1) / 2);

        // A dangling final name is dropped rather than paired up.
        for (int i = 1; i + 1 < call.ArgumentCount; i += 2)
        {
            string name = call.GetString(i);
            string declaredType = call.GetString(i + 1);

            // An unknown type name is fatal, since every later argument for that type would be
            // read at the wrong width.
            if (!ScriptParamTypeInfo.TryParseName(declaredType, out ScriptParamType type))
            {
                throw new EngineFatalException(
                    $"Task type '{typeName}' declares parameter '{name}' with unknown type '{declaredType}'."
                );
            }

            declared.Add(new TaskParameter(name, type));
        }

        _tree.Types.Declare(typeName, declared);

        return QvmValue.Zero;
    }

    private QvmValue OnTaskNew(QvmCallContext call)
    {
        if (call.ArgumentCount < 3)
        {
            throw new EngineFatalException(
                $"{TaskNew} needs at least an id, a type name and a label, but got {call.ArgumentCount} arguments."
            );
        }

        // Any non-task context yields a null parent, which is passed on to the tree as is.
        GameTask? parent = call.Context as GameTask;

        int id = call.GetInt32(0);
        string typeName = call.GetString(1);
        string label = call.GetString(2);

        TaskType type = _tree.Types.Get(typeName);

        GameTask created = CreateAsFirstChild
            ? _tree.NewSibling(parent, type)
            : _tree.New(parent, type);

        // Cleared whichever branch ran, so only one creation per setting takes the sibling insert.
        CreateAsFirstChild = false;

        created.Label = label;

        // Only the first creation after BeginLoad is kept; nested children never replace it.
        FirstCreatedTask ??= created;

        // Only ids 0 to 4095 are bound; a negative id means no handle and draws no warning, while
        // an id of 4096 or more warns like a taken one.
        bool idIsBindable = id >= 0 && id < 4096;
        bool bound = idIsBindable && _tree.TryBindId(id, created);

        if (id >= 0 && !bound)
        {
            _logger.Warning(
                LogCategory,
                $"Task id {id} is already bound; '{typeName}' was created without one."
            );
        }

        // Parameters begin after id, type name and label.
        ScriptArgumentReader arguments = new(call, position: 3);

        // The type's adapter applies a declared type's parameters; the rest
        // bind their own.
        if (type.ParameterAdapter is not null)
            type.ParameterAdapter.Apply(TaskParameterValues.Read(arguments, type.Parameters), created);
        else
            created.InvokeBindScriptParameters(arguments);

        // Export after the parameters, not before.
        if (bound)
            _variables.Export(created);

        // The task learns it is parsed before its children exist, since they are built only
        // afterwards.
        created.Receive(TaskMessage.Parsed);

        // Children start where the parameters ended, so an adapter that reads too few or too many
        // arguments shifts every child.
        EvaluateNestedChildren(call, created, arguments.Position);

        return QvmValue.Zero;
    }

    private void EvaluateNestedChildren(
        QvmCallContext call,
        GameTask task,
        int firstChildArgument
    )
    {
        // The remaining arguments evaluate with the new task as the context, so nested
        // Task_New calls build beneath it; the previous context is restored afterwards.
        if (_taskNewSymbol is null)
            return;

        // Saved and restored in finally so that, with nesting, an exception inside a child leaves
        // the outer task as the context again.
        object? scope = _taskNewSymbol.Context;
        _taskNewSymbol.Context = task;

        try
        {
            for (int i = firstChildArgument; i < call.ArgumentCount; i++)
                call.GetInt32(i);
        }
        finally
        {
            _taskNewSymbol.Context = scope;
        }
    }
}
