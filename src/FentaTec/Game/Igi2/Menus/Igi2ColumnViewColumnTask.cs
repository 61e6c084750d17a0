/*
 * Holds one column's drawn width and data type, and exposes both to scripts under their display
 * names. The column view's Sort reads DataType: non-zero makes that column compare numerically,
 * zero by string. Arguments are bound by position, so the read order must follow the parameter
 * array.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Menus;

/// <summary>
/// One column of an <c>Igi2_ColumnView</c>.
/// </summary>
public sealed class Igi2ColumnViewColumnTask : Igi2MenuWindowTask
{
    /// <summary>The script type name behind a column.</summary>
    public const string TypeName = "ColumnViewColumn";

    /// <summary>
    /// The names here are the keys TryGetScriptValue and TrySetScriptValue switch on.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("Width", ScriptParamType.Int32),
        new TaskParameter("Column data type", ScriptParamType.EnumInt32),
    };

    /// <summary>The drawn width in pixels.</summary>
    [ScriptParam(ScriptParamType.Int32, "Width")]
    public int Width { get; set; }

    /// <summary>The data type feeding the sort compare.</summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Column data type")]
    public int DataType { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters { get; } =
        GeneratedScriptParameters;
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Width is read first, then DataType, matching the array order; swapping the reads would
        // mix the two values.
        Width = reader.ReadInt32();
        DataType = reader.ReadInt32();
    }


    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Width":
                value = Width;

                return true;

            case "Column data type":
                value = DataType;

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
            case "Width":
                // Only a boxed int passes; a long or a string returns false and leaves Width
                // unchanged.
                if (value is not int width)
                {
                    return false;
                }
                Width = width;

                return true;

            case "Column data type":
                if (value is not int dataType)
                {
                    return false;
                }
                DataType = dataType;

                return true;

            default:
                // Names not handled here fall through to the base window's values.
                return base.TrySetScriptValue(name, value);
        }
    }
}
