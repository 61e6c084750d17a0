/*
 * Describes one patrol path step: a command code, an integer argument, a node id and two
 * level-expression strings. These are filled either positionally by BindScriptParameters or by
 * display name through the Try get and set methods. RegisterCommands publishes the command names
 * as script constants. OnParsed resets an out-of-range command code to -1, the NONE value.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai;

public sealed class Igi2PatrolPathCommandTask : Igi2Task
{
    public const string TypeName = "PatrolPathCommand";
    [ScriptParam(ScriptParamType.Int32, "Command")]
    public int CommandValue { get; set; } = -1;

    [ScriptParam(ScriptParamType.Int32, "Command Parameter")]
    public int Parameter { get; set; } = -1;

    [ScriptParam(ScriptParamType.Int32, "eNodeId")]
    public int NodeId { get; set; } = -1;

    [ScriptParam(ScriptParamType.LevelExpression, "Command Expression")]
    public string Expression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Command Text")]
    public string Text { get; set; } = string.Empty;

    public static IReadOnlyList<string> CommandNames { get; } =
    [
        "PATROLPATHCOMMAND_NONE",
        "PATROLPATHCOMMAND_ANIMATION",
        "PATROLPATHCOMMAND_DELAY",
        "PATROLPATHCOMMAND_WALKTO",
        "PATROLPATHCOMMAND_RUNTO",
        "PATROLPATHCOMMAND_CROUCH",
        "PATROLPATHCOMMAND_LOOKATNODE",
        "PATROLPATHCOMMAND_END",
        "PATROLPATHCOMMAND_QUIT",
        "PATROLPATHCOMMAND_SETSPEED",
        "PATROLPATHCOMMAND_WAIT_FOR_PERSON",
        "PATROLPATHCOMMAND_WAIT_FOR_EXPRESSION",
        "PATROLPATHCOMMAND_SET_UPPERBODY_ANIM"
    ];

    /// <summary>
    /// The cast does no range check, so any int held in CommandValue passes through unchanged.
    /// </summary>
    public Igi2PatrolCommand Command => (Igi2PatrolCommand)CommandValue;

    /// <summary>
    /// Each name gets its index minus one. For example, PATROLPATHCOMMAND_NONE becomes -1,
    /// ANIMATION becomes 0, and SET_UPPERBODY_ANIM, the thirteenth name, becomes 11, matching the
    /// -1 default of CommandValue.
    /// </summary>
    public static void RegisterCommands(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // Registration order controls value assignment.
        for (var i = 0; i < CommandNames.Count; i++)
            natives.RegisterConstant(CommandNames[i], i - 1);
    }

    /// <summary>
    /// With 13 names, the kept codes run from -1 to 11. For example, 12 or -2 is reset to -1, while
    /// 11 stays as it is.
    /// </summary>
    protected override void OnParsed()
    {
        // Default/unknown -> NONE.
        if (CommandValue < -1 || CommandValue >= CommandNames.Count - 1)
            CommandValue = -1;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the five values positionally, in the order GeneratedScriptParameters lists them, and
    /// both level-expression parameters come through ReadString.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        CommandValue = reader.ReadInt32();
        Parameter = reader.ReadInt32();
        NodeId = reader.ReadInt32();
        Expression = reader.ReadString();
        Text = reader.ReadString();
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Command", ScriptParamType.Int32),
        new("Command Parameter", ScriptParamType.Int32),
        new("eNodeId", ScriptParamType.Int32),
        new("Command Expression", ScriptParamType.LevelExpression),
        new("Command Text", ScriptParamType.LevelExpression),
    ];

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Command":
                value = CommandValue;
                return true;
            case "Command Parameter":
                value = Parameter;
                return true;
            case "eNodeId":
                value = NodeId;
                return true;
            case "Command Expression":
                value = Expression;
                return true;
            case "Command Text":
                value = Text;
                return true;
        }
        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Command":
                // Each case accepts only a value of the matching boxed type; otherwise the
                // property is left unchanged and false is returned without consulting the base
                // class. The command code is stored as given, without the range reset that
                // OnParsed applies.
                if (value is int i2) { CommandValue = i2; return true; }
                return false;
            case "Command Parameter":
                if (value is int i3) { Parameter = i3; return true; }
                return false;
            case "eNodeId":
                if (value is int i4) { NodeId = i4; return true; }
                return false;
            case "Command Expression":
                if (value is string s2) { Expression = s2; return true; }
                return false;
            case "Command Text":
                if (value is string s3) { Text = s3; return true; }
                return false;
        }
        return base.TrySetScriptValue(name, value);
    }
}
