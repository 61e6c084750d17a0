/*
 * Represents a scripted highlight on the level computer, holding its map position, task ids,
 * sprite, marker names, text resources and objective number. Script parameters arrive through
 * BindScriptParameters in a fixed order and can later be read or changed by their display names
 * through TryGetScriptValue and TrySetScriptValue. Attach hands the task to a computer,
 * ReadMarkers turns the marker names into numbers, and each Run evaluates the highlight expression
 * to switch IsOn, while SetSprite switches it on directly.
 */
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Computer;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Computer;

public sealed class Igi2ComputerHilightTask : Igi2Task
{
    public const string TypeName = "ComputerHilight";
    public const int MaxTasks = 64;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Hilight")]
    public string HilightExpression { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "TaskID")]
    public string TaskIdText { get; set; } = string.Empty;
    /// <summary>
    /// True after SetSprite, or after a Run whose highlight expression evaluates to non-zero; a Run
    /// with an empty expression leaves it unchanged.
    /// </summary>
    public bool IsOn { get; private set; }
    [ScriptParam(ScriptParamType.VarString, "Click to select sprite")]
    public string Sprite { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Marker mesh")]
    public string MarkerMesh { get; set; } = "MARKER_NONE";
    [ScriptParam(ScriptParamType.VarString, "Marker color")]
    public string MarkerColour { get; set; } = "MARKER_COLOR_NONE";
    /// <summary>
    /// Stays -1 until ReadMarkers evaluates MarkerMesh; the colour value below follows the same
    /// rule.
    /// </summary>
    public int MarkerMeshValue { get; private set; } = -1;
    public int MarkerColourValue { get; private set; } = -1;
    [ScriptParam(ScriptParamType.VarString, "Title text resource")]
    public string TitleText { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Info text resource")]
    public string InfoText { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Int32, "Objective")]
    public int Objective { get; set; } = -1;

    /// <summary>
    /// Parsed again from TaskIdText on every read, so a changed TaskIdText shows up at once but
    /// each access pays for a parse.
    /// </summary>
    public IReadOnlyList<int> TaskIds => ExtractTaskIds(TaskIdText);
    /// <summary>
    /// First parsed id, or -1 for an empty list; a list of 5 and 7 gives 5.
    /// </summary>
    public int ObjectiveTaskId => TaskIds is [var id, ..] ? id : -1;

    /// <summary>
    /// Built once on the first Run and reused, so changing HilightExpression after that has no
    /// effect on Run.
    /// </summary>
    private LevelExpression? _hilight;

    public void Attach(Igi2Computer computer)
    {
        ArgumentNullException.ThrowIfNull(computer);
        computer.Register(this);
    }

    public static IReadOnlyList<int> ExtractTaskIds(string text) =>
        ComputerHilightIds.Parse(text);

    public void ReadMarkers(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        // Both strings are evaluated as line scripts against the given natives and functions; call
        // this before reading the value properties.
        MarkerMeshValue = Igi2LineScript.Evaluate(MarkerMesh, natives, functions);
        MarkerColourValue = Igi2LineScript.Evaluate(MarkerColour, natives, functions);
    }

    public void SetSprite(string sprite)
    {
        IsOn = true;
        Sprite = sprite;
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        _hilight ??= Igi2LevelExpressions.Create(
            HilightExpression, Name, level.Natives);
        // Any non-zero result turns the highlight on and zero turns it off, overriding an earlier
        // SetSprite.
        if (!_hilight.IsEmpty)
            IsOn = level.Evaluate(_hilight) != 0;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters =>
        GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Values are read strictly in parameter order, matching GeneratedScriptParameters;
        // swapping two reads would put each value into the wrong property.
        Position = reader.ReadReal64x3();
        HilightExpression = reader.ReadString();
        TaskIdText = reader.ReadString();
        Sprite = reader.ReadString();
        MarkerMesh = reader.ReadString();
        MarkerColour = reader.ReadString();
        TitleText = reader.ReadString();
        InfoText = reader.ReadString();
        Objective = reader.ReadInt32();
    }

    /// <summary>
    /// Keys are the parameter display names, not the property names; a name not listed here is
    /// passed to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Hilight": value = HilightExpression; return true;
            case "TaskID": value = TaskIdText; return true;
            case "Click to select sprite": value = Sprite; return true;
            case "Marker mesh": value = MarkerMesh; return true;
            case "Marker color": value = MarkerColour; return true;
            case "Title text resource": value = TitleText; return true;
            case "Info text resource": value = InfoText; return true;
            case "Objective": value = Objective; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong runtime type returns false and leaves the property unchanged; for
    /// example a boxed long sent to Objective fails because only an int matches.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position) return false;
                Position = position;
                return true;
            case "Hilight":
                if (value is not string hilight) return false;
                HilightExpression = hilight;
                return true;
            case "TaskID":
                if (value is not string taskId) return false;
                TaskIdText = taskId;
                return true;
            case "Click to select sprite":
                if (value is not string sprite) return false;
                Sprite = sprite;
                return true;
            case "Marker mesh":
                if (value is not string markerMesh) return false;
                MarkerMesh = markerMesh;
                return true;
            case "Marker color":
                if (value is not string markerColour) return false;
                MarkerColour = markerColour;
                return true;
            case "Title text resource":
                if (value is not string titleText) return false;
                TitleText = titleText;
                return true;
            case "Info text resource":
                if (value is not string infoText) return false;
                InfoText = infoText;
                return true;
            case "Objective":
                if (value is not int objective) return false;
                Objective = objective;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Entries must stay in the same order and with the same types as the reads in
    /// BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Hilight", ScriptParamType.VarString),
        new("TaskID", ScriptParamType.VarString),
        new("Click to select sprite", ScriptParamType.VarString),
        new("Marker mesh", ScriptParamType.VarString),
        new("Marker color", ScriptParamType.VarString),
        new("Title text resource", ScriptParamType.VarString),
        new("Info text resource", ScriptParamType.VarString),
        new("Objective", ScriptParamType.Int32),
    ];
}
