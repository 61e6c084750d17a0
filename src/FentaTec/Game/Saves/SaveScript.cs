using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Saves;

/// <summary>
/// Reads and writes a save as the script of statements the game runs: a header, then one
/// <see cref="DefineTaskState"/> statement per saved state.
/// </summary>
public static class SaveScript
{
    /// <summary>Defines one task's state.</summary>
    public const string DefineTaskState = "DefineTaskState";

    /// <summary>A save's format version, its mission and its time.</summary>
    public const string SaveGameInfo = "SaveGameInfo";

    /// <summary>The statement that ends the header each save writes.</summary>
    public const string BreakScript = "BreakScript";

    /// <summary>Writes a whole task hierarchy.</summary>
    /// <remarks>
    /// Parts not saved with their parent are written before the task's children, the others after
    /// them, and the task's own state last. The sections follow the hierarchy.
    /// </remarks>
    public static string? Create(GameTask root, SaveInfo info, SaveContext context)
    {
        // Create returns null for an invalid header before anything is written, so a caller never
        // gets a partial save.
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(context);
        if (!info.IsValid) return null;

        // Order matters: the header comes first so Check can stop at BreakScript, task states
        // follow, and sections come last.
        var stream = new StringBuilder();
        stream.Append(Header(info));
        // Ids are gathered from the level above the root, not from the root, so references to
        // tasks outside the saved subtree still resolve.
        var writer = new Writer(context.States, Ids(LevelRoot(root), context), stream);
        writer.Serialize(root);
        foreach (var section in context.Sections) stream.Append(section.Write());
        return stream.ToString();
    }

    /// <summary>Writes one instance of one part, standing on its own.</summary>
    public static string? CreatePart(GameTask owner, string partType, SaveInfo info, SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(partType);
        ArgumentNullException.ThrowIfNull(context);

        SavedPart? part = null;
        if (info.IsValid)
            part = context.States.PartsOf(owner).FirstOrDefault(p => p.TypeName == partType);
        if (part is null) return null;

        // The owner must have an id because the part is written with the owner itself as its
        // anchor; without one there is nothing to locate it by.
        var byId = Ids(LevelRoot(owner), context);
        if (!byId.ContainsKey(owner)) return null;

        var stream = new StringBuilder();
        stream.Append(Header(info));
        // A single part written alone is the first of its type, so its place follows the owner's
        // present children of that type.
        new Writer(context.States, byId, stream).WritePart(owner, owner, part, ChildrenOfType(owner, partType, context.States).Count());
        return stream.ToString();
    }

    /// <summary>
    /// The type path of each defined state, as the script writes it.
    /// </summary>
    public static IReadOnlyList<string> TaskPaths(ReadOnlyMemory<byte> file)
    {
        var paths = new List<string>();
        Run(file, [], false, (name, call) =>
        {
            if (name != DefineTaskState || call.Count < 3) return;
            // A state path holds the anchor's id, the anchor's type, the level count, then a type
            // and place per level, so types sit at the odd indices. For example, levels = 2 gives
            // the types at indices 1, 3 and 5.
            var levels = call.GetInt32(2);
            // Indices past the end are dropped, so a truncated call yields a shorter path instead
            // of failing.
            paths.Add(string.Join('/', Enumerable.Range(0, levels + 1).Select(i => 1 + i * 2)
                .Where(i => i < call.Count)
                .Select(call.GetText)));
        });
        return paths;
    }

    /// <summary>
    /// Invariant culture keeps the numbers free of group separators, so they parse the same on any
    /// machine.
    /// </summary>
    static string Header(SaveInfo info) => string.Create(CultureInfo.InvariantCulture,
        $"{SaveGameInfo}({info.Version}, {info.MissionId}, {info.Ticks});\r\n{BreakScript}();\r\n");

    /// <summary>Reference identities by the task they name, and the root's too.</summary>
    /// <remarks>
    /// A root with no id of its own takes <see cref="SaveContext.RootId"/> when one is set.
    /// </remarks>
    static Dictionary<GameTask, int> Ids(GameTask root, SaveContext context)
    {
        // Tasks are keyed by reference, so two tasks that compare equal still keep separate ids.
        var byId = new Dictionary<GameTask, int>(ReferenceEqualityComparer.Instance);
        // The root's context id is added first, so it wins over any later TryAdd.
        if (root.Id == -1 && context.RootId is int id) byId.Add(root, id);
        foreach (var task in root.Descendants().Prepend(root))
            if (task.Id != -1) byId.TryAdd(task, task.Id);
        return byId;
    }

    /// <summary>The nearest level above a task, or the top of its hierarchy.</summary>
    static GameTask LevelRoot(GameTask task)
    {
        var root = task;
        while (root.Parent is { } parent && root is not LevelTask) root = parent;
        return root;
    }

    /// <summary>A parent's present children of one type, in order.</summary>
    static IEnumerable<GameTask> ChildrenOfType(GameTask parent, string type, ISaveStates states) =>
        parent.Children.Where(c => !c.IsDeleted && c.Type.Name == type && states.IsPresent(c));

    /// <summary>
    /// Reads a save's header, stopping at its <see cref="BreakScript"/> statement.
    /// </summary>
    public static SaveInfo Check(ReadOnlyMemory<byte> file, SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var info = default(SaveInfo);
        // Sections are passed so a compiled script has their natives bound even when only the
        // header is wanted.
        Run(file, context.Sections, headerOnly: true, (name, call) =>
        {
            // If the header appears more than once, the last SaveGameInfo wins; a script without
            // one leaves the default info, which is not valid.
            if (name == SaveGameInfo) info = ReadInfo(call, context);
        });
        return info;
    }

    /// <summary>Takes the header of a save's script. What else is defined is not read.</summary>
    public static SaveInfo Check(string script, SaveContext context)
    {
        ArgumentNullException.ThrowIfNull(script);
        return Check(Encoding.Latin1.GetBytes(script), context);
    }

    /// <summary>Reads a saved task hierarchy onto one loaded from its open file.</summary>
    /// <remarks>
    /// A file whose header is not valid comes back with nothing else read from it.
    /// </remarks>
    public static SaveInfo Load(ReadOnlyMemory<byte> file, GameTask root, SaveContext context,
        ICollection<string>? misread = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(context);

        // The header is read in a separate pass, so the file is run twice when the header is
        // valid.
        var info = Check(file, context);
        if (!info.IsValid) return info;

        // When two tasks share an id, the first one found keeps it.
        var byId = new Dictionary<int, GameTask>();
        foreach (var (task, id) in Ids(LevelRoot(root), context))
            byId.TryAdd(id, task);

        var reader = new Reader(context.States, byId, misread);
        Run(file, context.Sections, headerOnly: false, (name, call) =>
        {
            if (name == DefineTaskState)
            {
                reader.Define(call);
                return;
            }
            var section = context.Sections.FirstOrDefault(s => s.CallName == name);
            section?.Read(call);
        });

        // Sections finish before the task states, and Done runs after every statement has been
        // read, so LoadDone can see the states that other statements referenced.
        foreach (var section in context.Sections) section.LoadDone();
        Done(root, context.States);
        return info;
    }

    /// <inheritdoc cref="Load(ReadOnlyMemory{byte}, GameTask, SaveContext, ICollection{string}?)"/>
    public static SaveInfo Load(string script, GameTask root, SaveContext context,
        ICollection<string>? misread = null)
    {
        ArgumentNullException.ThrowIfNull(script);
        return Load(Encoding.Latin1.GetBytes(script), root, context, misread);
    }

    static SaveInfo ReadInfo(ISaveArguments call, SaveContext context)
    {
        if (call.Count < 3) return default;
        // A save is valid only when its version is at least the version the context expects; a
        // call with fewer than three arguments gives the default info, which is invalid.
        return new(call.GetInt32(0), call.GetInt32(1), call.GetInt32(2), call.GetInt32(0) >= context.Version);
    }

    /// <summary>
    /// Tells every state below a task, children first, that a load has finished.
    /// </summary>
    static void Done(GameTask task, ISaveStates states)
    {
        // Deleted children are skipped, along with everything below them.
        foreach (var child in task.Children)
            if (!child.IsDeleted)
                Done(child, states);

        foreach (var part in states.PartsOf(task)) part.State.LoadDone();
        states.StateOf(task)?.LoadDone();
    }

    /// <summary>
    /// Runs a text or compiled script, handing each statement to <paramref name="onCall"/>.
    /// </summary>
    static void Run(ReadOnlyMemory<byte> file, IReadOnlyList<ISaveSection> sections, bool headerOnly,
        Action<string, ISaveArguments> onCall)
    {
        // Anything that is not a compiled program is read as Latin-1 text, so every byte maps to
        // one character and nothing is lost.
        if (!QvmProgram.IsQvm(file.Span))
        {
            foreach (var statement in Statements(Encoding.Latin1.GetString(file.Span)))
                if (SaveScript.TextArguments.TryParse(statement, out var name, out var arguments))
                {
                    // In text mode, BreakScript is passed to onCall like any other statement when
                    // the whole file is being read.
                    if (name == BreakScript && headerOnly) return;
                    onCall(name, arguments);
                }
            return;
        }

        QvmProgram program;
        // A compiled file that cannot be read yields no statements at all, so Check returns an
        // invalid header.
        try { program = QvmProgram.Read(file); }
        catch (QvmFormatException) { return; }

        var natives = new NativeRegistry();
        natives.RegisterConstant("TRUE", 1);
        natives.RegisterConstant("FALSE", 0);

        // The BreakScript native captures this variable. It is only called while Run executes, and
        // by then the variable has been assigned.
        QvmInterpreter? machine = null;
        foreach (var name in sections.Select(s => s.CallName).Append(SaveGameInfo).Append(DefineTaskState))
            natives.RegisterFunction(name, call =>
            {
                onCall(name, new CompiledArguments(call));
                return QvmValue.Zero;
            });
        natives.RegisterFunction(BreakScript, _ =>
        {
            // A full load runs straight past BreakScript and carries on.
            if (headerOnly) machine?.Break();
            return QvmValue.Zero;
        });

        // Any other symbol the script calls is answered with zero.
        foreach (var symbol in program.SymbolNames)
            if (symbol is { Length: > 0 } && !natives.Contains(symbol))
                natives.RegisterFunction(symbol, _ => QvmValue.Zero);

        machine = new QvmInterpreter(program, natives);
        machine.Run();
    }

    /// <summary>The script's statements, each ending with an unquoted <c>;</c>.</summary>
    /// <remarks>
    /// Text after the last <c>;</c> is dropped.
    /// </remarks>
    static IEnumerable<string> Statements(string script)
    {
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < script.Length; i++)
        {
            var ch = script[i];
            // An escaped character is kept together with its backslash, so an escaped quote does
            // not toggle quoting and an escaped ; does not end the statement. TextArguments
            // decodes the escape later.
            if (quoted && ch == '\\' && i + 1 < script.Length) { current.Append(ch).Append(script[++i]); continue; }
            if (ch == '"') quoted = !quoted;
            if (ch == ';' && !quoted)
            {
                // Blank statements, such as the gap between ;; are skipped.
                var finished = current.ToString().Trim();
                if (finished.Length > 0) yield return finished;
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
    }

    sealed class Writer(ISaveStates states, IReadOnlyDictionary<GameTask, int> ids, StringBuilder text)
    {
        public void Serialize(GameTask task)
        {
            // Parts are fetched once, so both passes number them from the same list.
            var parts = states.PartsOf(task);
            WriteParts(task, parts, withParent: false);
            foreach (var child in task.Children)
                if (!child.IsDeleted && states.IsPresent(child))
                    Serialize(child);
            WriteParts(task, parts, withParent: true);

            // The state comes last.
            var state = states.StateOf(task);
            if (state is not { IsSaved: true }) return;
            // A state saved with its parent is anchored at the nearest ancestor that has an id.
            // Any other state needs an id of its own, and is not written without one.
            var anchor = state.IsSavedWithParent ? NearestWithId(task.Parent) : ids.ContainsKey(task) ? task : null;
            if (anchor is null) return;

            var writer = new StateWriter(Reference);
            state.WriteState(writer);
            text.Append(DefineTaskState).Append('(').Append(Hierarchy(anchor, task)).Append(writer.Arguments).Append(");\n");
        }

        public void WritePart(GameTask anchor, GameTask owner, SavedPart part, int place)
        {
            var writer = new StateWriter(Reference);
            part.State.WriteState(writer);
            text.Append(DefineTaskState).Append('(').Append(PartHierarchy(anchor, owner, part, place))
                .Append(writer.Arguments).Append(");\n");
        }

        void WriteParts(GameTask owner, IReadOnlyList<SavedPart> parts, bool withParent)
        {
            var places = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var part in parts)
            {
                // A part's place continues after the owner's present children of the same type.
                // For example, with 2 such children, the first part of that type gets place 2 and
                // the next gets 3.
                if (!places.TryGetValue(part.TypeName, out var place)) place = ChildrenOfType(owner, part.TypeName, states).Count();
                // The count advances for skipped parts too, so places stay the same whichever pass
                // writes a part. The reader relies on this.
                places[part.TypeName] = place + 1;

                if (part.State.IsSavedWithParent != withParent || !part.State.IsSaved) continue;
                var anchor = withParent ? NearestWithId(owner) : owner;
                if (anchor is not null) WritePart(anchor, owner, part, place);
            }
        }

        GameTask? NearestWithId(GameTask? from)
        {
            for (var task = from; task is not null; task = task.Parent)
                if (ids.ContainsKey(task)) return task;
            return null;
        }

        string Reference(GameTask target) =>
            NearestWithId(target) is { } anchor ? Hierarchy(anchor, target) : "-1";

        string Hierarchy(GameTask anchor, GameTask task)
        {
            // The task's own id, or -1 if it has none, closes the path. Readers skip it.
            return Steps(anchor, task, 0).Append(CultureInfo.InvariantCulture, $", {ids.GetValueOrDefault(task, -1)}").ToString();
        }

        string PartHierarchy(GameTask anchor, GameTask owner, SavedPart part, int place)
        {
            // A part adds one level beyond its owner: its type and place, then its id.
            return Steps(anchor, owner, 1).Append(CultureInfo.InvariantCulture, $", \"{part.TypeName}\", {place}, {part.Id}").ToString();
        }

        StringBuilder Steps(GameTask anchor, GameTask task, int extraLevels)
        {
            var steps = new List<GameTask>();
            for (var step = task; step is not null && step != anchor; step = step.Parent) steps.Add(step);
            steps.Reverse();

            var text = new StringBuilder();
            // An example output is 5, "Level", 2, "Squad", 0, "Guard", 1, where the 2 is the
            // number of type and place pairs that follow.
            text.Append(CultureInfo.InvariantCulture, $"{ids.GetValueOrDefault(anchor, -1)}, \"{anchor.Type.Name}\", {steps.Count + extraLevels}");
            foreach (var step in steps)
            {
                var type = step.Type.Name;
                // The place is the count of present siblings of the same type that come before the
                // task.
                var place = step.Parent is { } parent
                    ? ChildrenOfType(parent, type, states).TakeWhile(c => c != step).Count()
                    : 0;
                text.Append(CultureInfo.InvariantCulture, $", \"{type}\", {place}");
            }
            return text;
        }
    }

    sealed class Reader(ISaveStates states, IReadOnlyDictionary<int, GameTask> byId, ICollection<string>? misread)
    {
        public void Define(ISaveArguments call)
        {
            var next = 0;
            var state = FindState(call, ref next);
            if (state is null) return;

            var reader = new StateReader(call, next, r => FindReference(call, r));
            state.ReadState(reader);
            // Any difference between the arguments the state consumed and the ones the call holds
            // is reported; the state is still kept.
            if (reader.Next != call.Count)
                misread?.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{state.GetType().Name} read {reader.Next - next} of {call.Count - next}"));
        }

        ISavedState? FindState(ISaveArguments call, ref int next)
        {
            // A path needs at least an id, a type and a level count.
            if (call.Count < next + 3) return null;
            var anchor = Anchor(call, ref next);

            var levels = call.GetInt32(next++);
            // With zero levels, the anchor itself is the state's task.
            var state = levels == 0 && anchor is not null ? states.StateOf(anchor) : null;
            for (var i = 0; i < levels; i++)
            {
                var type = call.GetText(next++);
                var place = call.GetInt32(next++);
                // Once the anchor is lost, the remaining pairs are still consumed so that next
                // stays aligned.
                if (anchor is null) continue;

                var child = ChildrenOfType(anchor, type, states).Skip(place).FirstOrDefault();
                if (i < levels - 1) { anchor = child; continue; }

                if (child is not null) { state = states.StateOf(child); continue; }

                // The last level's place may be past the present children; the excess picks a part
                // of that type, mirroring WriteParts.
                var extra = place - ChildrenOfType(anchor, type, states).Count();
                var part = extra >= 0 ? states.PartsOf(anchor).Where(p => p.TypeName == type).Skip(extra).FirstOrDefault() : null;
                // With no matching part, a new one is recreated using the id written after the
                // path. A negative excess means a child that is missing, and it is recreated as
                // well.
                state = part is not null ? part.State : states.Recreate(anchor, type, call.GetInt32(next));
            }
            next++; // what the script has saved this state's task as
            return state;
        }

        GameTask? Find(ISaveArguments call, ref int next)
        {
            if (call.Count < next + 3) return null;
            var task = Anchor(call, ref next);
            var levels = call.GetInt32(next++);
            for (var i = 0; i < levels; i++)
            {
                var type = call.GetText(next++);
                var place = call.GetInt32(next++);
                task = task is null ? null : ChildrenOfType(task, type, states).Skip(place).FirstOrDefault();
            }
            next++; // the id the script saved the task under
            return task;
        }

        GameTask? Anchor(ISaveArguments call, ref int next)
        {
            var id = call.GetInt32(next++);
            var type = call.GetText(next++);
            // The anchor counts only when the task with that id still has the saved type.
            return byId.GetValueOrDefault(id) is { } task && task.Type.Name == type ? task : null;
        }

        /// <summary>A task written by reference, read from where the reader stands.</summary>
        /// <remarks>The arguments the reference takes are skipped on the reader.</remarks>
        GameTask? FindReference(ISaveArguments call, StateReader reader)
        {
            var next = reader.Next;
            // Find works on a copy of the position; the loop below then moves the reader past the
            // same arguments.
            var task = Find(call, ref next);
            while (reader.Next < next) reader.Int();
            return task;
        }
    }

    /// <summary>A statement of a compiled script.</summary>
    sealed class CompiledArguments(QvmCallContext call) : ISaveArguments
    {
        public int Count => call.ArgumentCount;
        public int GetInt32(int index) => call.GetInt32(index);
        public double GetReal(int index) => call.GetSingle(index);
        public string GetText(int index) => call.GetString(index);
    }

    /// <summary>
    /// One statement's arguments, read from its text.
    /// </summary>
    /// <remarks>
    /// A comma ends one, spaces outside quotes are dropped, and a quote opens and closes text holding
    /// either. The quotes are dropped but their being there is kept, so a quoted argument never reads
    /// as a number.
    /// </remarks>
    sealed class TextArguments : ISaveArguments
    {
        readonly List<(string Text, bool IsQuoted)> _arguments = [];

        public int Count => _arguments.Count;

        public static bool TryParse(string statement, out string name, [NotNullWhen(true)] out TextArguments? arguments)
        {
            var open = statement.IndexOf('(', StringComparison.Ordinal);
            var close = statement.LastIndexOf(')');
            name = open > 0 ? statement[..open].Trim() : string.Empty;
            arguments = null;
            if (open <= 0 || close <= open) return false;

            arguments = new TextArguments();
            var current = new StringBuilder();
            var quoted = false;
            var wasQuoted = false;
            for (var i = open + 1; i < close; i++)
            {
                var ch = statement[i];
                if (quoted && ch == '\\' && i + 1 < close)
                {
                    // Only n, r and t have special meaning; any other escaped character stands for
                    // itself.
                    current.Append(statement[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var other => other });
                    continue;
                }
                // Quoting can open and close several times within one argument, and the argument
                // still counts as quoted.
                if (ch == '"') { quoted = !quoted; wasQuoted = true; continue; }
                if (ch == ',' && !quoted) { arguments.Add(current, wasQuoted); wasQuoted = false; continue; }
                if (!quoted && char.IsWhiteSpace(ch)) continue;
                current.Append(ch);
            }
            // Empty parentheses hold no argument; a comma after the last argument adds an empty one.
            if (current.Length > 0 || wasQuoted || arguments.Count > 0) arguments.Add(current, wasQuoted);
            return true;
        }

        public int GetInt32(int index)
        {
            if (!TryNumber(index, out var text)) return 0;
            // Hex goes through uint, so 0xFFFFFFFF reads as -1.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? (int)hex : 0;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
            // A real number is truncated toward zero, so 2.9 reads as 2. Unparsable text reads as
            // 0.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? (int)real : 0;
        }

        public double GetReal(int index)
        {
            if (!TryNumber(index, out var text)) return 0;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return GetInt32(index);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? real : 0;
        }

        public string GetText(int index) =>
            index >= 0 && index < _arguments.Count ? _arguments[index].Text : string.Empty;

        void Add(StringBuilder current, bool isQuoted)
        {
            // Quoted text keeps its spaces, while unquoted text is trimmed.
            _arguments.Add((isQuoted ? current.ToString() : current.ToString().Trim(), isQuoted));
            current.Clear();
        }

        /// <summary>An argument that is not quoted is read as a number.</summary>
        /// <remarks>
        /// <c>TRUE</c> reads as <c>1</c> and <c>FALSE</c> as <c>0</c>, as the compiled machine binds them.
        /// </remarks>
        bool TryNumber(int index, out string text)
        {
            text = string.Empty;
            if (index < 0 || index >= _arguments.Count || _arguments[index].IsQuoted) return false;
            text = _arguments[index].Text switch { "TRUE" => "1", "FALSE" => "0", var value => value };
            return true;
        }
    }
}
