/*
 * A scripted cutscene node whose parameters are filled in a fixed order from a script argument
 * stream and can be read and written by their script names. Its run flag, finished flag and tick
 * count are exposed as script variables. On each level tick, if a cutscene runtime and a live
 * scene state are attached and the runtime runs in that level, the runtime drives the scene;
 * otherwise the level runs this task's children. The parameter table, the reader order and both
 * name switches list the same fourteen keys.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Net;

namespace FentaTec.Game.World;

/// <summary>Port of `src/level/world/CutSceneTask.cpp`.</summary>
public class CutSceneTask : GameTask, ILevelTicked, ICutsceneScene
{
    public const string TypeName = "CutScene";

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Start time (seconds)")]
    public float StartTime { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Initial run")]
    public bool InitialRun { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time scale")]
    public float TimeScale { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor")]
    public float ViewportHeightFactor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor fade in time")]
    public float ViewportFadeIn { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Viewport height factor fade out time")]
    public float ViewportFadeOut { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time of day")]
    public float TimeOfDay { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Run")]
    public string Run { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Reset")]
    public string Reset { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Time delta (seconds)")]
    public string TimeDelta { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Start expression")]
    public string StartExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Stop expression")]
    public string StopExpression { get; set; } = string.Empty;

    /// <summary>
    /// These runtime flags and the counter are bound to script variables in OnExportVars, not
    /// declared as script parameters, so BindScriptParameters and the name switches leave them
    /// untouched.
    /// </summary>
    public bool IsRun { get; set; }
    public bool IsFinished { get; set; }
    public int Ticks { get; set; }
    /// <summary>
    /// Exposes the base task Id through the scene interface.
    /// </summary>
    int ICutsceneScene.Id => Id;
    /// <summary>
    /// Both must be set before a tick for the runtime to drive the scene, and leaving either one
    /// null makes the tick fall back to running children.
    /// </summary>
    internal CutsceneRuntime? Cutscenes { get; set; }
    internal CutsceneSceneState? Playing { get; set; }

    void ILevelTicked.Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        CutsceneRuntime? cutscenes = Cutscenes;
        CutsceneSceneState? scene = Playing;
        // If the runtime does not run in the given level, or nothing is attached, the children run
        // as ordinary level tasks instead of the scene.
        if (cutscenes is not null && scene is not null && cutscenes.RunsIn(level))
            cutscenes.RunScene(scene);
        else
            level.RunChildren(this);
    }

    /// <summary>
    /// Scripts see these under names that differ from the property names, so script lookups must
    /// use these strings.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindBool(this, "isRun", () => IsRun, value => IsRun = value);
        variables.BindBool(this, "isFinished", () => IsFinished, value => IsFinished = value);
        variables.BindInt(this, "nTick", () => Ticks, value => Ticks = value, 4);
    }

    /// <summary>
    /// The order follows the read order in BindScriptParameters, not the order the properties are
    /// declared: Run, Reset and Time delta come right after Orientation, and Start and Stop
    /// expression come last.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x3),
        new("Run", ScriptParamType.LevelExpression),
        new("Reset", ScriptParamType.LevelExpression),
        new("Time delta (seconds)", ScriptParamType.LevelExpression),
        new("Start time (seconds)", ScriptParamType.Real32),
        new("Initial run", ScriptParamType.Bool8),
        new("Time scale", ScriptParamType.Real32),
        new("Viewport height factor", ScriptParamType.Real32),
        new("Viewport height factor fade in time", ScriptParamType.Real32),
        new("Viewport height factor fade out time", ScriptParamType.Real32),
        new("Time of day", ScriptParamType.Real32),
        new("Start expression", ScriptParamType.LevelExpression),
        new("Stop expression", ScriptParamType.LevelExpression)
    ];

    /// <summary>
    /// Returns the shared static table, so every instance reports the same parameter list.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads by position with no names, so the calls must stay in the same order as
    /// GeneratedScriptParameters; inserting or swapping one call shifts every later value into the
    /// wrong property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Run = reader.ReadString();
        Reset = reader.ReadString();
        TimeDelta = reader.ReadString();
        StartTime = reader.ReadReal32();
        InitialRun = reader.ReadBool8();
        TimeScale = reader.ReadReal32();
        ViewportHeightFactor = reader.ReadReal32();
        ViewportFadeIn = reader.ReadReal32();
        ViewportFadeOut = reader.ReadReal32();
        TimeOfDay = reader.ReadReal32();
        StartExpression = reader.ReadString();
        StopExpression = reader.ReadString();
    }

    /// <summary>
    /// Maps each script parameter name to its property, boxing value types; unknown names go to the
    /// base class, which decides whether they exist.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Run": value = Run; return true;
            case "Reset": value = Reset; return true;
            case "Time delta (seconds)": value = TimeDelta; return true;
            case "Start time (seconds)": value = StartTime; return true;
            case "Initial run": value = InitialRun; return true;
            case "Time scale": value = TimeScale; return true;
            case "Viewport height factor": value = ViewportHeightFactor; return true;
            case "Viewport height factor fade in time": value = ViewportFadeIn; return true;
            case "Viewport height factor fade out time": value = ViewportFadeOut; return true;
            case "Time of day": value = TimeOfDay; return true;
            case "Start expression": value = StartExpression; return true;
            case "Stop expression": value = StopExpression; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Accepts a value only when its runtime type matches the property exactly. For example, a
    /// boxed double 1.5 for "Time scale" fails the float pattern and returns false with the
    /// property unchanged, and null fails every case. Unknown names pass to the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d p) { Position = p; return true; } return false;
            case "Orientation": if (value is Vector3f o) { Orientation = o; return true; } return false;
            case "Run": if (value is string run) { Run = run; return true; } return false;
            case "Reset": if (value is string reset) { Reset = reset; return true; } return false;
            case "Time delta (seconds)": if (value is string delta) { TimeDelta = delta; return true; } return false;
            case "Start time (seconds)": if (value is float start) { StartTime = start; return true; } return false;
            case "Initial run": if (value is bool initial) { InitialRun = initial; return true; } return false;
            case "Time scale": if (value is float scale) { TimeScale = scale; return true; } return false;
            case "Viewport height factor": if (value is float height) { ViewportHeightFactor = height; return true; } return false;
            case "Viewport height factor fade in time": if (value is float fadeIn) { ViewportFadeIn = fadeIn; return true; } return false;
            case "Viewport height factor fade out time": if (value is float fadeOut) { ViewportFadeOut = fadeOut; return true; } return false;
            case "Time of day": if (value is float timeOfDay) { TimeOfDay = timeOfDay; return true; } return false;
            case "Start expression": if (value is string startExpression) { StartExpression = startExpression; return true; } return false;
            case "Stop expression": if (value is string stopExpression) { StopExpression = stopExpression; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
