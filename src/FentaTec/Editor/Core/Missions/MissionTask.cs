using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>A change to the task tree, available to undo and redo.</summary>
public readonly record struct MissionChange(
    MissionChangeKind Kind,
    MissionTask Task,
    string? Parameter = null
);

/// <summary>A child's position in its parent.</summary>
public readonly record struct TaskLocation(MissionTask? Parent, int Index);

/// <summary>One `key = value` of a task's parameter list.</summary>
public sealed class MissionParameter
{
    internal MissionParameter(TaskParameterDeclaration declaration, IEnumerable<QscExpression> arguments)
    {
        Declaration = declaration;
        Arguments = [.. arguments];
    }

    /// <summary>The declaration this value is checked against.</summary>
    public TaskParameterDeclaration Declaration { get; }

    /// <summary>The parameter's name, in the case the script uses.</summary>
    public string Name => Declaration.Name;

    /// <summary>The written values — one for most parameters and several for
    /// vectors. They are kept as the script wrote them, so a file saves back
    /// as it was read.</summary>
    public List<QscExpression> Arguments { get; }

    /// <summary>Reads every value that is a plain number.</summary>
    public bool TryGetNumbers(out double[] values)
    {
        // The array is sized before reading. On a false return it is left partly filled, up to the
        // first value that is not a plain number.
        values = new double[Arguments.Count];
        for (int i = 0; i < values.Length; i++)
            if (!ScriptValues.TryGetNumber(Arguments[i], out values[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Builds replacement arguments from numbers, keeping values that are not
    /// plain numbers where they stand and keeping each written value's shape:
    /// `13` stays an integer, `12.5` stays a real, and a boolean stays one.
    /// </summary>
    public QscExpression[] WithNumbers(ReadOnlySpan<double> values)
    {
        // Values map to arguments by position, so the counts must match. A vector written with
        // three values takes exactly three numbers.
        if (values.Length != Arguments.Count)
            throw new ArgumentException(
                $"'{Name}' takes {Arguments.Count} values, not {values.Length}.", nameof(values));

        // A parameter with no declared type gets a null type here, so it falls to the real branch
        // below.
        ScriptParamType? type = Declaration.Type is { } declared
            ? ScriptParamTypeInfo.GetBaseType(declared)
            : null;
        var result = new QscExpression[values.Length];
        // A boolean keeps its written form while its truth is unchanged. Any nonzero number counts
        // as true, so writing 2 over a true value keeps the original expression.
        for (int i = 0; i < result.Length; i++)
            result[i] = type switch
            {
                ScriptParamType.Int32 or ScriptParamType.Int16 => ScriptValues.KeepOrInteger(Arguments[i], values[i]),
                ScriptParamType.Bool8 =>
                    ScriptValues.TryGetBool(Arguments[i], out bool was) && was == (values[i] != 0)
                        ? Arguments[i]
                        : ScriptValues.Bool(values[i] != 0),
                // Reals, and anything the declaration does not name.
                _ => ScriptValues.KeepOrReal(Arguments[i], values[i]),
            };
        return result;
    }

    /// <summary>Replaces the arguments with numbers, keeping their shape.</summary>
    public void SetNumbers(params ReadOnlySpan<double> values)
    {
        // Build the replacements before clearing. A count mismatch then throws while the old
        // arguments are still in place.
        var arguments = WithNumbers(values);
        Arguments.Clear();
        Arguments.AddRange(arguments);
    }

    /// <summary>A copy of this parameter.</summary>
    public MissionParameter Clone() => new(Declaration, Arguments);
}

/// <summary>
/// One task in a mission tree: a task or cut-scene element, its parameters,
/// and whatever follows it.
/// </summary>
public sealed class MissionTask
{
    /// <summary>The values written in this task's parameter list.</summary>
    public List<MissionParameter> Parameters { get; } = [];

    /// <summary>Whatever followed this task, in order.</summary>
    public List<MissionTask> Children { get; } = [];

    public MissionTask(string typeName, string label, int id = -1)
    {
        TypeName = typeName ?? throw new ArgumentNullException(nameof(typeName));
        Label = label ?? throw new ArgumentNullException(nameof(label));
        // The default id of -1 is still written as an integer expression, so a new task always has
        // an IdExpression.
        IdExpression = ScriptValues.Integer(id);
    }

    /// <summary>The `id` value, kept as the script wrote it; set this to replace
    /// it with a number.</summary>
    public QscExpression? IdExpression { get; set; }

    /// <summary>The shared id, or `-1` where the task has none.</summary>
    public int Id
    {
        // Reads -1 for a null id or one that is not a plain integer. A task can therefore hold an
        // id expression yet report none.
        get => ScriptValues.TryGetInteger(IdExpression, out int value) ? value : -1;
        set => IdExpression = ScriptValues.Integer(value);
    }

    /// <summary>The type name as the script wrote it.</summary>
    public string TypeName { get; set; }

    /// <summary>The label, used to reference this task from elsewhere.</summary>
    public string Label { get; set; }

    /// <summary>The declaration this task instantiates, or null where the type
    /// is not one FentaTec models.</summary>
    public TaskDeclaration? Declaration { get; set; }

    /// <summary>The task this one follows inside, or null at the top level.</summary>
    public MissionTask? Parent { get; internal set; }

    /// <summary>Values that fell outside any declared parameter — kept so a
    /// script with a typo still loads, and reported by the validator.</summary>
    public List<QscExpression>? UnnamedArguments { get; internal set; }

    /// <summary>Finds a parameter by name (case-sensitive, as the script),
    /// or null.</summary>
    public MissionParameter? FindParameter(string name)
        => Parameters.Find(p => string.Equals(p.Name, name, StringComparison.Ordinal));

    /// <summary>Finds a parameter by its declared type, or null.</summary>
    public MissionParameter? FindParameter(ScriptParamType type)
        => Parameters.Find(p => p.Declaration.Type == type);

    /// <summary>Appends a child, or inserts it at <paramref name="index"/>.</summary>
    public void AddChild(MissionTask child, int index = -1)
    {
        ArgumentNullException.ThrowIfNull(child);
        // A task has one parent. Remove it from its current parent before adding it elsewhere, or
        // the tree would list it twice.
        if (child.Parent != null)
            throw new InvalidOperationException($"'{child.Label}' already belongs to '{child.Parent.Label}'.");
        // A negative index appends. An index past Count throws from List.Insert.
        Children.Insert(index < 0 ? Children.Count : index, child);
        child.Parent = this;
    }

    /// <summary>Removes a child and returns where it stood, or -1.</summary>
    public int RemoveChild(MissionTask child)
    {
        ArgumentNullException.ThrowIfNull(child);
        int index = Children.IndexOf(child);
        if (index >= 0)
        {
            Children.RemoveAt(index);
            // The parent is cleared only when the child was actually found, so removing a
            // non-child changes nothing.
            child.Parent = null;
        }
        return index;
    }

    /// <summary>
    /// Copies this task and everything below it. Labels are kept, so anything
    /// that referenced this task by label still has its target — which
    /// temporarily makes them ambiguous.
    /// </summary>
    public MissionTask Clone()
    {
        // The new task has no parent, so the copied subtree can be attached anywhere through
        // AddChild.
        var clone = new MissionTask(TypeName, Label) { Declaration = Declaration, IdExpression = IdExpression };
        // Each parameter gets its own argument list, so editing the copy's arguments leaves this
        // task's lists unchanged.
        clone.Parameters.AddRange(Parameters.Select(p => p.Clone()));
        clone.UnnamedArguments = UnnamedArguments == null ? null : [.. UnnamedArguments];
        foreach (var child in Children)
            clone.AddChild(child.Clone());
        return clone;
    }

    /// <summary>This task and everything below it, in execution order.</summary>
    public IEnumerable<MissionTask> SelfAndSubtree()
    {
        // An explicit stack instead of recursion keeps deep trees from growing the call stack. The
        // enumeration is lazy, so the tree is read as it is walked.
        var pending = new Stack<MissionTask>([this]);
        while (pending.Count > 0)
        {
            var task = pending.Pop();
            yield return task;
            // Children are pushed last-to-first, so the first child is popped next. This gives a
            // pre-order walk: a parent, then each child's whole subtree in turn.
            for (int i = task.Children.Count - 1; i >= 0; i--)
                pending.Push(task.Children[i]);
        }
    }

    /// <summary>
    /// The id is shown only when it is 0 or more, which leaves out the -1 meaning "none".
    /// </summary>
    public override string ToString() =>
        TypeName + " '" + Label + "'" + (Id >= 0 ? $" #{Id}" : string.Empty);
}
