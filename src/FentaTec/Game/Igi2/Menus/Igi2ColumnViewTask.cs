using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// The inventory's column list - the class behind <c>Igi2_ColumnView</c>,
/// its rows fed by the collect script.
/// </summary>
public sealed class Igi2ColumnViewTask : Igi2MenuWindowTask
{
    /// <summary>The script type name behind the inventory's column list.</summary>
    public const string TypeName = "ColumnView";

    /// <summary>
    /// This order must match the reads in BindScriptParameters one for one.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Font Resource", ScriptParamType.VarString),
        new TaskParameter("Collect Items Script", ScriptParamType.LevelExpression),
        new TaskParameter("Get Data Script", ScriptParamType.LevelExpression),
        new TaskParameter("Set Data Script", ScriptParamType.LevelExpression),
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Height", ScriptParamType.Int32),
        new TaskParameter("On Select Item", ScriptParamType.LevelExpression),
        new TaskParameter("On Run", ScriptParamType.LevelExpression),
        new TaskParameter("On Focus", ScriptParamType.LevelExpression),
        new TaskParameter("Is Enabled", ScriptParamType.LevelExpression),
    };

    /// <summary>
    /// Rows may be ragged, holding fewer cells than there are columns.
    /// </summary>
    private readonly List<string[]> _rows = new();
    private LevelExpression? _collect;
    private LevelExpression? _getData;
    private LevelExpression? _setData;
    /// <summary>
    /// -1 means no active row; an empty get-data script also resets it to -1.
    /// </summary>
    private int _activeId = -1;
    private int _isUpdate;

    /// <summary>The font resource the column drawing reads.</summary>
    [ScriptParam(ScriptParamType.VarString, "Font Resource")]
    public string Font { get; set; } = string.Empty;

    /// <summary>The script collecting the rows.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Collect Items Script")]
    public string CollectScript { get; set; } = string.Empty;

    /// <summary>The script giving back the active row's id.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Get Data Script")]
    public string GetDataScript { get; set; } = string.Empty;

    /// <summary>The script run when the data changes.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Set Data Script")]
    public string SetDataScript { get; set; } = string.Empty;

    /// <summary>The drawn width of the view.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get; set; }

    /// <summary>The drawn height of the view.</summary>
    [ScriptParam(ScriptParamType.Int32, "Height")]
    public int Height { get; set; }

    /// <summary>The script slot for picking a row.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Select Item")]
    public string OnSelectItem { get; set; } = string.Empty;

    /// <summary>The script slot for running a row.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Run")]
    public string OnRun { get; set; } = string.Empty;

    /// <summary>The script slot for a focus move.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Focus")]
    public string OnFocus { get; set; } = string.Empty;

    /// <summary>The enabled-property script.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Is Enabled")]
    public string EnabledExpression { get; set; } = string.Empty;

    /// <summary>Gets the rows, mirroring <c>Igi2_ColumnView_VarExport</c>.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows => _rows;

    /// <summary>Gets the active row's id; -1 while none is chosen.</summary>
    public int ActiveId => _activeId;

    /// <summary>Appends one row, one string per column.</summary>
    public void AddRow(params string[] cells)
    {
        _rows.Add(cells);
    }

    /// <summary>
    /// Sorts the rows by a column: a column with a non-zero data type
    /// compares numerically, every other by string compare.
    /// </summary>
    public void Sort(int column, bool descending)
    {
        // Columns are indexed in child order, counting only column children.
        var columns = Children.OfType<Igi2ColumnViewColumnTask>().ToArray();

        // A column index out of range leaves the rows unsorted.
        if (column < 0 || column >= columns.Length)
        {
            return;
        }

        var numeric = columns[column].DataType != 0;
        // Non-numeric cells count as 0 in a numeric sort, so "abc" ties with "0".
        Comparison<string[]> compare = numeric
            ? (string[] a, string[] b) => NumberOf(a, column).CompareTo(NumberOf(b, column))
            : (string[] a, string[] b) => string.Compare(CellOf(a, column), CellOf(b, column), StringComparison.OrdinalIgnoreCase);

        // Descending swaps the arguments instead of negating, so ties compare the same either way;
        // List.Sort is not stable, so tied rows may reorder.
        _rows.Sort(descending ? (a, b) => compare(b, a) : compare);
    }

    /// <summary>
    /// The cell at a column, the empty string past the row's end: a data
    /// script may hand back fewer cells than the view has columns.
    /// </summary>
    internal static string CellOf(string[] row, int at) => at < row.Length ? row[at] : string.Empty;

    /// <summary>
    /// The cell as a number in the invariant culture, zero on non-numeric text.
    /// </summary>
    internal static double NumberOf(string[] row, int at) =>
        double.TryParse(CellOf(row, at), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// Collects the rows, takes the active row from the get-data script,
    /// then initialises the columns.
    /// </summary>
    public override void InitData(Igi2LevelRun level)
    {
        // Rows are cleared before collecting, so the collect script must add every row again
        // through AddRow.
        _rows.Clear();

        TryRun(level, ref _collect, CollectScript, out _);

        // The truncated value is an Id, not a row index, and is never checked against the rows.
        _activeId = TryRun(level, ref _getData, GetDataScript, out var value)
            ? (int)LevelExpression.Truncate(value)
            : -1;

        // The columns initialise only after the rows and the active Id are set.
        base.InitData(level);
    }

    /// <summary>
    /// Runs the set-data script, then passes the change on to the columns.
    /// </summary>
    public override void ChangeData(Igi2LevelRun level)
    {
        // The set-data script runs before the columns hear of the change.
        TryRun(level, ref _setData, SetDataScript, out _);

        base.ChangeData(level);
    }

    /// <summary>
    /// Binds the two export vars: nActiveID is the row's id, isUpdate the
    /// loop marker.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // Scripts can write nActiveID directly, bypassing the get-data script.
        variables.BindInt(this, "nActiveID", () => _activeId, value => _activeId = value);
        variables.BindInt(this, "isUpdate", () => _isUpdate, value => _isUpdate = value);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters { get; } =
        GeneratedScriptParameters;
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Font = reader.ReadString();
        CollectScript = reader.ReadString();
        GetDataScript = reader.ReadString();
        SetDataScript = reader.ReadString();
        // Width and Height read as 32-bit ints, in table order between the scripts.
        Width = reader.ReadInt32();
        Height = reader.ReadInt32();
        OnSelectItem = reader.ReadString();
        OnRun = reader.ReadString();
        OnFocus = reader.ReadString();
        EnabledExpression = reader.ReadString();
    }


    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Font Resource":
                value = Font;

                return true;

            case "Collect Items Script":
                value = CollectScript;

                return true;

            case "Get Data Script":
                value = GetDataScript;

                return true;

            case "Set Data Script":
                value = SetDataScript;

                return true;

            case "Width":
                value = Width;

                return true;

            case "Height":
                value = Height;

                return true;

            case "On Select Item":
                value = OnSelectItem;

                return true;

            case "On Run":
                value = OnRun;

                return true;

            case "On Focus":
                value = OnFocus;

                return true;

            case "Is Enabled":
                value = EnabledExpression;

                return true;

            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Font Resource":
                if (value is not string font)
                {
                    return false;
                }
                Font = font;

                return true;

            case "Collect Items Script":
                if (value is not string collectScript)
                {
                    return false;
                }
                CollectScript = collectScript;

                return true;

            case "Get Data Script":
                if (value is not string getDataScript)
                {
                    return false;
                }
                GetDataScript = getDataScript;

                return true;

            case "Set Data Script":
                if (value is not string setDataScript)
                {
                    return false;
                }
                SetDataScript = setDataScript;

                return true;

            case "Width":
                // A boxed integer of another type such as long is refused; only int is taken.
                if (value is not int width)
                {
                    return false;
                }
                Width = width;

                return true;

            case "Height":
                if (value is not int height)
                {
                    return false;
                }
                Height = height;

                return true;

            case "On Select Item":
                if (value is not string onSelectItem)
                {
                    return false;
                }
                OnSelectItem = onSelectItem;

                return true;

            case "On Run":
                if (value is not string onRun)
                {
                    return false;
                }
                OnRun = onRun;

                return true;

            case "On Focus":
                if (value is not string onFocus)
                {
                    return false;
                }
                OnFocus = onFocus;

                return true;

            case "Is Enabled":
                if (value is not string enabledExpression)
                {
                    return false;
                }
                EnabledExpression = enabledExpression;

                return true;

            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
