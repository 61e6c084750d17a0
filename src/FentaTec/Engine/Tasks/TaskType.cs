namespace FentaTec.Engine.Tasks;

public sealed class TaskType {
    /// <summary>
    /// Not readonly because Reimplement swaps the factory after registration.
    /// </summary>
    Func<GameTask> _factory;

    internal TaskType(
        int id,
        string name,
        TaskType? parent,
        Func<GameTask> factory,
        bool isDeclarationOnly) {
        Id = id;
        Name = name;
        Parent = parent;
        _factory = factory;
        IsDeclarationOnly = isDeclarationOnly;
        Parameters = [];
    }

    public int Id { get; }
    public string Name { get; }

    /// <summary>The type this one derives from, or null for a root type.</summary>
    public TaskType? Parent { get; }

    /// <summary>
    /// True for a type with no parent type, whatever its name.
    /// </summary>
    public bool IsRoot => Parent is null;

    /// <summary>Whether the type is only a declaration that anchors the type
    /// hierarchy rather than a type of its own tasks.</summary>
    public bool IsDeclarationOnly { get; }

    /// <summary>Whether the type's tasks take declared parameters.</summary>
    public bool TakesDeclaredParameters { get; internal set; }

    /// <summary>A task type's declared parameter definitions, in declaration order.</summary>
    public IReadOnlyList<TaskParameter> Parameters { get; internal set; } = [];

    public bool IsDeclared { get; internal set; }

    public bool HasVariableArgumentCount {
        get {
            foreach (var parameter in Parameters) {
                // A single variable-length parameter makes the whole type variable.
                if (ScriptParamTypeInfo.IsVariableLength(parameter.Type)) {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The sum of each parameter's ArgumentCount, so one parameter may take several arguments.
    /// </summary>
    public int ArgumentCount {
        get {
            var count = 0;
            foreach (var parameter in Parameters) {
                count += parameter.ArgumentCount;
            }
            return count;
        }
    }

    public bool IsSubtypeOf(TaskType other) {
        ArgumentNullException.ThrowIfNull(other);
        // A type counts as a subtype of itself.
        for (var current = this; current is not null; current = current.Parent) {
            if (ReferenceEquals(current, other)) {
                return true;
            }
        }
        return false;
    }

    public override string ToString() => Name;

    public ITaskParameterAdapter? ParameterAdapter { get; private set; }

    /// <summary>
    /// Tasks created earlier keep their existing object; only later CreateInstance calls use the
    /// new factory.
    /// </summary>
    internal void Reimplement(Func<GameTask> factory, ITaskParameterAdapter? adapter = null) {
        _factory = factory;
        ParameterAdapter = adapter;
    }

    internal GameTask CreateInstance() {
        var task = _factory();
        // The type is attached here, before the tree sends Create, so handlers can read it.
        task.SetType(this);
        return task;
    }
}
