using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Missions;

/// <summary>The editable form of a mission program.
/// <para>
/// A mission file is a sequence of statements the engine runs. Two of those calls - the ones
/// that declare a task's parameters and the ones that create a task - carry a mission by
/// themselves, so this document reads them into <see cref="MissionTask"/> objects while every
/// other statement stays a <see cref="MissionScriptStatement"/>, printed back exactly as the
/// decompiler produced it.
/// </para></summary>
public sealed class MissionDocument
{
    /// <summary>The bound for the ids handed to pasted tasks: a new id is always below it.</summary>
    public const int MaximumTaskId = 4096;

    public const string DeclareFunction = "Task_DeclareParameters";
    public const string NewFunction = "Task_New";

    private readonly QscScript _header;

    public int Version => _header.Version;

    public List<MissionStatement> Statements { get; } = new();

    /// <summary>The parameter layouts this mission declares, keyed by task type. A task whose
    /// type is not declared here keeps its parameters as the raw values it was built with.</summary>
    public Dictionary<string, TaskDeclaration> Declarations { get; }
        = new(StringComparer.Ordinal);

    /// <summary>The tasks the top-level <c>Task_New</c> calls create, without the tree around
    /// them.</summary>
    public IEnumerable<MissionTask> RootTasks => Statements
        .OfType<MissionTaskStatement>().Select(s => s.Task);

    /// <summary>Every task in the document, roots first, then depth first.</summary>
    public IEnumerable<MissionTask> EnumerateTasks() =>
        Statements.OfType<MissionTaskStatement>().SelectMany(s => s.Task.SelfAndSubtree());

    /// <summary>Fires after an edit made through this class.</summary>
    public event Action<MissionChange>? Changed;

    private MissionDocument(QscScript header) => _header = header;

    /// <summary>Bytes → script → document.</summary>
    public static MissionDocument Read(ReadOnlyMemory<byte> image) => Read(QscDecompiler.Decompile(image));

    public static MissionDocument Read(QscScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        var document = new MissionDocument(script);
        foreach (QscStatement statement in script.Statements)
            document.Statements.Add(document.ReadStatement(statement));
        return document;
    }

    /// <summary>The document as a script again, keeping the original header's settings.</summary>
    public QscScript ToScript()
    {
        var statements = new List<QscStatement>();
        statements.AddRange(Statements.Select(WriteStatement));
        // The stack size, locals and file info of the header that was read carry over to the
        // rebuilt script.
        return new QscScript(statements, _header.Version)
        {
            RequestedStackSizeBytes = _header.RequestedStackSizeBytes,
            RequestedMaxLocals = _header.RequestedMaxLocals,
            FileInfo = _header.FileInfo,
        };
    }

    public byte[] ToImage() => QscCompiler.Compile(ToScript());

    /// <summary>Gives a task the declared layout of its type, every parameter reset to an empty
    /// value. Returns false when the type is not declared.</summary>
    public bool ApplyDeclaration(MissionTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (!Declarations.TryGetValue(task.TypeName, out TaskDeclaration? declaration))
            return false;

        task.Declaration = declaration;
        // Nulling this makes the writer emit the new parameters instead of the old raw arguments.
        task.UnnamedArguments = null;
        task.Parameters.Clear();
        foreach (TaskParameterDeclaration parameter in declaration.Parameters)
        {
            // An untyped parameter gets one empty argument. A typed one gets as many as its type
            // takes at length 0.
            int count = parameter.Type is { } type ? ScriptParamTypeInfo.GetArgumentCount(type, 0) : 1;
            QscExpression empty = parameter.Type is { } text && ScriptParamTypeInfo.IsText(text)
                ? new QscStringLiteral(string.Empty)
                : new QscIntLiteral(0);
            task.Parameters.Add(new MissionParameter(parameter, Enumerable.Repeat(empty, count)));
        }
        return true;
    }

    private MissionStatement ReadStatement(QscStatement statement)
    {
        if (statement is QscExpressionStatement { Expression: QscCall call })
        {
            if (call.Name == DeclareFunction && TryReadDeclaration(call, out TaskDeclaration? declaration))
            {
                // A mission may use a task type more than once; the layout is the same the
                // second time, so keep the first.
                Declarations.TryAdd(declaration.TypeName, declaration);
                return new MissionDeclarationStatement(declaration);
            }

            if (call.Name == NewFunction && TryReadTask(call, out MissionTask? task))
                return new MissionTaskStatement(task);
        }

        return new MissionScriptStatement(statement);
    }

    /// <summary><c>Task_DeclareParameters("TypeName","name","type", ...)</c> - a task type name
    /// followed by repeated (parameter name, type name) pairs.</summary>
    private static bool TryReadDeclaration(QscCall call, [NotNullWhen(true)] out TaskDeclaration? declaration)
    {
        declaration = null;
        var values = new string[call.Arguments.Count];
        for (var i = 0; i < values.Length; i++)
            if (!ScriptValues.TryGetString(call.Arguments[i], out values[i])) return false;
        // The type name plus whole (name, type) pairs means the count is odd. For example, 5
        // strings give a type and 2 parameters. An empty call or an even count is not a
        // declaration.
        if (values.Length == 0 || values.Length % 2 == 0) return false;

        // For example, (5 - 1) / 2 = 2 parameters, taken from values 1 and 2, then values 3 and 4.
        var parameters = new TaskParameterDeclaration[(values.Length - 1) / 2];
        for (var i = 0; i < parameters.Length; i++)
            parameters[i] = new TaskParameterDeclaration(values[1 + 2 * i], values[2 + 2 * i]);
        declaration = new TaskDeclaration(values[0], parameters);
        return true;
    }

    /// <summary><c>Task_New(id, "TypeName", label, ...parameters..., child...)</c>. A task
    /// whose parameters do not fit their declared types is still accepted, keeping the raw
    /// arguments.</summary>
    private bool TryReadTask(QscCall call, [NotNullWhen(true)] out MissionTask? task)
    {
        task = null;
        if (call.Arguments.Count < 3
            || !ScriptValues.TryGetString(call.Arguments[1], out string? type)
            || !ScriptValues.TryGetString(call.Arguments[2], out string? label))
            return false;

        // The id is kept as the expression it was written as.
        task = new MissionTask(type, label, -1) { IdExpression = call.Arguments[0] };
        Declarations.TryGetValue(type, out TaskDeclaration? declaration);
        task.Declaration = declaration;

        // A task with children is written with each of them as a trailing argument. Peel
        // trailing task calls off first; whatever is left is exactly the parameter values.
        var end = call.Arguments.Count;
        // Stopping at 3 keeps the id, type and label from being peeled off, even when one of them
        // is itself a Task_New call.
        while (end > 3
               && call.Arguments[end - 1] is QscCall { Name: NewFunction })
            end--;
        List<QscExpression> values = call.Arguments.Take(end).Skip(3).ToList();
        // The split may have added some parameters before failing, so they are cleared before the
        // raw values are kept.
        if (declaration is null || !TrySplit(values, declaration, task.Parameters))
        {
            task.Parameters.Clear();
            task.UnnamedArguments = values;
        }

        for (var i = end; i < call.Arguments.Count; i++)
        {
            // The cast holds because the loop above only stopped at calls named Task_New.
            var child = (QscCall)call.Arguments[i];
            if (!TryReadTask(child, out MissionTask? sub))
            {
                // A trailing call that does not read as a task: hand the whole tail back as
                // plain arguments.
                task.Parameters.Clear();
                // Children read before the failing one were already attached, so their parent link
                // is cut before the list is emptied.
                task.Children.ForEach(c => c.Parent = null);
                task.Children.Clear();
                // This gives back everything after the label, parameters and child calls alike, so
                // writing the task out again reproduces the call argument for argument.
                task.UnnamedArguments = call.Arguments.Skip(3).ToList();
                break;
            }
            task.AddChild(sub, -1);
        }

        return true;
    }

    /// <summary>Shares the values out over the declared parameters. A variable-length
    /// parameter starts with its count. Fails unless every value is used exactly once.</summary>
    private static bool TrySplit(List<QscExpression> values, TaskDeclaration declaration, List<MissionParameter> parameters)
    {
        var position = 0;
        foreach (TaskParameterDeclaration parameter in declaration.Parameters)
        {
            if (parameter.Type is not { } type)
                return false;

            var length = 0;
            // The count of a variable-length parameter must be a readable integer at the current
            // position; otherwise the split fails.
            if (ScriptParamTypeInfo.IsVariableLength(type)
                && (position >= values.Count || !ScriptValues.TryGetInteger(values[position], out length)))
                return false;

            int count = ScriptParamTypeInfo.GetArgumentCount(type, length);
            if (position + count > values.Count)
                return false;

            parameters.Add(new MissionParameter(parameter, values.Skip(position).Take(count)));
            position += count;
        }
        // Values left over after the last parameter mean the layout does not fit, so the caller
        // falls back to the raw arguments.
        return position == values.Count;
    }

    private static QscStatement WriteStatement(MissionStatement statement) => statement switch
    {
        MissionDeclarationStatement declaration => new QscExpressionStatement(WriteDeclaration(declaration.Declaration)),
        MissionTaskStatement task => new QscExpressionStatement(WriteTask(task.Task)),
        MissionScriptStatement script => script.Statement,
        _ => throw new ArgumentException("Unknown statement " + statement.GetType().Name + ".", nameof(statement)),
    };

    private static QscCall WriteDeclaration(TaskDeclaration declaration)
    {
        List<QscExpression> arguments = [new QscStringLiteral(declaration.TypeName)];
        foreach (TaskParameterDeclaration parameter in declaration.Parameters)
        {
            arguments.Add(new QscStringLiteral(parameter.Name));
            arguments.Add(new QscStringLiteral(parameter.TypeName));
        }
        return new QscCall(DeclareFunction, arguments);
    }

    private static QscCall WriteTask(MissionTask task)
    {
        List<QscExpression> arguments =
        [
            task.IdExpression,
            new QscStringLiteral(task.TypeName),
            new QscStringLiteral(task.Label),
        ];
        // Raw arguments win over parameters, so a task that never split keeps its values exactly
        // as read.
        if (task.UnnamedArguments is { } unnamed)
            arguments.AddRange(unnamed);
        else
            foreach (MissionParameter parameter in task.Parameters)
                arguments.AddRange(parameter.Arguments);
        arguments.AddRange(task.Children.Select(WriteTask));
        return new QscCall(NewFunction, arguments);
    }

    /// <summary>Where a task sits: under its parent, or among the document's statements.</summary>
    public TaskLocation Locate(MissionTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Parent is { } parent)
            return new TaskLocation(parent, parent.Children.IndexOf(task));

        // Tasks are matched by reference, so an equal but distinct task is not found.
        int index = Statements.FindIndex(s => s is MissionTaskStatement statement && ReferenceEquals(statement.Task, task));
        if (index < 0)
            throw new ArgumentException($"{task} is not in this document.", nameof(task));
        return new TaskLocation(null, index);
    }

    public bool Contains(MissionTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        MissionTask top = task;
        // Only root tasks are statements, so containment is decided by the task's root.
        while (top.Parent is { } parent)
            top = parent;
        return Statements.Exists(s => s is MissionTaskStatement statement && ReferenceEquals(statement.Task, top));
    }

    public void Insert(MissionTask task, TaskLocation location)
    {
        ArgumentNullException.ThrowIfNull(task);
        Attach(task, location);
        Changed?.Invoke(new MissionChange(MissionChangeKind.Added, task, null));
    }

    public TaskLocation Remove(MissionTask task)
    {
        TaskLocation location = Locate(task);
        Detach(task, location);
        Changed?.Invoke(new MissionChange(MissionChangeKind.Removed, task, null));
        return location;
    }

    public TaskLocation Move(MissionTask task, TaskLocation location)
    {
        // The ancestor check runs before anything is detached, so a move into the task's own
        // subtree leaves the tree untouched instead of making a cycle.
        for (MissionTask? ancestor = location.Parent; ancestor != null; ancestor = ancestor.Parent)
            if (ReferenceEquals(ancestor, task))
                throw new InvalidOperationException($"{task} cannot be moved inside itself.");

        // The old location is taken before detaching and returned, so a caller can move the task
        // back.
        TaskLocation previous = Locate(task);
        Detach(task, previous);
        Attach(task, location);
        Changed?.Invoke(new MissionChange(MissionChangeKind.Moved, task, null));
        return previous;
    }

    /// <summary>Replaces a parameter's arguments and returns the ones it had.</summary>
    public QscExpression[] SetArguments(MissionTask task, string parameter, IReadOnlyList<QscExpression> arguments)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(arguments);
        MissionParameter target = task.FindParameter(parameter)
            ?? throw new ArgumentException($"{task} has no parameter '{parameter}'.", nameof(parameter));

        bool variable = target.Declaration.Type is { } type && ScriptParamTypeInfo.IsVariableLength(type);
        // A fixed-length parameter must keep its argument count or the layout stops fitting. A
        // variable-length one may change it.
        if (!variable && arguments.Count != target.Arguments.Count)
            throw new ArgumentException($"'{parameter}' takes {target.Arguments.Count} arguments, not {arguments.Count}.", nameof(arguments));

        QscExpression[] previous = target.Arguments.ToArray();
        target.Arguments.Clear();
        target.Arguments.AddRange(arguments);
        Changed?.Invoke(new MissionChange(MissionChangeKind.Parameter, task, parameter));
        return previous;
    }

    /// <summary>Sets a task's label and id and returns the ones it had.</summary>
    public (string, QscExpression) SetIdentity(MissionTask task, string label, QscExpression id)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(id);
        (string, QscExpression) previous = (task.Label, task.IdExpression);
        task.Label = label;
        task.IdExpression = id;
        Changed?.Invoke(new MissionChange(MissionChangeKind.Identity, task, null));
        return previous;
    }

    /// <summary>Adds a declaration after the last one the document has. Returns false when
    /// the type is already declared.</summary>
    public bool Declare(TaskDeclaration declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        if (Declarations.ContainsKey(declaration.TypeName))
            return false;

        // FindLastIndex gives -1 when there is no declaration yet, so the new one goes first.
        int index = Statements.FindLastIndex(s => s is MissionDeclarationStatement) + 1;
        Statements.Insert(index, new MissionDeclarationStatement(declaration));
        Declarations[declaration.TypeName] = declaration;
        return true;
    }

    public bool Undeclare(string typeName)
    {
        // Only the first matching statement is removed. Tasks of that type are left as they are.
        int index = Statements.FindIndex(s => s is MissionDeclarationStatement statement && statement.Declaration.TypeName == typeName);
        if (index < 0)
            return false;

        Statements.RemoveAt(index);
        Declarations.Remove(typeName);
        return true;
    }

    private void Attach(MissionTask task, TaskLocation location)
    {
        if (location.Parent is { } parent)
        {
            parent.AddChild(task, location.Index);
            return;
        }
        // Out-of-range indexes are clamped: a negative index inserts first, and one past the end
        // appends.
        Statements.Insert(Math.Clamp(location.Index, 0, Statements.Count), new MissionTaskStatement(task));
    }

    private void Detach(MissionTask task, TaskLocation from)
    {
        if (from.Parent is { } parent)
        {
            parent.RemoveChild(task);
            return;
        }
        Statements.RemoveAt(from.Index);
    }

    /// <summary>Prints tasks as script text: a declaration for every type among them that
    /// this document declares, then one <c>Task_New</c> call per task.</summary>
    public string WriteTasks(IEnumerable<MissionTask> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        MissionTask[] roots = tasks.ToArray();
        var statements = new List<QscStatement>();
        // Declarations come before the tasks so that reading the text back can find the layouts.
        // Only types this document declares are written.
        foreach (string type in roots.SelectMany(t => t.SelfAndSubtree()).Select(t => t.TypeName).Distinct(StringComparer.Ordinal))
            if (Declarations.TryGetValue(type, out TaskDeclaration? declaration))
                statements.Add(new QscExpressionStatement(WriteDeclaration(declaration)));
        statements.AddRange(roots.Select(t => new QscExpressionStatement(WriteTask(t))));
        return QscPrinter.Print(new QscScript(statements, Version));
    }

    /// <summary>Reads the tasks out of script text. A task using a type the text declares but
    /// this document does not is left out, and that type is reported instead.</summary>
    public PastedTasks ReadTasks(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        QscScript script = QscParser.ParseScript(text, Version);
        var tasks = new List<MissionTask>();
        var rejected = new List<string>();
        HashSet<string> foreign = ForeignTypes(script);

        foreach (QscStatement statement in script.Statements)
            if (statement is QscExpressionStatement { Expression: QscCall call }
                && call.Name == NewFunction
                && TryReadTask(call, out MissionTask? task))
            {
                // One foreign type anywhere in a tree rejects the whole tree, and only the first
                // such type is reported for it.
                MissionTask? unknown = task.SelfAndSubtree().FirstOrDefault(t => foreign.Contains(t.TypeName));
                if (unknown != null)
                    rejected.Add(unknown.TypeName);
                else
                    tasks.Add(task.Clone());
            }

        return new PastedTasks(tasks, rejected);
    }

    /// <summary>The types the script declares that this document does not. Declarations are
    /// collected in a pass of their own, so a type counts as foreign wherever its declaration sits
    /// in the text.</summary>
    private HashSet<string> ForeignTypes(QscScript script)
    {
        var foreign = new HashSet<string>(StringComparer.Ordinal);
        foreach (QscStatement statement in script.Statements)
            if (statement is QscExpressionStatement { Expression: QscCall call }
                && call.Name == DeclareFunction
                && call.Arguments.Count > 0
                && ScriptValues.TryGetString(call.Arguments[0], out string? type)
                && !Declarations.ContainsKey(type))
                foreign.Add(type);
        return foreign;
    }

    /// <summary>Reads the tasks out of script text and gives every one with an id a new id
    /// no task of this document has, rewriting references among them to match.
    /// <paramref name="original"/> maps each new id to the one it replaced.</summary>
    public PastedTasks ReadTasksAsNew(string text, out IReadOnlyDictionary<int, int> original)
    {
        PastedTasks pasted = ReadTasks(text);
        // The text is read a second time to get uncloned tasks whose ids are the ones written in
        // the text. They serve as the sources the copies are paired with.
        // Trees using a type the text declares but this document does not are left out here too,
        // as they are from the paste.
        QscScript script = QscParser.ParseScript(text, Version);
        HashSet<string> foreign = ForeignTypes(script);
        var read = new List<MissionTask>();
        foreach (QscStatement statement in script.Statements)
            if (statement is QscExpressionStatement { Expression: QscCall call }
                && call.Name == NewFunction
                && TryReadTask(call, out MissionTask? task)
                && !task.SelfAndSubtree().Any(t => foreign.Contains(t.TypeName)))
                read.Add(task);

        var renumbered = new Dictionary<int, int>();
        var originals = new Dictionary<int, int>();
        // Ids below 0 are not real ids and never block a new one.
        var used = new HashSet<int>(EnumerateTasks().Select(t => t.Id).Where(id => id >= 0));
        var next = 1;
        var pairs = new List<(MissionTask Copy, MissionTask Source)>();

        // The read tasks are the pasted ones before cloning, in the same order, so each copy pairs
        // with the read task at its place.
        foreach ((MissionTask copy, MissionTask source) in pasted.Tasks.Zip(read))
            // Zip pairs the two trees node by node in the same depth-first order, which relies
            // on the copy having the same shape as its source.
            pairs.AddRange(copy.SelfAndSubtree().Zip(source.SelfAndSubtree()));

        foreach ((MissionTask copy, MissionTask source) in pairs.Where(p => p.Source.Id >= 0))
        {
            // New ids are handed out from 1 upwards, skipping used ones. Once 4096 is reached, the
            // remaining copies keep their old ids.
            while (next < MaximumTaskId && used.Contains(next))
                next++;
            if (next >= MaximumTaskId)
                break;
            used.Add(next);
            // Keying by old id means two sources with the same id both map to the later new id.
            renumbered[source.Id] = next;
            originals[next] = source.Id;
            copy.Id = next;
        }

        // References are rewritten only after every id is assigned, so a task can point at one
        // pasted after it.
        foreach ((MissionTask copy, MissionTask _) in pairs)
            foreach (MissionParameter parameter in copy.Parameters)
                for (var i = 0; i < parameter.Arguments.Count; i++)
                    parameter.Arguments[i] = Follow(copy.TypeName, parameter, parameter.Arguments[i], pairs, renumbered);

        original = originals;
        return pasted;
    }

    /// <summary>An argument after renumbering: a task reference by id gets the new id, and a
    /// text naming tasks as <c>Type_Id</c> gets their new names.</summary>
    private static QscExpression Follow(string type, MissionParameter parameter, QscExpression argument,
        List<(MissionTask Copy, MissionTask Source)> pairs, Dictionary<int, int> renumbered)
    {
        // An integer argument in a reference slot is changed only when its id was renumbered. Ids
        // outside the paste stay as written.
        if (TaskPinHints.TryGetReference(type, parameter.Name, out ScriptType _)
            && ScriptValues.TryGetInteger(argument, out int id)
            && renumbered.TryGetValue(id, out int renamed))
            return ScriptValues.Integer(renamed);

        // Only String-typed parameters are searched for names, and empty text is returned
        // unchanged.
        if (parameter.Declaration.Type.GetValueOrDefault() != ScriptParamType.LevelExpression
            || !ScriptValues.TryGetString(argument, out string? text)
            || text.Length == 0)
            return argument;

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((MissionTask Copy, MissionTask Source) pair in pairs.Where(p => p.Source.Id >= 0 && renumbered.ContainsKey(p.Source.Id)))
        {
            MissionTask source = pair.Source;
            // For example, with Goal_12 renumbered to 1, "Goal_12" becomes "Goal_1".
            string from = string.Create(CultureInfo.InvariantCulture, $"{source.TypeName}_{source.Id}");
            string to = string.Create(CultureInfo.InvariantCulture, $"{source.TypeName}_{renumbered[source.Id]}");
            names[from] = to;
        }
        if (names.Count == 0)
            return argument;

        // Word boundaries stop Goal_1 from matching inside Goal_12. A single alternation pass
        // means a replaced name is never replaced again when two ids swap.
        string pattern = @"\b(?:" + string.Join("|", names.Keys.Select(Regex.Escape)) + @")\b";
        string followed = Regex.Replace(text, pattern, m => names[m.Value], RegexOptions.CultureInvariant);
        // The original expression is returned when nothing changed.
        return followed == text ? argument : new QscStringLiteral(followed);
    }
}
