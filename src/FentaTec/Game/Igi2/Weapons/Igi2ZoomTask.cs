/*
 * Holds a scripted weapon task's zoom settings: nine values bound from script arguments and
 * readable or writable by their script names, plus two scales derived from the field-of-view
 * bounds. BindScriptParameters reads values in the order of the parameter table that
 * ScriptParameters exposes, so the two must change together. Names outside the nine go to the base
 * task.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

public sealed class Igi2ZoomTask : Igi2Task
{
    public const string TypeName = "Zoom";

    /// <summary>
    /// Recomputed from MinimumFOV on every read, so later sets show at once; 90 degrees gives
    /// tan(45°) = 1.
    /// </summary>
    public float MinimumFieldOfViewScale => HalfTangent(MinimumFOV);

    public float MaximumFieldOfViewScale => HalfTangent(MaximumFOV);

    /// <summary>
    /// Turns a full angle in degrees into the tangent of half that angle: 60 degrees halves to 30,
    /// about 0.5236 radians, with a tangent near 0.577. An input of 0 gives 0, and angles near 180
    /// give very large results.
    /// </summary>
    private static float HalfTangent(float degrees)
    {
        X87Single radians = new(degrees);
        // The angle is halved before the degree-to-radian factor is applied, and both products go
        // through X87Single.
        radians = radians * new X87Single(0.5f) * new X87Single(MathF.PI / 180.0f);
        // Math.Tan takes Value as a double, and the result is wrapped again so that F yields a
        // float.
        X87Single tangent = new(Math.Tan(radians.Value));
        return tangent.F;
    }

    [ScriptParam(ScriptParamType.Real32, "Minimum FOV")]
    public float MinimumFOV { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Maximum FOV")]
    public float MaximumFOV { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Zoom Step Factor")]
    public float ZoomStepFactor { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Overlay QTaskType")]
    public int OverlayQTaskType { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Loop Sound")]
    public bool LoopSound { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Sound")]
    public string Sound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Stand Breath Offset (degrees)")]
    public float StandBreathOffsetDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Crouch Breath Offset (degrees)")]
    public float CrouchBreathOffsetDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Flat Breath Offset (degrees)")]
    public float FlatBreathOffsetDegrees { get; set; }

    /// <summary>
    /// The entries list the parameters in the order BindScriptParameters reads them, and their
    /// names are the keys that TryGetScriptValue and TrySetScriptValue match.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Minimum FOV", ScriptParamType.Real32),
        new("Maximum FOV", ScriptParamType.Real32),
        new("Zoom Step Factor", ScriptParamType.Real32),
        new("Overlay QTaskType", ScriptParamType.Int32),
        new("Loop Sound", ScriptParamType.Bool8),
        new("Sound", ScriptParamType.VarString),
        new("Stand Breath Offset (degrees)", ScriptParamType.Real32),
        new("Crouch Breath Offset (degrees)", ScriptParamType.Real32),
        new("Flat Breath Offset (degrees)", ScriptParamType.Real32)
    ];

    /// <summary>
    /// Returns the one shared static table, so every instance reports the same list.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Values are read in table order; reading in a different order would assign values to the
    /// wrong properties.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property changes.
        ArgumentNullException.ThrowIfNull(reader);
        MinimumFOV = reader.ReadReal32();
        MaximumFOV = reader.ReadReal32();
        ZoomStepFactor = reader.ReadReal32();
        OverlayQTaskType = reader.ReadInt32();
        LoopSound = reader.ReadBool8();
        Sound = reader.ReadString();
        StandBreathOffsetDegrees = reader.ReadReal32();
        CrouchBreathOffsetDegrees = reader.ReadReal32();
        FlatBreathOffsetDegrees = reader.ReadReal32();
    }

    /// <summary>
    /// Names match exactly and case-sensitively, and a known name always yields the current value,
    /// boxed.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Minimum FOV":
                value = MinimumFOV;
                return true;

            case "Maximum FOV":
                value = MaximumFOV;
                return true;

            case "Zoom Step Factor":
                value = ZoomStepFactor;
                return true;

            case "Overlay QTaskType":
                value = OverlayQTaskType;
                return true;

            case "Loop Sound":
                value = LoopSound;
                return true;

            case "Sound":
                value = Sound;
                return true;

            case "Stand Breath Offset (degrees)":
                value = StandBreathOffsetDegrees;
                return true;

            case "Crouch Breath Offset (degrees)":
                value = CrouchBreathOffsetDegrees;
                return true;

            case "Flat Breath Offset (degrees)":
                value = FlatBreathOffsetDegrees;
                return true;

            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A known name accepts only a value whose runtime type is exactly the property's type. For
    /// example, a boxed double 1.0 for "Minimum FOV" fails the float pattern and returns false,
    /// leaving the property unchanged. Null fails every pattern the same way.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Minimum FOV":
                if (value is float minimumfov)
                {
                    MinimumFOV = minimumfov;
                    return true;
                }

                return false;

            case "Maximum FOV":
                if (value is float maximumfov)
                {
                    MaximumFOV = maximumfov;
                    return true;
                }

                return false;

            case "Zoom Step Factor":
                if (value is float zoomstepfactor)
                {
                    ZoomStepFactor = zoomstepfactor;
                    return true;
                }

                return false;

            case "Overlay QTaskType":
                if (value is int overlayqtasktype)
                {
                    OverlayQTaskType = overlayqtasktype;
                    return true;
                }

                return false;

            case "Loop Sound":
                if (value is bool loopsound)
                {
                    LoopSound = loopsound;
                    return true;
                }

                return false;

            // Null fails the string pattern, so this path never stores null in Sound; an empty
            // string is accepted.
            case "Sound":
                if (value is string sound)
                {
                    Sound = sound;
                    return true;
                }

                return false;

            case "Stand Breath Offset (degrees)":
                if (value is float standbreathoffsetdegrees)
                {
                    StandBreathOffsetDegrees = standbreathoffsetdegrees;
                    return true;
                }

                return false;

            case "Crouch Breath Offset (degrees)":
                if (value is float crouchbreathoffsetdegrees)
                {
                    CrouchBreathOffsetDegrees = crouchbreathoffsetdegrees;
                    return true;
                }

                return false;

            case "Flat Breath Offset (degrees)":
                if (value is float flatbreathoffsetdegrees)
                {
                    FlatBreathOffsetDegrees = flatbreathoffsetdegrees;
                    return true;
                }

                return false;

            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
