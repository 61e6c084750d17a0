/*
 * Holds the script settings for recording or playing back player input (two flags, a file name and
 * a level expression) together with a PlayerInputState object. On each level tick, Run hands the
 * task to an optional Runner, or else to the level's RunWithoutHandler. Script arguments are bound
 * by reading values one after another in the order of the GeneratedScriptParameters table. Scripts
 * can also read and write each setting by its display name through TryGetScriptValue and
 * TrySetScriptValue, and any other name is passed on to the base task.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.Player;

public class HumanPlayerInputTask : GameTask, ILevelTicked
{
    public ITaskRun<HumanPlayerInputTask>? Runner { get; set; }

    /// <summary>
    /// Throws on a null level. When a Runner is set, only that runner handles the tick and the
    /// level fallback is skipped.
    /// </summary>
    public void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Runner is { } runner)
        {
            runner.Run(this, level);
            return;
        }

        level.RunWithoutHandler(this);
    }

    [ScriptParam(ScriptParamType.Bool8, "Record")]
    public bool Record { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Playback")]
    public bool Playback { get; set; }

    [ScriptParam(ScriptParamType.VarString, "File")]
    public string File { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Mapcomputer on expression")]
    public string MapComputerOnExpression { get; set; } = string.Empty;

    public PlayerInputState State { get; } = new();

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads two Bool8 values and then two strings, in the same order as GeneratedScriptParameters,
    /// so each value goes to the matching property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Record = reader.ReadBool8();
        Playback = reader.ReadBool8();
        File = reader.ReadString();
        MapComputerOnExpression = reader.ReadString();
    }

    /// <summary>
    /// The keys are the script display names, so the last setting is looked up as "Mapcomputer on
    /// expression" and not by its property name.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
        case "Record": value = Record; return true;
        case "Playback": value = Playback; return true;
        case "File": value = File; return true;
        case "Mapcomputer on expression": value = MapComputerOnExpression; return true;
        default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// The type must match exactly: setting "Record" to the boxed int 1 returns false and leaves
    /// Record unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
        case "Record":
            if (value is not bool record) return false;
            Record = record; return true;
        case "Playback":
            if (value is not bool playback) return false;
            Playback = playback; return true;
        case "File":
            if (value is not string file) return false;
            File = file; return true;
        case "Mapcomputer on expression":
            if (value is not string expression) return false;
            MapComputerOnExpression = expression; return true;
        default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// These names must be spelled the same as the switch cases above, or a listed parameter cannot
    /// be read or written by name.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Record", ScriptParamType.Bool8),
        new("Playback", ScriptParamType.Bool8),
        new("File", ScriptParamType.VarString),
        new("Mapcomputer on expression", ScriptParamType.LevelExpression),
    ];
}
