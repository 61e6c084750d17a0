using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Menus;

/// <summary>
/// One entry in a <see cref="ListBoxTask"/>: an Id the data scripts use
/// and the text shown.
/// </summary>
public readonly record struct MenuListItem(int Id, string Label);

/// <summary>
/// The game's shared chooser: a label between two arrow buttons, cycling
/// through items collected at load. Behaviour is data-driven: the
/// item list comes from a collect-items script, the active Id from a get-data
/// script, and changes go back through a set/modify-data script.
/// </summary>
public class ListBoxTask : MenuWindowTask
{
    /// <summary>The default inner width of the label portion.</summary>
    public const int DefaultWidth = 100;
    /// <summary>
    /// Appended after a label is cut in Fit.
    /// </summary>
    public const string Ellipsis = "...";

    /// <summary>
    /// Filled by the collect-items script or by SetItems. Ids need not be unique, but IndexOfId
    /// only ever finds the first match.
    /// </summary>
    private readonly List<MenuListItem> _items = new();

    /// <summary>The decrement arrow (left) and increment arrow (right).</summary>
    public MenuButtonTask LeftButton { get; } = new();

    public MenuButtonTask RightButton { get; } = new();

    /// <summary>
    /// The two arrows belong to this box, so the host handles them along with it.
    /// </summary>
    public override IEnumerable<MenuWindowTask> OwnedWindows =>
        [LeftButton, RightButton];

    /// <summary>The declared items, in script order.</summary>
    public IReadOnlyList<MenuListItem> Items => _items;

    /// <summary>Position within <see cref="Items"/>.</summary>
    public int Index { get; set; }

    /// <summary>Inner width of the label portion, in pixels.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get; set; }

    /// <summary>
    /// The Id shown (<c>nActiveID</c>). Several data scripts read this
    /// rather than asking for an index.
    /// </summary>
    public int ActiveId { get; set; }

    public override bool IsInteractive => true;

    [ScriptParam(ScriptParamType.VarString, "Sprite Resource")]
    public string SpriteResource { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string FontResource { get; set; } = string.Empty;

    /// <summary>Called from <c>OnLoadData</c> to fill <see cref="Items"/>.</summary>
    [ScriptParam(ScriptParamType.VarString, "Collect Items Script")]
    public string CollectItemsScript { get; set; } = string.Empty;

    /// <summary>Yields the active Id from the saved value. Empty = keep the current one.</summary>
    [ScriptParam(ScriptParamType.VarString, "Get Data Script")]
    public string GetDataScript { get; set; } = string.Empty;

    /// <summary>Saves <c>nActiveID</c> back to the globals.</summary>
    [ScriptParam(ScriptParamType.VarString, "Set Data Script")]
    public string SetDataScript { get; set; } = string.Empty;

    /// <summary>Runs after the user steps to another item.</summary>
    [ScriptParam(ScriptParamType.VarString, "Modify Data Script")]
    public string ModifyDataScript { get; set; } = string.Empty;

    /// <summary>
    /// The label width starts at DefaultWidth. BindScriptParameters or a script setting "Width" can
    /// replace it.
    /// </summary>
    public ListBoxTask()
    {
        Width = DefaultWidth;
        CentreHorizontally = true;
        CentreVertically = true;
    }

    /// <summary>
    /// The widget's own name bindings: the chosen entry id, published as
    /// <c>nActiveID</c>.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        base.OnExportVars(variables);
        // Scripts reach ActiveId by this name both ways, so the get, set and modify data scripts
        // all see the same value.
        variables.BindInt(this, "nActiveID", () => ActiveId, value => ActiveId = value, 4);
    }

    /// <summary>
    /// The script-facing properties, in the order they are serialised.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Reads the values in the exact order of GeneratedScriptParameters. Reordering either one
    /// without the other shifts every value into the wrong property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        SpriteResource = reader.ReadString();   // Sprite Resource
        FontResource = reader.ReadString();     // Font Resource
        Width = reader.ReadInt32();             // Width
        CollectItemsScript = reader.ReadString();  // Collect Items Script
        GetDataScript = reader.ReadString();    // Get Data Script
        SetDataScript = reader.ReadString();    // Set Data Script
        ModifyDataScript = reader.ReadString(); // Modify Data Script
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Sprite Resource":
                value = SpriteResource;
                return true;
            case "Font Resource":
                value = FontResource;
                return true;
            case "Width":
                value = Width;
                return true;
            case "Collect Items Script":
                value = CollectItemsScript;
                return true;
            case "Get Data Script":
                value = GetDataScript;
                return true;
            case "Set Data Script":
                value = SetDataScript;
                return true;
            case "Modify Data Script":
                value = ModifyDataScript;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Rejects a value of the wrong type with false and leaves the property unchanged. Width takes
    /// only a boxed int.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Sprite Resource":
                if (value is not string v) return false;
                SpriteResource = v;
                return true;
            case "Font Resource":
                if (value is not string b) return false;
                FontResource = b;
                return true;
            case "Width":
                if (value is not int w) return false;
                Width = w;
                return true;
            case "Collect Items Script":
                if (value is not string c) return false;
                CollectItemsScript = c;
                return true;
            case "Get Data Script":
                if (value is not string g) return false;
                GetDataScript = g;
                return true;
            case "Set Data Script":
                if (value is not string s) return false;
                SetDataScript = s;
                return true;
            case "Modify Data Script":
                if (value is not string m) return false;
                ModifyDataScript = m;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// The order here is the serialised order, and BindScriptParameters depends on it.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Sprite Resource", ScriptParamType.VarString),
        new("Font Resource", ScriptParamType.VarString),
        new("Width", ScriptParamType.Int32),
        new("Collect Items Script", ScriptParamType.VarString),
        new("Get Data Script", ScriptParamType.VarString),
        new("Set Data Script", ScriptParamType.VarString),
        new("Modify Data Script", ScriptParamType.VarString),
    };

    /// <summary>
    /// The item at <see cref="Index"/>; empty when the index is outside the
    /// list. <see cref="Fit"/> shortens it for display.
    /// </summary>
    public string ActiveLabel =>
        Index >= 0 && Index < _items.Count ? _items[Index].Label : string.Empty;

    /// <summary>
    /// Replaces the item list: used by hosts that collect items rather than
    /// through the scripts. Clamps the index into the new list and takes the
    /// Id found there.
    /// </summary>
    public void SetItems(IEnumerable<MenuListItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items.Clear();
        _items.AddRange(items);
        // For an empty list the clamp range is 0..0, so Index becomes 0. ActiveIdAt then finds no
        // item and keeps the current ActiveId.
        Index = Math.Clamp(Index, 0, Math.Max(0, _items.Count - 1));
        ActiveId = ActiveIdAt(Index);
    }

    protected override void OnUpdate()
    {
        // Runs before the base update, so this frame's click or command is handled before anything
        // else reads it.
        ApplyPendingCommand();
        base.OnUpdate();
    }

    /// <summary>
    /// Applies an arrow press, whether clicked or driven by the keyboard:
    /// step the index, wrapping at the ends (left before the first moves to
    /// the last), refresh <c>nActiveID</c>, and when it changed play the
    /// sound and run modify-data.
    /// </summary>
    public void ApplyPendingCommand()
    {
        // The Id before the step. Comparing Ids rather than indexes means stepping between two
        // items with the same Id plays no sound and runs no script.
        int previous = ActiveId;

        // With no items the index stays where it is and ActiveId is unchanged. The pending command
        // is still cleared below.
        if (_items.Count > 0)
        {
            // If both arrows fire in one frame, left wins.
            if (LeftButton.WasClicked || PendingCommand == MenuWindowCommand.Left)
            {
                Index--;
                if (Index == -1)
                {
                    Index = _items.Count - 1;
                }
            }
            else if (RightButton.WasClicked || PendingCommand == MenuWindowCommand.Right)
            {
                // Wraps forward, for example index 4 of 5 items goes to 0.
                Index = (Index + 1) % _items.Count;
            }

            ActiveId = ActiveIdAt(Index);
        }

        // Cleared every update, so a command is used once and never carries into the next frame.
        PendingCommand = MenuWindowCommand.None;

        if (ActiveId != previous)
        {
            Manager?.PlaySound("menu_high");
            Run(ModifyDataScript);
        }
    }

    /// <summary>
    /// Lines the buttons up and reports where text starts, right after the
    /// left button. Returns that X.
    /// </summary>
    public int PlaceParts()
    {
        // The 2 px inset on each side matches the +4 in MeasureFromParts.
        int x = LayoutX + 2;
        int y = LayoutY + 2;
        LeftButton.LayoutX = x;
        LeftButton.LayoutY = y;
        // For example LayoutX 10, left button 16 wide and Width 100: the left arrow sits at 12,
        // the right arrow at 12+16+100+2 = 130, and the text starts at 28.
        RightButton.LayoutX = x + LeftButton.LayoutWidth + Width + 2;
        RightButton.LayoutY = y;
        return x + LeftButton.LayoutWidth;
    }

    /// <summary>
    /// Fits a label into the box: kept whole when it fits, otherwise cut
    /// and marked with "<c>...</c>", by trial rather than by multiplying
    /// characters by a width, since the font is proportional.
    /// </summary>
    public string Fit(string label, Func<string, int> measure)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(measure);

        // A whole label may use Width-4, which is 96 px at the default width.
        if (measure(label) <= Width - 4)
        {
            return label;
        }

        int length = label.Length;
        // A cut label must measure at most Width-12 (88 px at the default) before "..." is added.
        // If no prefix fits, the result is "..." alone.
        while (length > 0 && measure(label[..length]) > Width - 12)
        {
            length--;
        }

        return label[..length] + Ellipsis;
    }

    protected override void OnPrepare()
    {
        // The arrows take their sprites from the box's, with a suffix per side.
        if (SpriteResource.Length > 0)
        {
            LeftButton.SpriteResource = SpriteResource + "_1.spr";
            RightButton.SpriteResource = SpriteResource + "_2.spr";
        }
    }

    /// <summary>
    /// Sizes the box from its parts: label width between two buttons.
    /// </summary>
    public void MeasureFromParts()
    {
        // Both buttons plus the label plus 6 px of padding. For example 16+100+16+6 = 138.
        LayoutWidth = RightButton.LayoutWidth + Width + LeftButton.LayoutWidth + 6;
        LayoutHeight = Math.Max(LeftButton.LayoutHeight, RightButton.LayoutHeight) + 4;
    }

    protected override void OnLoadData()
    {
        // On every enter, from fresh data, so the list always matches what
        // else the menu has computed.
        Run(CollectItemsScript);

        if (GetDataScript.Length > 0)
        {
            // An Id not in the list gives index 0, but ActiveId keeps the evaluated value rather
            // than taking item 0's Id.
            ActiveId = (int)Evaluate(GetDataScript);
            Index = Math.Max(0, IndexOfId(ActiveId));
        }
    }

    protected override void OnSaveData()
    {
        // Writes nActiveID back through the set-data script. If nothing changed, the value saved
        // is the one that was loaded.
        Run(SetDataScript);
    }

    private int IndexOfId(int id)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The Id at a position, or the value <see cref="ActiveId"/> already
    /// holds when there is none.
    /// </summary>
    private int ActiveIdAt(int index) =>
        index >= 0 && index < _items.Count ? _items[index].Id : ActiveId;
}
