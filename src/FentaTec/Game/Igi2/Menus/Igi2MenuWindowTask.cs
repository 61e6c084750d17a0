namespace FentaTec.Game.Igi2.Menus;

using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Level;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Expressions;

/// <summary>One entry as a <c>Win_AddXXX</c> native declares it.</summary>
/// <param name="Text">Text to display.</param>
/// <param name="Id">Entry id.</param>
/// <param name="IsTranslated">The text is a data path to be translated, not literal text.</param>
public readonly record struct Igi2MenuItem(string Text, int Id, bool IsTranslated = false);

/// <summary>
/// The task that opens the main menu. When no menu is set the task runs as a no-op.
/// </summary>
public sealed class Igi2MenuManagerTask : Igi2MenuWindowTask, IMenuManager
{
    /// <summary>The IGI 2 type name.</summary>
    public const string TypeName = "MenuManager";

    /// <summary>
    /// Order matters: it must match the read order in BindScriptParameters and the names used by
    /// the script value lookups.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Default menuscreen expression", ScriptParamType.VarString),
        new TaskParameter("Current menuscreen", ScriptParamType.Int32),
        new TaskParameter("Resource path", ScriptParamType.VarString),
        new TaskParameter("isOwnDisplay", ScriptParamType.Bool8),
        new TaskParameter("Enable demo expression", ScriptParamType.VarString),
    ];

    /// <summary>
    /// Compiled expressions are cached per source text and calling task, since the task's name is
    /// baked in at compile time; the cache is never cleared, even when Run switches to a new level.
    /// </summary>
    private readonly Dictionary<(string, GameTask?), LevelExpression> _compiled = new();
    private Igi2LevelRun? _level;

    public Igi2MenuManagerTask()
    {
    }

    /// <summary>Default screen; quoted expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "Default menuscreen expression")]
    public string DefaultScreenExpression { get; set; } = string.Empty;

    /// <summary>Current screen; -1 = select from mission.</summary>
    [ScriptParam(ScriptParamType.Int32, "Current menuscreen")]
    public int CurrentScreen { get; set; } = -1;

    /// <summary>Path to data (remapper).</summary>
    [ScriptParam(ScriptParamType.VarString, "Resource path")]
    public string ResourcePath { get; set; } = string.Empty;

    /// <summary>Whether the manager owns the display.</summary>
    [ScriptParam(ScriptParamType.Bool8, "isOwnDisplay")]
    public bool IsOwnDisplay { get; set; }

    /// <summary>Expression when demo executing; quoted expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "Enable demo expression")]
    public string EnableDemoExpression { get; set; } = string.Empty;

    /// <summary>The pointer the host moves.</summary>
    public MenuPointer Pointer { get; } = new();

    /// <summary>The window the host draws through.</summary>
    public Igi2InGameMenu? Menu { get; set; }

    /// <summary>Plays a named sound.</summary>
    public Action<string>? Sounds { get; set; }

    /// <summary>Opens the game menu for an IGI 2 level run.</summary>
    public override void Run(LevelRun level)
    {
        if (level is Igi2LevelRun run)
        {
            // The level is kept only for an IGI 2 run; any other run leaves the previous level and
            // the menu untouched.
            _level = run;
            Menu?.Run(run);
        }
    }

    /// <summary>
    /// Actions are evaluated like real expressions and the result discarded.
    /// </summary>
    public void RunAction(string source, GameTask? self = null) => EvaluateReal(source, self);

    public double EvaluateReal(string source, GameTask? self = null)
    {
        Igi2LevelRun? level = _level;
        // Before Run has supplied a level, or for blank source, evaluation yields 0 without
        // compiling or caching anything.
        if (level is null || string.IsNullOrWhiteSpace(source))
        {
            return 0d;
        }

        // Expressions are compiled once per distinct source and task against the level.
        if (!_compiled.TryGetValue((source, self), out LevelExpression? expression))
        {
            // With no calling task the expression is compiled under this manager's own name.
            expression = Igi2LevelExpressions.Create(source, (self ?? this).Name, level.Natives);
            _compiled[(source, self)] = expression;
        }

        // An expression that compiled to nothing evaluates to 0 instead of being passed to the
        // level.
        return expression.IsEmpty ? 0d : level.Evaluate(expression);
    }

    /// <summary>
    /// Does nothing when no sound player has been set.
    /// </summary>
    public void PlaySound(string name) => Sounds?.Invoke(name);

    /// <summary>The screen the default-screen expression selects, or -1 when none is defined.</summary>
    public int DefaultScreen(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // TryRun compiles into this local, so the default-screen expression is rebuilt on every
        // call rather than cached.
        LevelExpression? full = null;
        if (!TryRun(level, ref full, DefaultScreenExpression, out double value))
        {
            return -1;
        }

        // The value is truncated, not rounded, so 2.9 selects screen 2 and -0.5 selects screen 0.
        return (int)LevelExpression.Truncate(value);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Fields are read in declaration order; reordering either list misaligns every later
        // value.
        DefaultScreenExpression = reader.ReadString();
        CurrentScreen = reader.ReadInt32();
        ResourcePath = reader.ReadString();
        IsOwnDisplay = reader.ReadBool8();
        EnableDemoExpression = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Default menuscreen expression":
                value = DefaultScreenExpression;
                return true;
            case "Current menuscreen":
                value = CurrentScreen;
                return true;
            case "Resource path":
                value = ResourcePath;
                return true;
            case "isOwnDisplay":
                value = IsOwnDisplay;
                return true;
            case "Enable demo expression":
                value = EnableDemoExpression;
                return true;
            default:
                // Names not declared by this task fall back to the base task's parameters.
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Default menuscreen expression":
                // A value of the wrong type is refused and leaves the property unchanged.
                if (value is string s0) { DefaultScreenExpression = s0; return true; }
                return false;
            case "Current menuscreen":
                if (value is int v1) { CurrentScreen = v1; return true; }
                return false;
            case "Resource path":
                if (value is string s2) { ResourcePath = s2; return true; }
                return false;
            case "isOwnDisplay":
                if (value is bool v3) { IsOwnDisplay = v3; return true; }
                return false;
            case "Enable demo expression":
                if (value is string s4) { EnableDemoExpression = s4; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
