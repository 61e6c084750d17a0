using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// A menu whose children an <c>Igi2_CollectItems</c> call may add rows to.
/// </summary>
public interface IIgi2MenuItemList
{
    /// <summary>Gets the rows headed for it, in the order they were added.</summary>
    IReadOnlyList<Igi2MenuItem> Items { get; }

    /// <summary>Adds a row.</summary>
    void Add(Igi2MenuItem item);
}

/// <summary>
/// A menu window that carries data: it collects its items, seeds from its
/// get-data variable and pushes the chosen value back.
/// </summary>
public interface IIgi2MenuData
{
    /// <summary>Initialises the window's data and its children.</summary>
    /// <param name="level">The level run.</param>
    void InitData(Igi2LevelRun level);

    /// <summary>The listener behind <c>Igi2_Menu_ChangeData</c>.</summary>
    /// <param name="level">The level run.</param>
    void ChangeData(Igi2LevelRun level);
}

/// <summary>
/// A menu scroll list - the class behind <c>Igi2_ScrollListBox</c>.
/// </summary>
public sealed class Igi2ScrollListBoxTask : ScrollListBoxTask, IIgi2MenuData, IIgi2MenuItemList
{
    /// <summary>The script type name behind the menu sub-page's data window.</summary>
    public const string TypeName = "ScrollListBox";

    /// <summary>
    /// The parameter table lists only this window's own slot; the base class handles the rest by
    /// name.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("On Focus Item", ScriptParamType.LevelExpression),
    };

    /// <summary>The script slot run when an item takes the focus.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Focus Item")]
    public string OnFocusItem { get; set; } = string.Empty;

    /// <summary>
    /// Rows keep insertion order and each Id appears once, since Add drops a repeated Id.
    /// </summary>
    private readonly List<Igi2MenuItem> _entries = new();
    private LevelExpression? _collect;
    private LevelExpression? _getData;
    private LevelExpression? _setData;
    private LevelExpression? _onSelect;
    /// <summary>
    /// -1 means no entry is active; it becomes a valid index only when a lookup finds a row.
    /// </summary>
    private int _activeEntry = -1;
    private int _isUpdate;

    public Igi2ScrollListBoxTask()
    {
        // -1 means no row is chosen until Select or the get-data script finds a matching Id.
        ActiveId = -1;
    }

    /// <summary>
    /// Gets or sets the menu that collects the entries, set at construction.
    /// </summary>
    public Igi2InGameMenu? Menu { get; set; }

    IReadOnlyList<Igi2MenuItem> IIgi2MenuItemList.Items => _entries;

    /// <summary>Gets the collected rows, mirroring <c>Igi2_ScrollListBox_VarExport</c>.</summary>
    public IReadOnlyList<Igi2MenuItem> Entries => _entries;

    /// <inheritdoc cref="IIgi2MenuItemList.Add"/>
    public void Add(Igi2MenuItem item)
    {
        // A repeated Id is dropped silently, so the first row added with that Id wins.
        if (!_entries.Exists(i => i.Id == item.Id))
        {
            _entries.Add(item);
        }
    }

    /// <summary>
    /// Selects the entry whose identity is <paramref name="id"/> and runs the
    /// on-select script; an id with no row does nothing.
    /// </summary>
    public void Select(Igi2LevelRun level, int id)
    {
        int index = _entries.FindIndex(i => i.Id == id);

        // An unknown Id leaves both the cursor and the on-select script untouched.
        if (index < 0)
        {
            return;
        }

        // The index and the Id move together so the exported nActiveEntry and nActiveID stay in
        // step.
        _activeEntry = index;
        ActiveId = id;

        // The compiled on-select expression is cached in the field, so later changes to
        // OnSelectItem are ignored after the first run.
        Igi2MenuData.TryRun(level, ref _onSelect, OnSelectItem, this, out var _);
    }

    /// <summary>Clears the rows, seeds from get data, then initialises the children.</summary>
    public void InitData(Igi2LevelRun level)
    {
        // Clearing first means a re-init rebuilds the list rather than appending to stale rows.
        _entries.Clear();

        // With no Menu set, nothing is collected and the list stays empty.
        Menu?.Collect(this, () =>
        {
            Igi2MenuData.TryRun(level, ref _collect, CollectItemsScript, this, out _);
        });

        if (Igi2MenuData.TryRun(level, ref _getData, GetDataScript, this, out var value))
        {
            // A value with no row leaves the cursor where it was.
            var id = (int)LevelExpression.Truncate(value);
            // The value is truncated toward an Id, so 3.9 matches the row with Id 3.
            var index = _entries.FindIndex(i => i.Id == id);

            if (index >= 0)
            {
                _activeEntry = index;
                ActiveId = id;
            }
        }

        // The children initialise last, so they see this list's final cursor.
        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>
    /// Runs the set-data script and passes the change on to the children.
    /// </summary>
    public void ChangeData(Igi2LevelRun level)
    {
        // The set-data script runs before the children are told of the change.
        Igi2MenuData.TryRun(level, ref _setData, SetDataScript, this, out _);
        Igi2MenuData.ChangeChildren(this, level);
    }

    /// <summary>
    /// Binds the three variables: nActiveID is the window's id, isUpdate the
    /// loop marker, nActiveEntry the entry index.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        variables.BindInt(this, "nActiveID", () => ActiveId, value => ActiveId = value);
        variables.BindInt(this, "isUpdate", () => _isUpdate, value => _isUpdate = value);
        // Scripts may write any value here; nothing checks it against the row count.
        variables.BindInt(this, "nActiveEntry", () => _activeEntry, value => _activeEntry = value);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters { get; } =
        GeneratedScriptParameters;
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Arguments are read in the same order as the parameter table.
        OnFocusItem = reader.ReadString();
    }


    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // The name must match the table string exactly; every other name falls through to the base
        // class.
        if (name == "On Focus Item")
        {
            value = OnFocusItem;

            return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        if (name == "On Focus Item")
        {
            // A value that is not a string is refused and the slot keeps its old script.
            if (value is not string text)
            {
                return false;
            }

            OnFocusItem = text;

            return true;
        }

        return base.TrySetScriptValue(name, value);
    }
}
