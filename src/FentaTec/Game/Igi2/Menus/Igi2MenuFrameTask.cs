using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
 using FentaTec.Game.Menus;
 
 namespace FentaTec.Game.Igi2.Menus;
/// <summary>
/// Level-header task <c>MenuFrame</c> (<c>MenuFrameTask</c>): a bordered,
/// optionally centred text container for a menu page's children.
/// SCHEMA.md gives it one param: <c>AlignmentMode</c> (type 7).
/// </summary>
public sealed class Igi2MenuFrameTask : MenuFrameTask, IIgi2MenuData
{
    public const string TypeName = "MenuFrame";

    public Igi2MenuFrameTask()
    {
        // Defaults for a frame whose data sets no geometry: a 200 by 40 box at 220, 220.
        X = 220; Y = 220;
        Width = 200; Height = 40;
    }

    private int _alignmentMode;

    /// <summary>`AlignmentMode` 0/1 (<c>MenuFrameTask::OnReadData</c>):
    /// 0 = top-left (default), 1 = centred horizontally.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "AlignmentMode")]
    public int AlignmentMode
    {
        get => _alignmentMode;
        // Only 1 centres; any other value, including unknown modes, leaves CentreHorizontally
        // false while the raw value is kept.
        set
        {
            _alignmentMode = value;
            CentreHorizontally = value == 1;
        }
    }

    public void InitData(Igi2LevelRun level)
    {
        // A frame has no scripts of its own; init and change only pass through to its children.
        Igi2MenuData.InitChildren(this, level);
    }

    public void ChangeData(Igi2LevelRun level)
    {
        Igi2MenuData.ChangeChildren(this, level);
    }

    /// <summary>Single frame param (SCHEMA.md).</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Binds the frame param (SCHEMA.md); everything else keeps its defaults.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Assigning through the property also updates CentreHorizontally.
        AlignmentMode = reader.ReadInt32();   // AlignmentMode
    }
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "AlignmentMode":
                value = AlignmentMode;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "AlignmentMode":
                if (value is int alignmentModeV)
                {
                    AlignmentMode = alignmentModeV;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("AlignmentMode", ScriptParamType.Int32),
    ];
}
