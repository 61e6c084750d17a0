/*
 * Keeps a selectable, scrollable list of MenuListItem entries and tracks three linked values:
 * Index (the selected position), ActiveId (that entry's Id, exported to scripts as nActiveID) and
 * ScrollOffset (the first row shown). Loading runs CollectItemsScript, then evaluates
 * GetDataScript to an Id and selects it through SelectId; saving runs SetDataScript. Each update
 * steps Index with Left/Right commands and consumes the command, and a pointer press picks the row
 * under it, while a second press on the selected row within DoubleClickTicks runs OnSelectItem.
 * Every path that changes Index calls KeepSelectionVisible, so the selection stays on screen.
 */
namespace FentaTec.Game.Menus;

using FentaTec.Engine.Tasks;

/// <summary>
/// Vertical menu list with scrolling and double-click support: the C#
/// counterpart of <c>MenuScrollListBox</c> in <c>igi/menu.cs</c>.
/// </summary>
public class ScrollListBoxTask : MenuWindowTask
{
    /// <summary> Row height, as original <c>RowHeight</c>.</summary>
    public int RowHeight { get; set; } = DefaultRowHeight;

    /// <summary>
    /// Owned list, exposed read-only through Items; SetItems is the only way to replace its
    /// contents.
    /// </summary>
    private readonly List<MenuListItem> _items = new();
    /// <summary>
    /// int.MaxValue means no click is being timed; TickClickTimer stops counting there, so it never
    /// overflows.
    /// </summary>
    private int _ticksSinceClick = int.MaxValue;
    /// <summary>
    /// -1 never equals a valid Index, so no double click can fire before a first click.
    /// </summary>
    private int _clickedRow = -1;

    public const int DefaultRowHeight = 12;

    /// <summary>Ticks within which a second click selects rather than focuses.</summary>
    public const int DoubleClickTicks = 8;

    /// <summary>
    /// Defaults to a 100×100 box centred on both axes until Width and Height are bound.
    /// </summary>
    public ScrollListBoxTask()
    {
        LayoutWidth = 100;
        LayoutHeight = 100;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    protected override void OnUpdate()
    {
        // The click timer advances on every update, even when the list is empty.
        TickClickTimer();

        // Remembered so scrolling adjusts only when this update changed the selection.
        int previous = Index;

        if (Items.Count > 0)
        {
            // Left/right step through the items.
            if (PendingCommand == MenuWindowCommand.Left && Index > 0)
                Index--;
            else if (PendingCommand == MenuWindowCommand.Right && Index < Items.Count - 1)
                Index++;

            // Re-synced every update, which overrides any script write to nActiveID while items
            // exist.
            ActiveId = Items[Index].Id;
        }

        // Left unchanged otherwise, so a scroll offset set from outside survives updates without a
        // selection change.
        if (Index != previous)
            KeepSelectionVisible();

        // Consumed here so one command moves the selection only once.
        PendingCommand = MenuWindowCommand.None;
        base.OnUpdate();
    }

    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get => LayoutWidth; set => LayoutWidth = value; }

    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height { get => LayoutHeight; set => LayoutHeight = value; }

    /// <summary>The active menu entry's identifier (the script's <c>nActiveID</c>).</summary>
    public int ActiveId { get; set; }

    public override bool IsInteractive => true;

    #region Scripting

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        // Scripts can write ActiveId here, but doing so does not move Index.
        variables.BindInt(this, "nActiveID", () => ActiveId, value => ActiveId = value);
    }

    #endregion

    /// <summary>The list entries.</summary>
    public IReadOnlyList<MenuListItem> Items => _items;

    /// <summary>Index of the currently selected entry.</summary>
    public int Index { get; set; }

    /// <summary>First row shown.</summary>
    public int ScrollOffset { get; set; }

    /// <summary>Rows that fit inside the scroll area, minus margins.</summary>
    public int VisibleRows
        => Math.Max(1, (LayoutHeight - 4) / Math.Max(1, RowHeight));

    /// <summary>Replaces the list contents (the script's <c>CollectItemsScript</c>).</summary>
    public void SetItems(IEnumerable<MenuListItem> items)
    {
        // A null argument throws before the list is cleared, so the old contents stay.
        ArgumentNullException.ThrowIfNull(items);
        _items.Clear();
        _items.AddRange(items);
        // Keeps the old Index when it is still valid, e.g. Index 7 with five new items becomes 4;
        // with no items it becomes 0.
        Index = Math.Clamp(Index, 0, Math.Max(0, _items.Count - 1));
        KeepSelectionVisible();

        // False only for an empty list, which leaves ActiveId untouched.
        if (Index < _items.Count)
            ActiveId = _items[Index].Id;
    }

    /// <summary>
    /// Selects the entry whose Id matches — used by the script's
    /// <c>GetDataScript</c> after its items are collected. Returns false when
    /// no entry has that Id (stale or out-of-range selections).
    /// </summary>
    public bool SelectId(int id)
    {
        // With duplicate Ids the first matching entry is selected.
        int found = _items.FindIndex(item => item.Id == id);
        if (found < 0)
            return false;

        Index = found;
        ActiveId = id;
        KeepSelectionVisible();
        return true;
    }

    protected override void OnLoadData()
    {
        // Items are collected first, so the Id from GetDataScript is looked up in the fresh list.
        Run(CollectItemsScript);

        // GetDataScript's result is the stored selection's Id, not a list index.
        if (GetDataScript.Length > 0)
        {
            int id = (int)Evaluate(GetDataScript);
            if (!SelectId(id))
                // No entry has that Id (stale data): keep it as the active
                // selection so a later save round-trips it unchanged.
                ActiveId = id;
        }
    }

    protected override void OnSaveData()
    {
        // The whole save step is delegated to the script, which can read the selection through
        // nActiveID.
        Run(SetDataScript);
    }

    #region Pointer interaction

    // Double clicks are counted in engine ticks.
    private void TickClickTimer()
    {
        // Counts up to int.MaxValue and then stays there.
        if (_ticksSinceClick < int.MaxValue)
            _ticksSinceClick++;
    }

    protected override void OnPointer(MenuPointer pointer, bool inside)
    {
        ArgumentNullException.ThrowIfNull(pointer);

        // Only presses inside the box count, and an empty list ignores them.
        if (!inside || !pointer.Pressed || _items.Count == 0)
            return;

        // Row under the pointer, counting from the first visible row.
        int row = (pointer.Y - LayoutY) / Math.Max(1, RowHeight);
        // Example: RowHeight 12, pointer 30 px below LayoutY gives row 2; with ScrollOffset 3 that
        // selects entry 5.
        int newSelection = ScrollOffset + row;

        // A press on the selected row or below the last entry counts as a repeat press on the
        // current selection.
        if (newSelection == Index || newSelection >= _items.Count)
        {
            // A repeated click on the selected row, close enough in time,
            // opens it (MOUSE_DOUBLECLICK).
            if (_clickedRow == Index && _ticksSinceClick <= DoubleClickTicks)
            {
                // Resetting stops a third quick press from firing again; a new pair of presses is
                // needed.
                _ticksSinceClick = int.MaxValue;
                Run(OnSelectItem);
            }
            else
            {
                // Starts timing a possible double click on the current selection.
                _ticksSinceClick = 0;
                _clickedRow = Index;
            }

            return;
        }

        // A different row is selected and its timing begins, so a prompt second press on it opens
        // it.
        Index = newSelection;
        ActiveId = _items[Index].Id;
        _ticksSinceClick = 0;
        _clickedRow = Index;

        KeepSelectionVisible();
        // The highlight sound plays only when a Manager is present.
        Manager?.PlaySound("menu_high"); // MENU_HIGHLIGHTSOUND
    }

    /// <summary>
    /// Scrolls as little as possible: with Height 100, VisibleRows is (100-4)/12 = 8, so Index 10
    /// at offset 0 moves the offset to 3.
    /// </summary>
    private void KeepSelectionVisible()
    {
        int visible = VisibleRows;

        if (Index < ScrollOffset)
            ScrollOffset = Index;
        else if (Index >= ScrollOffset + visible)
            ScrollOffset = Index - visible + 1;

        // Bounds the offset to the last entry, and to 0 when the list is empty.
        ScrollOffset = Math.Clamp(ScrollOffset, 0, Math.Max(0, _items.Count - 1));
    }

    #endregion

    #region Script Binding

    /// <summary>
    /// The order here must match the read order in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Font Resource", ScriptParamType.VarString),
        new TaskParameter("Collect Items Script", ScriptParamType.VarString),
        new TaskParameter("Get Data Script", ScriptParamType.VarString),
        new TaskParameter("Set Data Script", ScriptParamType.VarString),
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Height", ScriptParamType.Int32),
        new TaskParameter("On Select Item", ScriptParamType.VarString),
    };

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Values are read positionally, so reordering these reads would assign each value to the wrong
    /// property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        FontResource = reader.ReadString();
        CollectItemsScript = reader.ReadString();
        GetDataScript = reader.ReadString();
        SetDataScript = reader.ReadString();
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
        OnSelectItem = reader.ReadString();
    }

    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Collect Items Script")]
    public string CollectItemsScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Get Data Script")]
    public string GetDataScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Set Data Script")]
    public string SetDataScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "On Select Item")]
    public string OnSelectItem { get; set; } = string.Empty;

    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Font Resource": value = FontResource; return true;
            case "Collect Items Script": value = CollectItemsScript; return true;
            case "Get Data Script": value = GetDataScript; return true;
            case "Set Data Script": value = SetDataScript; return true;
            case "Width": value = Width; return true;
            case "Height": value = Height; return true;
            case "On Select Item": value = OnSelectItem; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong runtime type is rejected with false and the property keeps its old
    /// value.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Font Resource":
                if (value is string fontResource) { FontResource = fontResource; return true; }
                return false;
            case "Collect Items Script":
                if (value is string collect) { CollectItemsScript = collect; return true; }
                return false;
            case "Get Data Script":
                if (value is string get) { GetDataScript = get; return true; }
                return false;
            case "Set Data Script":
                if (value is string set) { SetDataScript = set; return true; }
                return false;
            case "Width":
                if (value is int width) { Width = width; return true; }
                return false;
            case "Height":
                if (value is int height) { Height = height; return true; }
                return false;
            case "On Select Item":
                if (value is string on) { OnSelectItem = on; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    #endregion
}
