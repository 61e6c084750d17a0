/*
 * Holds the settings of a rain or snow particle task and, on each Run, re-evaluates an optional
 * level expression to set IsActive. Values arrive in a fixed order through BindScriptParameters.
 * They can then be read or written by display name through TryGetScriptValue and
 * TrySetScriptValue, and GeneratedScriptParameters lists the same names and types in the same
 * order. The expression is compiled lazily on the first Run and cached, so editing
 * ActiveExpression afterwards does not change which condition is evaluated. Layers and Texture
 * derive render settings from Density and IsRain.
 */
using System;
using System.Collections.Generic;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;

using FlowLevelExpressions = FentaTec.Game.Igi2.Flow.Igi2LevelExpressions;
using FlowRun = FentaTec.Game.Igi2.Flow.Igi2LevelRun;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Renders I.G.I. 2's vertical rain or snow particle volume.
/// </summary>
public sealed class Igi2RainEffectTask : Igi2Task
{
    public const string TypeName = "RainEffect";
    public const string RainTexture = "drop.tga";
    public const string SnowTexture = "snow.tex";
    public const int MaximumDensity = 32;

    /// <summary>
    /// Compiled form of ActiveExpression; null until the first Run, then reused for every later
    /// Run.
    /// </summary>
    private LevelExpression _active;

    [ScriptParam(ScriptParamType.Bool8, "Is Rain")]
    public bool IsRain { get; set; } = true;

    [ScriptParam(ScriptParamType.Real32, "Traceline start")]
    public float TracelineStart { get; set; } = 50f;

    [ScriptParam(ScriptParamType.Real32, "Traceline end")]
    public float TracelineEnd { get; set; } = 20f;

    [ScriptParam(ScriptParamType.Real32x3, "Rain Colour")]
    public Vector3f Colour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Rain Alpha")]
    public float Alpha { get; set; } = 0.3f;

    [ScriptParam(ScriptParamType.Int32, "Density")]
    public int Density { get; set; } = 1;

    [ScriptParam(ScriptParamType.LevelExpression, "Is Active")]
    public string ActiveExpression { get; set; } = string.Empty;

    /// <summary>
    /// Starts true, so the effect counts as active before Run has evaluated any condition.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Density clamped into 1..32: 0 or a negative value gives 1 layer, 40 gives 32.
    /// </summary>
    public int Layers => Math.Clamp(Density, 1, MaximumDensity);

    public string Texture => IsRain ? RainTexture : SnowTexture;

    public override void Run(FlowRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Compiled only once, using the task's Name and the level's natives. A non-empty
        // condition's result is truncated and then narrowed to a byte, and only that byte is
        // compared with zero.
        _active ??= FlowLevelExpressions.Create(ActiveExpression, Name, level.Natives);
        // An empty condition is constant true.
        IsActive = _active.IsEmpty || (byte)LevelExpression.Truncate(level.Evaluate(_active)) != 0;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Names and types must match the ScriptParam attributes and the read order of
    /// BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Is Rain", ScriptParamType.Bool8),
        new("Traceline start", ScriptParamType.Real32),
        new("Traceline end", ScriptParamType.Real32),
        new("Rain Colour", ScriptParamType.Real32x3),
        new("Rain Alpha", ScriptParamType.Real32),
        new("Density", ScriptParamType.Int32),
        new("Is Active", ScriptParamType.LevelExpression),
    };

    /// <summary>
    /// Reads strictly in declaration order; moving any read shifts every later value into the wrong
    /// property. The level expression is stored as plain text, not compiled here.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        IsRain = reader.ReadBool8();
        TracelineStart = reader.ReadReal32();
        TracelineEnd = reader.ReadReal32();
        Colour = reader.ReadReal32x3();
        Alpha = reader.ReadReal32();
        Density = reader.ReadInt32();
        ActiveExpression = reader.ReadString();
    }

    /// <summary>
    /// Unknown names fall through to the base task's values.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Is Rain": value = IsRain; return true;
            case "Traceline start": value = TracelineStart; return true;
            case "Traceline end": value = TracelineEnd; return true;
            case "Rain Colour": value = Colour; return true;
            case "Rain Alpha": value = Alpha; return true;
            case "Density": value = Density; return true;
            case "Is Active": value = ActiveExpression; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value is accepted only if its runtime type matches exactly, so a double for a float field
    /// returns false. Changing "Is Active" after the first Run does not recompile the cached
    /// expression.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Is Rain": if (value is bool rain) { IsRain = rain; return true; } return false;
            case "Traceline start": if (value is float start) { TracelineStart = start; return true; } return false;
            case "Traceline end": if (value is float end) { TracelineEnd = end; return true; } return false;
            case "Rain Colour": if (value is Vector3f colour) { Colour = colour; return true; } return false;
            case "Rain Alpha": if (value is float alpha) { Alpha = alpha; return true; } return false;
            case "Density": if (value is int density) { Density = density; return true; } return false;
            case "Is Active": return value is string text && (ActiveExpression = text) == text;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
