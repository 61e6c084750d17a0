using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;
 
 namespace FentaTec.Game.Igi2.Menus;
 
 /// <summary>
 /// `ListBox` (<c>ListBoxTask</c>): the grid of currently collectable rows
 /// under one tab. Its `Collect Items` sub-level declares rows through
 /// <c>NewListBoxItem</c> (<c>ListBoxTask::OnAttachHighParamChilds</c>), so
 /// a <see cref="Igi2InGameMenu"/> reference on each listbox lets the host
 /// walk harvest those declarations. The shared rendering name is
 /// <see cref="T:FentaTec.Game.Menus.ListBox"/>.
 /// </summary>
 public sealed class Igi2ListBoxTask : ListBoxTask, IIgi2MenuData, IIgi2MenuItemList
 {
    public const string TypeName = "ListBox";

    /// <summary>
    /// Fixed entry capacity: the live `NewListBoxItem` relocation table is
    /// 128 slots indexed by the item's <c>nIndex</c> param, and
    /// <c>ListBoxTask::NewListBoxItem</c> addresses it by that index
    /// without reading any count.
    /// </summary>
    public const int Capacity = 128;

    private LevelExpression? _collect;
    private LevelExpression? _getData;
    private LevelExpression? _setData;

    /// <summary>The owning in-game menu; the host walk harvests declared rows from it.</summary>
    public Igi2InGameMenu? Menu { get; set; }

    IReadOnlyList<Igi2MenuItem> IIgi2MenuItemList.Items => _entries;

    /// <summary>
    /// One relocated item node, appended in call order. An item whose id is
    /// already present is skipped, as are registrations past capacity.
    /// </summary>
    public void Add(Igi2MenuItem item)
    {
        // Duplicates are detected by Id, so the first registration with a given id wins.
        if (_entries.Count < Capacity
            && !_entries.Exists(i => i.Id == item.Id))
        {
            _entries.Add(item);
        }
    }

    public void InitData(Igi2LevelRun level)
    {
        // Cleared before collecting so a re-init does not keep rows from a previous run.
        _entries.Clear();
        // With no Menu set, the collect script never runs and the list stays empty.
        Menu?.Collect(this, () =>
            _ = Igi2MenuData.TryRun(
                level, ref _collect, CollectItemsScript, this, out _));

        if (Igi2MenuData.TryRun(level, ref _getData, GetDataScript, this, out double value))
        {
            int wanted = (int)LevelExpression.Truncate(value);
            // An id not among the collected rows is ignored and ActiveId keeps its previous value.
            if (_entries.Exists(i => i.Id == wanted))
            {
                ActiveId = wanted;
            }
        }

        Igi2MenuData.InitChildren(this, level);
    }

    /// <summary>Re-applies <c>SetDataScript</c>.</summary>
    public void ChangeData(Igi2LevelRun level)
    {
        _ = Igi2MenuData.TryRun(
            level, ref _setData, SetDataScript, this, out _);
        Igi2MenuData.ChangeChildren(this, level);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, field: "nActiveID",
            getter: () => ActiveId,
            setter: value => ActiveId = value);
    }

    /// <summary>Param after the shared Escape-handling pair (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Param after `Overlay Box Name` (SCHEMA.md).</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        EnabledExpression = reader.ReadString(); // isEnabled Expression
    }
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "isEnabled Expression":
                value = EnabledExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "isEnabled Expression":
                if (value is string isEnabledExpressionV)
                {
                    EnabledExpression = isEnabledExpressionV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    [ScriptParam(ScriptParamType.LevelExpression, "isEnabled Expression")]
    public string EnabledExpression { get; set; } = string.Empty;
    /// <summary>
    /// Filled only through Add, capped at Capacity, unique by Id.
    /// </summary>
    private readonly List<Igi2MenuItem> _entries = [];

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("isEnabled Expression", ScriptParamType.LevelExpression),
    ];

 }
