using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// Owns the script variables exported by a run's tasks: binds task members as named QVM variables in
/// a <see cref="NativeRegistry"/> and remembers which task owns each symbol, so a task's symbols can
/// be released together.
/// </summary>
/// <remarks>
/// This class also translates member reads and writes between host-language types and the variable
/// kinds the QVM understands, so a task author exports a member without naming a kind at every site.
/// </remarks>
public sealed class ScriptVarRegistry
{
    /// <summary>
    /// Every symbol bound here is registered in this symbol table; _byTask only records which task
    /// owns it.
    /// </summary>
    private readonly NativeRegistry _symbols;

    /// <summary>The symbols each task is responsible for, in export order.</summary>
    private readonly Dictionary<GameTask, List<string>> _byTask = new();

    public ScriptVarRegistry(NativeRegistry symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        _symbols = symbols;
    }

    /// <summary>Every symbol currently bound, across all tasks.</summary>
    public IEnumerable<string> BoundNames => _byTask.Values.SelectMany(names => names);

    /// <summary>How many symbols are currently bound.</summary>
    public int Count
    {
        get
        {
            int count = 0;
            foreach (List<string> names in _byTask.Values)
            {
                count += names.Count;
            }

            return count;
        }
    }

    /// <summary>
    /// Binds a member through an integer QVM variable of the given byte width.
    /// </summary>
    public string BindInt(GameTask task, string field, Func<int> getter, Action<int> setter, int size = 4)
    {
        return Bind(task, field, new QvmIntegerVariable(getter, setter, size));
    }

    /// <summary>Binds a member through a floating-point QVM variable.</summary>
    public string BindReal(GameTask task, string field, Func<double> getter, Action<double> setter)
    {
        return Bind(task, field, new QvmFloatVariable(getter, setter));
    }

    /// <summary>Binds a member through a fixed-capacity text QVM variable.</summary>
    public string BindText(GameTask task, string field, Func<string?> getter, Action<string?> setter, int capacity)
    {
        return Bind(task, field, new QvmStringVariable(getter, setter, capacity));
    }

    /// <summary>
    /// Binds a boolean member through a one-byte integer variable: true reads as 1, and any non-zero
    /// write sets the member.
    /// </summary>
    public string BindBool(GameTask task, string field, Func<bool> getter, Action<bool> setter)
    {
        ArgumentNullException.ThrowIfNull(getter);
        ArgumentNullException.ThrowIfNull(setter);
        // Bound with a width of one byte; a write of 256 may reach the setter as 0 if the variable
        // truncates to its width.
        return BindInt(task, field, () => getter() ? 1 : 0, value => setter(value != 0), 1);
    }

    /// <summary>
    /// Binds a script status <see cref="ScriptFlag"/>: <c>field</c> carries the live value and its
    /// shadow is bound as <c>shadowField</c>, or a name derived from <c>field</c> when none is given.
    /// The shadow is read-only to scripts: writes to it are ignored.
    /// </summary>
    public void BindFlag(GameTask task, string field, ScriptFlag flag, string? shadowField = null)
    {
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentException.ThrowIfNullOrEmpty(field);

        BindBool(task, field, () => flag.Value, value => flag.Value = value);
        // The setter discards what it is given, so scripts cannot move the shadow; only
        // ScriptFlag's own methods change it.
        BindBool(task, shadowField ?? ShadowNameOf(field), () => flag.Last, _ => { });
    }

    /// <summary>Binds an already built QVM variable under the member's full script symbol.</summary>
    public string Bind(GameTask task, string field, IQvmVariable variable)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(variable);
        ArgumentException.ThrowIfNullOrEmpty(field);

        return BindSymbol(task, task.Name + "." + field, variable);
    }

    /// <summary>
    /// Binds a variable under a symbol that is not the member form, e.g. a world-wide variable.
    /// <paramref name="owner"/> is who the binding belongs to, so <see cref="UnbindAll"/> on that task
    /// removes it.
    /// </summary>
    public string BindGlobal(GameTask owner, string symbol, IQvmVariable variable)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(variable);
        ArgumentException.ThrowIfNullOrEmpty(symbol);

        return BindSymbol(owner, symbol, variable);
    }

    private string BindSymbol(GameTask task, string symbol, IQvmVariable variable)
    {
        // Re-exporting the same member onto a replacement task must be idempotent at the symbol
        // level — the second binding replaces the first rather than duplicating it.
        _symbols.Unregister(symbol);
        _symbols.RegisterVariable(symbol, variable);

        // Ownership moves with the binding: any other task that owned the symbol stops naming it,
        // so its UnbindAll leaves the new binding alone.
        foreach (GameTask other in _byTask.Keys.Where(t => !t.Equals(task)).ToList())
        {
            if (_byTask[other].Remove(symbol) && _byTask[other].Count == 0)
            {
                _byTask.Remove(other);
            }
        }

        if (!_byTask.TryGetValue(task, out List<string>? names))
        {
            names = new List<string>();
            _byTask[task] = names;
        }

        // Rebinding the same symbol for the same task keeps one entry in its list, in its first
        // position.
        if (!names.Contains(symbol))
        {
            names.Add(symbol);
        }

        return symbol;
    }

    /// <summary>
    /// Exports the member-script variables of one task, raising its <see cref="GameTask.IsExported"/>.
    /// Returns <c>false</c> when the task was already exported.
    /// </summary>
    public bool Export(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (task.IsExported)
        {
            return false;
        }

        // The flag is raised before the hooks run, so a re-entrant Export from inside OnExportVars
        // returns false.
        task.IsExported = true;
        task.InvokeExportVars(this);
        return true;
    }

    /// <summary>
    /// Removes the exports of one task and lowers its <see cref="GameTask.IsExported"/>.
    /// Returns <c>false</c> when the task was not exported.
    /// </summary>
    public bool Unexport(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (!task.IsExported)
        {
            return false;
        }

        task.InvokeUnexportVars(this);

        // A task that forgot to unexport still cannot be left behind in this centre, since the
        // symbols were interned here and would otherwise outlive the run.
        UnbindAll(task);
        task.IsExported = false;
        return true;
    }

    /// <summary>
    /// Unexports a task's subtree children first, so a member a child shares with its parent is not
    /// unbound while the parent is still being unexported.
    /// </summary>
    public void UnexportTree(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // Recursive, so the depth of the tree bounds the stack used.
        foreach (GameTask child in root.Children)
        {
            UnexportTree(child);
        }

        if (!Unexport(root))
        {
            // A task never exported still releases what it bound outside the export step.
            UnbindAll(root);
        }
    }

    /// <summary>Removes every symbol owned by a task, for when a script task is purged without unexporting.</summary>
    public void UnbindAll(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (!_byTask.Remove(task, out List<string>? names))
        {
            return;
        }

        foreach (string name in names)
        {
            _symbols.Unregister(name);
        }
    }

    /// <summary>Removes one member's symbol, leaving the task's other exports untouched.</summary>
    public bool Unbind(GameTask task, string field)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentException.ThrowIfNullOrEmpty(field);

        return UnbindSymbol(task, task.Name + "." + field);
    }

    /// <summary>Removes a world-wide symbol bound by <see cref="BindGlobal"/> together with <paramref name="owner"/>'s ownership of it.</summary>
    public bool UnbindGlobal(GameTask owner, string symbol)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrEmpty(symbol);

        return UnbindSymbol(owner, symbol);
    }

    private bool UnbindSymbol(GameTask task, string symbol)
    {
        // A symbol owned by some other task is left registered and reports false.
        if (!_byTask.TryGetValue(task, out List<string>? names) || !names.Remove(symbol))
        {
            return false;
        }

        _symbols.Unregister(symbol);
        // An empty list is dropped so that _byTask holds no task with nothing bound.
        if (names.Count == 0)
        {
            _byTask.Remove(task);
        }

        return true;
    }

    /// <summary>The symbols a task currently owns, in export order, for inspection.</summary>
    public IReadOnlyList<string> GetBoundNames(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A fresh empty list is returned for an unknown task, so callers never get null.
        return _byTask.TryGetValue(task, out List<string>? names) ? names : new List<string>();
    }

    /// <summary>
    /// Reads a bound member's current value, through the same symbol a script reads it by. Returns
    /// <c>false</c> when nothing is bound under <paramref name="symbol"/> or the symbol is not a variable.
    /// </summary>
    public bool TryRead(string symbol, out QvmValue value)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (_symbols.TryResolve(symbol, out QvmSymbol? resolved) && resolved.Kind == QvmSymbolKind.Variable)
        {
            value = resolved.Read();
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The value kind of the variable that backs <paramref name="symbol"/>, or
    /// <see cref="QvmValueKind.None"/> when nothing is bound.
    /// </summary>
    public QvmValueKind GetValueKind(string symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (_symbols.TryResolve(symbol, out QvmSymbol? resolved) && resolved.Variable is { } variable)
        {
            return variable.ValueType;
        }

        return QvmValueKind.None;
    }

    /// <summary>
    /// Writes a bound member's value, through the same symbol a script writes it by.
    /// </summary>
    public bool TryWrite(string symbol, QvmValue value)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (_symbols.TryResolve(symbol, out QvmSymbol? resolved) && resolved.Variable is { } variable)
        {
            // The write's failure reason is discarded; only success is reported.
            return variable.TryWrite(value, out _);
        }

        return false;
    }

    /// <summary>
    /// The default shadow name of a field: <c>isStarting</c> shadows as <c>isLastStarting</c>,
    /// <c>nTickCounter</c> as <c>nLastTickCounter</c>, and anything else takes the plain <c>last</c> prefix.
    /// </summary>
    private static string ShadowNameOf(string field)
    {
        // Ordinal prefix checks: "isOpen" becomes "isLastOpen", "nCount" becomes "nLastCount", and
        // "alarm" becomes "lastalarm" with no change of case. The "is" test runs first, and any
        // name starting with lower-case n, such as "name", becomes "nLastame".
        if (field.StartsWith("is", StringComparison.Ordinal))
        {
            return "isLast" + field[2..];
        }

        if (field.StartsWith('n'))
        {
            return "nLast" + field[1..];
        }

        return "last" + field;
    }
}
