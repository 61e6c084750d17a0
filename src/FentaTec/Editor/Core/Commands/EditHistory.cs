namespace FentaTec.Editor.Core.Commands;

/// <summary>Undo and redo, with edits that belong together undone as one step.</summary>
public sealed class EditHistory
{
    readonly List<IEditorCommand> _done = new();

    readonly List<IEditorCommand> _undone = new();

    /// <summary>Open transactions, innermost on top.</summary>
    readonly Stack<(string Name, List<IEditorCommand> Commands)> _transactions = new();

    /// <summary>
    /// The command on top of the done list at the last save; null when nothing had been done then.
    /// </summary>
    IEditorCommand? _savePoint;

    /// <summary>
    /// Set once redo entries are dropped while the save point was among them, since that state can
    /// no longer be reached by undo or redo.
    /// </summary>
    bool _savePointLost;

    /// <summary>
    /// True right after a record, so the next command may fold into the last one; undo, redo, save
    /// and commits all close it.
    /// </summary>
    bool _mergeOpen;

    /// <summary>Raised whenever what can be undone or redone changes.</summary>
    public event Action? Changed;

    /// <summary>What has been done, oldest first.</summary>
    public IReadOnlyList<IEditorCommand> Done => _done;

    /// <summary>What has been undone, oldest first.</summary>
    public IReadOnlyList<IEditorCommand> Undone => _undone;

    /// <summary>Whether there is anything to undo; never while a transaction is open.</summary>
    public bool CanUndo => _done.Count > 0 && _transactions.Count == 0;

    /// <summary>Whether there is anything to redo.</summary>
    public bool CanRedo => _undone.Count > 0 && _transactions.Count == 0;

    /// <summary>The name of the change an undo would take back, for the Edit menu.</summary>
    public string? UndoName => CanUndo ? _done[^1].Name : null;

    /// <summary>The name of the change a redo would bring back.</summary>
    public string? RedoName => CanRedo ? _undone[^1].Name : null;

    /// <summary>Whether the document differs from its state at the last save.</summary>
    public bool IsDirty =>
        _savePointLost || !ReferenceEquals(_savePoint, _done.Count > 0 ? _done[^1] : null);

    /// <summary>
    /// Does a command, records it and clears what had been undone; the first of a run of
    /// similar ones may absorb the rest.
    /// </summary>
    public void Execute(IEditorCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        command.Apply();
        Record(command);
    }

    /// <summary>Records a command that has already been done, for what a control did itself.</summary>
    public void Record(IEditorCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Inside a transaction the command only joins the innermost open one; redo entries stay
        // until the transaction commits.
        if (_transactions.TryPeek(out var open))
        {
            open.Commands.Add(command);

            return;
        }

        // The command at the save point never absorbs more, so an edit after saving always leaves
        // the document dirty.
        if (!(_mergeOpen && _done.Count > 0 && !ReferenceEquals(_done[^1], _savePoint) && _done[^1].TryMerge(command)))
        {
            _done.Add(command);
        }

        // Any new record makes the undone commands unreachable.
        DropRedo();

        _mergeOpen = true;

        Changed?.Invoke();
    }

    /// <summary>Ends a run of similar edits, so the next one is undone separately.</summary>
    public void BreakMerge() => _mergeOpen = false;

    /// <summary>
    /// Gathers what is done until it is disposed into one change to undo; none of it records
    /// on its own, and a transaction holding nothing records nothing.
    /// </summary>
    public IDisposable BeginTransaction(string name)
    {
        _transactions.Push((name, []));

        return new Transaction(this);
    }

    /// <summary>Undoes the most recent change; false when there is none.</summary>
    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }

        var command = _done[^1];

        _done.RemoveAt(_done.Count - 1);

        command.Undo();

        _undone.Add(command);

        _mergeOpen = false;

        Changed?.Invoke();

        return true;
    }

    /// <summary>Redoes what was undone last; false when there is nothing.</summary>
    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }

        var command = _undone[^1];

        _undone.RemoveAt(_undone.Count - 1);

        command.Apply();

        _done.Add(command);

        _mergeOpen = false;

        Changed?.Invoke();

        return true;
    }

    /// <summary>Marks the document as saved, so dirty is clear until the next edit.</summary>
    public void MarkSaved()
    {
        _savePoint = _done.Count > 0 ? _done[^1] : null;

        _savePointLost = false;

        _mergeOpen = false;

        Changed?.Invoke();
    }

    /// <summary>Forgets everything; for when a document is closed or given a new map.</summary>
    public void Clear()
    {
        _done.Clear();
        _undone.Clear();
        _transactions.Clear();
        _savePoint = null;
        _savePointLost = false;
        _mergeOpen = false;

        Changed?.Invoke();
    }

    void DropRedo()
    {
        if (_savePoint is not null && _undone.Contains(_savePoint))
        {
            _savePointLost = true;
        }

        _undone.Clear();
    }

    void Commit()
    {
        // Transactions nest: an inner commit records into the enclosing transaction rather than
        // the history.
        var (name, commands) = _transactions.Pop();

        if (commands.Count == 0)
        {
            return;
        }

        // Closing the merge on both sides keeps a transaction's step from absorbing, or being
        // absorbed by, its neighbours.
        _mergeOpen = false;

        // A single command is recorded as itself, keeping its own name and its own merging.
        var command = commands.Count == 1 ? commands[0] : new CompositeCommand(name, commands);

        Record(command);

        _mergeOpen = false;
    }

    /// <summary>The scope of a transaction; disposing it ends it and records what it gathered.</summary>
    sealed class Transaction(EditHistory owner) : IDisposable
    {
        /// <summary>
        /// Repeated disposal commits only once, so a nested scope never pops its parent's
        /// transaction.
        /// </summary>
        bool _disposed;

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                owner.Commit();
            }
        }
    }
}
