/*
 * A level task for one placed ambient sound area. Its script fields are position, orientation,
 * size, the two delays and the sound definition. Each field is bound from the script in the fixed
 * order of the parameter table, and each can be read or written by its script name. On each Run,
 * the linked placed area is handed to the ambience registry and then the task's children run. Area
 * and Ambience are set internally. When either is null, Run skips the registry and only runs the
 * children.
 */
using System;
using System.Collections.Generic;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.Igi1.World;

/// <summary>AmbientArea: one placed sound area of the level, run through the
/// ambience registry.</summary>
public sealed class Igi1AmbientAreaTask : TickedTask
{
    public const string TypeName = "AmbientArea";

    /// <summary>
    /// The order of this table has to match the read order in BindScriptParameters. The names here
    /// are the exact keys, spaces included, that the script-value switches accept.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new[]
    {
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("Size", ScriptParamType.Real64x3),
        new TaskParameter("Min Delay", ScriptParamType.Real64),
        new TaskParameter("Random wait", ScriptParamType.Real64),
        new TaskParameter("SoundDef", ScriptParamType.VarString),
    };

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real64x3, "Size")]
    public Vector3d Size { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Min Delay")]
    public double MinDelay { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Random wait")]
    public double RandomWait { get; set; }

    [ScriptParam(ScriptParamType.VarString, "SoundDef")]
    public string SoundDef { get; set; } = string.Empty;

    internal PlacedAmbientArea? Area { get; set; }
    internal AmbientAreaRegistry? Ambience { get; set; }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // The area is captured once. With no area, Ambience is never touched, and a null Ambience
        // is skipped by the null-conditional call.
        if (Area is { } area)
            Ambience?.RunFromWalk(area);
        // Children run on every tick, whether or not an area was handed to the registry.
        level.RunChildren(this);
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Each read consumes the next value in sequence. Swapping two reads would put one field's
        // value into another, for example the size into the position.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Size = reader.ReadReal64x3();
        MinDelay = reader.ReadReal64();
        RandomWait = reader.ReadReal64();
        SoundDef = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Unknown names fall through to the base task's values.
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Size": value = Size; return true;
            case "Min Delay": value = MinDelay; return true;
            case "Random wait": value = RandomWait; return true;
            case "SoundDef": value = SoundDef; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Only an exact type match is accepted. A boxed int 5 sent to "Min Delay" fails the
            // double test, so the method returns false and MinDelay keeps its value.
            case "Position": if (value is Vector3d position) { Position = position; return true; } break;
            case "Orientation": if (value is Vector3f orientation) { Orientation = orientation; return true; } break;
            case "Size": if (value is Vector3d size) { Size = size; return true; } break;
            case "Min Delay": if (value is double minDelay) { MinDelay = minDelay; return true; } break;
            case "Random wait": if (value is double randomWait) { RandomWait = randomWait; return true; } break;
            case "SoundDef": if (value is string soundDef) { SoundDef = soundDef; return true; } break;
            default: return base.TrySetScriptValue(name, value);
        }

        // Invalid values keep their current value; no generic built-in conversion.
        return false;
    }
}
