using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// What each parameter of a mission held when it was opened, so that an edit can be detected -
/// and so that one can be put back to what it was without unpicking the file by hand.
/// </summary>
public sealed class MissionBaseline
{
    /// <summary>
    /// Keyed by task identity, not equality, so two tasks with equal contents keep separate records
    /// and a renamed task is still found.
    /// </summary>
    private readonly Dictionary<MissionTask, Dictionary<string, (QscExpression[] Arguments, string Printed)>> _values =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Records the contents of every task of the mission.</summary>
    public void Capture(MissionDocument? document)
    {
        // Capture replaces everything; tasks added after it have no record and never report as
        // modified.
        _values.Clear();

        if (document is null)
            return;

        foreach (var task in document.EnumerateTasks())
        {
            var parameters = new Dictionary<string, (QscExpression[], string)>(StringComparer.Ordinal);
            foreach (var parameter in task.Parameters)
                parameters[parameter.Name] = (parameter.Arguments.ToArray(), Print(parameter.Arguments));

            _values[task] = parameters;
        }
    }

    /// <summary>What a parameter held before the document was edited.</summary>
    public IReadOnlyList<QscExpression>? Original(MissionTask task, string parameter) =>
        _values.TryGetValue(task, out var parameters) && parameters.TryGetValue(parameter, out var value)
            ? value.Arguments
            : null;

    /// <summary>Whether a parameter now holds something different from what it was opened with.</summary>
    public bool IsModified(MissionTask task, string parameter)
    {
        if (!_values.TryGetValue(task, out var parameters) || !parameters.TryGetValue(parameter, out var value))
            return false;

        var current = task.FindParameter(parameter);
        // Comparing printed text treats expressions that print alike as unchanged; a parameter
        // since removed from the task reports as unmodified.
        return current is not null && Print(current.Arguments) != value.Printed;
    }

    /// <summary>The parameters of a task that have been changed.</summary>
    public IEnumerable<string> ModifiedParameters(MissionTask task) =>
        task.Parameters.Select(p => p.Name).Where(name => IsModified(task, name));

    /// <summary>
    /// Arguments are joined with commas, so ("1","2") and ("1,2") would print alike only if an
    /// argument itself printed a comma.
    /// </summary>
    private static string Print(IEnumerable<QscExpression> arguments) =>
        string.Join(",", arguments.Select(QscPrinter.Print));
}

/// <summary>Changes the value of one parameter of a task.</summary>
public sealed class SetParameterCommand : Commands.IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly MissionTask _task;
    private readonly string _parameter;
    private readonly QscExpression[] _before;
    private QscExpression[] _after;

    /// <summary>
    /// Creates a change to a parameter. The arguments it holds before are taken from the task at
    /// this moment, so it can put them back.
    /// </summary>
    public SetParameterCommand(MissionDocument document, MissionTask task, string parameter,
        IReadOnlyList<QscExpression> arguments)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(arguments);

        _document = document;
        _task = task;
        _parameter = parameter;

        // The previous value is taken at construction, not at Apply, so the command must be
        // created before the document is changed; a missing parameter is rejected here.
        _before = (task.FindParameter(parameter)
            ?? throw new ArgumentException($"{task} has no parameter '{parameter}'.", nameof(parameter))).Arguments.ToArray();

        _after = arguments.ToArray();
    }

    /// <summary>Sets a parameter to a list of numbers, keeping what names the ones it already has.</summary>
    public static SetParameterCommand Numbers(MissionDocument document, MissionTask task, string parameter,
        params ReadOnlySpan<double> values)
    {
        ArgumentNullException.ThrowIfNull(task);

        var existing = task.FindParameter(parameter)
            ?? throw new ArgumentException($"{task} has no parameter '{parameter}'.", nameof(parameter));

        return new SetParameterCommand(document, task, parameter, existing.WithNumbers(values));
    }

    /// <inheritdoc />
    public string Name => "Set " + _parameter;
    /// <inheritdoc />
    public void Apply() => _document.SetArguments(_task, _parameter, _after);
    /// <inheritdoc />
    public void Undo() => _document.SetArguments(_task, _parameter, _before);

    /// <inheritdoc />
    public bool TryMerge(Commands.IEditorCommand following)
    {
        if (!CanMerge(following))
            return false;

        // Merging keeps this command's before and takes the later after, so a run of edits to one
        // parameter undoes in one step back to the first value.
        _after = ((SetParameterCommand)following)._after;
        return true;
    }

    /// <inheritdoc />
    public bool CanMerge(Commands.IEditorCommand following) =>
        following is SetParameterCommand other && ReferenceEquals(other._task, _task) && other._parameter == _parameter;
}

/// <summary>Renames a task, updating the rules that refer to it.</summary>
public sealed class SetIdentityCommand : Commands.IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly MissionTask _task;
    private readonly string _label;
    private readonly int _id;
    private (string Label, QscExpression Identifier) _before;

    /// <summary>Creates a rename.</summary>
    public SetIdentityCommand(MissionDocument document, MissionTask task, string label, int id)
    {
        _document = document;
        _task = task;
        _label = label;
        _id = id;
    }

    /// <inheritdoc />
    public string Name => "Rename " + _task.Label;
    /// <inheritdoc />
    public void Apply() => _before = _document.SetIdentity(_task, _label, ScriptValues.Integer(_id));
    /// <inheritdoc />
    public void Undo() => _document.SetIdentity(_task, _before.Label, _before.Identifier);
}

/// <summary>Adds a task to the mission.</summary>
public sealed class InsertTaskCommand : Commands.IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly MissionTask _task;
    private readonly TaskLocation _location;

    /// <summary>Creates an insertion.</summary>
    public InsertTaskCommand(MissionDocument document, MissionTask task, TaskLocation location)
    {
        _document = document;
        _task = task;
        _location = location;
    }

    /// <inheritdoc />
    public string Name => "Add " + _task.Label;
    /// <inheritdoc />
    public void Apply() => _document.Insert(_task, _location);
    /// <inheritdoc />
    public void Undo() => _document.Remove(_task);
}

/// <summary>Deletes a task from the mission.</summary>
public sealed class RemoveTaskCommand : Commands.IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly MissionTask _task;
    private TaskLocation? _location;

    /// <summary>Creates a deletion.</summary>
    public RemoveTaskCommand(MissionDocument document, MissionTask task)
    {
        _document = document;
        _task = task;
    }

    /// <inheritdoc />
    public string Name => "Delete " + _task.Label;
    /// <inheritdoc />
    public void Apply() => _location = _document.Remove(_task);
    /// <inheritdoc />
    public void Undo() => _document.Insert(_task, _location!.Value);
}

/// <summary>Moves a task to another place in the mission.</summary>
public sealed class MoveTaskCommand : Commands.IEditorCommand
{
    private readonly MissionDocument _document;
    private readonly MissionTask _task;
    private readonly TaskLocation _destination;
    private TaskLocation _from;

    /// <summary>Creates a move.</summary>
    public MoveTaskCommand(MissionDocument document, MissionTask task, TaskLocation location)
    {
        _document = document;
        _task = task;
        _destination = location;
    }

    /// <inheritdoc />
    public string Name => "Move " + _task.Label;
    /// <inheritdoc />
    public void Apply() => _from = _document.Move(_task, _destination);
    /// <inheritdoc />
    public void Undo() => _document.Move(_task, _from);
}

/// <summary>What a paste put into a mission.</summary>
public readonly record struct PastedTasks(IReadOnlyList<MissionTask> Tasks, IReadOnlyList<string> Skipped);
