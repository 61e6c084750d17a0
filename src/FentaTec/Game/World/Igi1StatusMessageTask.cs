/*
 * A script-authored level task that prints one status message onto the mission HUD. The level
 * loader fills its parameters through BindScriptParameters, and scripts can read or write them by
 * name. On first use, Message builds a StatusMessage from those parameters, and that message is
 * then cached. Each Run hands it to the bound Screen. The exported script vars read and write the
 * sent and displayed state held on that same cached message.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// A status-message printer the mission script authors and runs as one of its
/// own level children. Its sent and displayed state is exported as script vars.
/// </summary>
public sealed class Igi1StatusMessageTask : TickedTask
{
    /// <summary>The script-facing type name, as authored in the level file.</summary>
    public const string TypeName = "StatusMessage";

    /// <summary>
    /// Built once by Message and never rebuilt, so changing Text, SendScript, Sound or the other
    /// parameters after the first use of Message does not change the message shown.
    /// </summary>
    private StatusMessage? _message;

    /// <summary>The printer's authored position.</summary>

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The printer's authored orientation angles.</summary>

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The script sent when the message ends.</summary>

    [ScriptParam(ScriptParamType.VarString, "Send")]
    public string SendScript { get; set; } = string.Empty;

    /// <summary>The message body.</summary>

    [ScriptParam(ScriptParamType.VarString, "Text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>The printer's sprite string; empty is still an authored string, not null.</summary>

    [ScriptParam(ScriptParamType.VarString, "Sprite")]
    public string Sprite { get; set; } = string.Empty;

    /// <summary>The sound played with the message.</summary>

    [ScriptParam(ScriptParamType.VarString, "Sound")]
    public string Sound { get; set; } = string.Empty;

    /// <summary>Whether the message is sent only once.</summary>

    [ScriptParam(ScriptParamType.Bool8, "Is send once")]
    public bool IsSendOnce { get; set; }

    /// <summary>Whether the message is a cutscene message.</summary>

    [ScriptParam(ScriptParamType.Bool8, "Cutscene message")]
    public bool IsCutsceneMessage { get; set; }

    /// <summary>How long the message is displayed; <c>2.0f</c> by default.</summary>

    [ScriptParam(ScriptParamType.Real32, "Duration")]
    public float Duration { get; set; } = 2.0f;

    /// <summary>The message this printer shows, made from its authored parameters on first use.</summary>
    internal StatusMessage Message =>
        _message ??= new StatusMessage(this, SendScript.Trim(), Text.Trim(), IsSendOnce,
                IsCutsceneMessage, Duration) { Sound = Sound.Trim() };

    /// <summary>The level's HUD the printer prints onto, bound when the level's scripts attach.</summary>
    internal MissionStatusMessages? Screen { get; set; }

    /// <summary>Runs the message on the bound screen, if any.</summary>
    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // When no screen has been bound yet, Run does nothing. Because the null check comes first,
        // Message is then not built either.
        Screen?.RunFromWalk(Message);
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // Every getter and setter goes through Message. Reading or writing any of these vars
        // therefore builds the message from the parameters as they stand at that moment, if it
        // does not exist yet.
        variables.BindBool(this, "isSendt", () => Message.IsSent, value => Message.IsSent = value);
        variables.BindInt(this, "nTickSendt", () => Message.SentTick, value => Message.SentTick = value, 4);
        variables.BindBool(this, "isFinishedDisplay",
            () => Message.IsFinishedDisplay, value => Message.IsFinishedDisplay = value);
        variables.BindInt(this, "nFinishedDisplay",
            () => Message.FinishedDisplayTick, value => Message.FinishedDisplayTick = value, 4);
        variables.BindInt(this, "nTicksSinceFinishedDisplay",
            () => Message.TicksSinceFinishedDisplay, value => Message.TicksSinceFinishedDisplay = value, 4);
    }

    /// <summary>
    /// The order of this list is the order in which BindScriptParameters reads the arguments.
    /// Reordering one without the other would put values into the wrong fields.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Send", ScriptParamType.VarString),
        new("Text", ScriptParamType.VarString),
        new("Sprite", ScriptParamType.VarString),
        new("Sound", ScriptParamType.VarString),
        new("Is send once", ScriptParamType.Bool8),
        new("Cutscene message", ScriptParamType.Bool8),
        new("Duration", ScriptParamType.Real32),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the arguments one after another in the declared order: position, orientation, the four
    /// strings, the two flags, then duration. Each read consumes the reader's next value, so the
    /// sequence must stay aligned with GeneratedScriptParameters.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        SendScript = reader.ReadString();
        Text = reader.ReadString();
        Sprite = reader.ReadString();
        Sound = reader.ReadString();
        IsSendOnce = reader.ReadBool8();
        IsCutsceneMessage = reader.ReadBool8();
        Duration = reader.ReadReal32();
    }

    /// <summary>
    /// Names are the authored parameter names, not the property names. For example, "Send" returns
    /// SendScript. Any other name falls through to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Send":
                value = SendScript;
                return true;
            case "Text":
                value = Text;
                return true;
            case "Sprite":
                value = Sprite;
                return true;
            case "Sound":
                value = Sound;
                return true;
            case "Is send once":
                value = IsSendOnce;
                return true;
            case "Cutscene message":
                value = IsCutsceneMessage;
                return true;
            case "Duration":
                value = Duration;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value is stored only when its runtime type matches exactly, otherwise the method returns
    /// false without changing anything. For example, setting "Duration" to a boxed double 2.0
    /// fails, because only a float is accepted.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }
                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }
                return false;
            case "Send":
                if (value is string send)
                {
                    SendScript = send;
                    return true;
                }
                return false;
            case "Text":
                if (value is string text)
                {
                    Text = text;
                    return true;
                }
                return false;
            case "Sprite":
                if (value is string sprite)
                {
                    Sprite = sprite;
                    return true;
                }
                return false;
            case "Sound":
                if (value is string sound)
                {
                    Sound = sound;
                    return true;
                }
                return false;
            case "Is send once":
                if (value is bool sendOnce)
                {
                    IsSendOnce = sendOnce;
                    return true;
                }
                return false;
            case "Cutscene message":
                if (value is bool cutsceneMessage)
                {
                    IsCutsceneMessage = cutsceneMessage;
                    return true;
                }
                return false;
            case "Duration":
                if (value is float duration)
                {
                    Duration = duration;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
