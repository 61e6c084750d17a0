/*
 * Holds a stage's radiosity and texture-filter settings, read in a fixed order from script
 * arguments, and interpolates global lighting across its child keyframe tasks by time. Prepare
 * must run once the keyframes are attached: it prepares each keyframe, records the earliest and
 * latest key time, and forces a recompute at time zero. SetTime then recomputes only on a changed
 * time. Update either zeroes the outputs, copies one keyframe whole, or lerps the five light
 * categories and the sky and water colours between the two keyframes around the time. The eight
 * script values can also be read and written by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A stage's global ambient, sky and water lighting (igi4.exe 0x412620 / 0x412760). Children
/// are per-key-time <see cref="Igi2GlobalLightKeyframeTask"/>s; <see cref="SetTime"/> lerps
/// between them on the time of day. The radiosity and texture filter settings are read from
/// the script.
/// </summary>
public sealed class Igi2GlobalLightTask : Igi2Task
{
    public const string TypeName = "GlobalLight";
    /// <summary>
    /// Fixes the length of _categories and the loop count in Update and Take. Each keyframe's
    /// Linked must therefore have at least five entries, indices 0 to 4.
    /// </summary>
    public const int Categories = 5;
    public const float FogDensityScale = 0.0005f;

    // In the script's argument order.
    [ScriptParam(ScriptParamType.Real32, "Radiosity intensity ")] public float RadiosityIntensity { get; set; } = 1000.0f;
    [ScriptParam(ScriptParamType.Real32, "Radiosity gamma")] public float RadiosityGamma { get; set; } = 0.7f;
    [ScriptParam(ScriptParamType.Real32, "Radiosity fadeout")] public float RadiosityFadeout { get; set; } = 20.0f;
    [ScriptParam(ScriptParamType.Real32, "Radiosity dirlight softness")] public float RadiosityDirlightSoftness { get; set; } = 0.15f;
    [ScriptParam(ScriptParamType.Bool8, "Radiosity terrain shadows")] public bool RadiosityTerrainShadows { get; set; }
    [ScriptParam(ScriptParamType.Real32x3, "Texture filter ambient colour")] public Vector3f TextureFilterAmbient { get; set; }
    [ScriptParam(ScriptParamType.Real32x3, "Texture filter scale")] public Vector3f TextureFilterScale { get; set; } = new Vector3f(1, 1, 1);
    [ScriptParam(ScriptParamType.Real32, "Texture filter gamma")] public float TextureFilterGamma { get; set; } = 1.0f;

    /// <summary>
    /// Mirrors the ScriptParam attributes in name, type and order. These strings, including the
    /// trailing space of the first, are also the keys the switch statements below match exactly.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = {
        new("Radiosity intensity ", ScriptParamType.Real32),
        new("Radiosity gamma", ScriptParamType.Real32),
        new("Radiosity fadeout", ScriptParamType.Real32),
        new("Radiosity dirlight softness", ScriptParamType.Real32),
        new("Radiosity terrain shadows", ScriptParamType.Bool8),
        new("Texture filter ambient colour", ScriptParamType.Real32x3),
        new("Texture filter scale", ScriptParamType.Real32x3),
        new("Texture filter gamma", ScriptParamType.Real32),
    };

    private readonly Igi2LightCategory[] _categories = new Igi2LightCategory[Categories];
    /// <summary>
    /// The bounds start inverted so the first Math.Max and Math.Min in Prepare replace them. Until
    /// Prepare runs they differ, so Update never takes its single-keyframe branch.
    /// </summary>
    private float _minTime = float.MaxValue;
    private float _maxTime = float.MinValue;
    /// <summary>
    /// NaN compares unequal to every float, itself included, so the next SetTime always reaches
    /// Update.
    /// </summary>
    private float _time = float.NaN;

    /// <summary>Keyframe colours lerped between the two keyframes bracketing the current time.</summary>
    public IReadOnlyList<Igi2LightCategory> Category => _categories;

    public Vector3f SkyColour { get; private set; }
    public Vector3f WaterAmbient { get; private set; }
    public Vector3f WaterColour { get; private set; }
    public float Time => _time;

    /// <summary>Resets the time bounds, prepares each keyframe, and applies the lighting
    /// at time zero (igi4.exe 0x412620 / 0x412760).</summary>
    public void Prepare()
    {
        _minTime = float.MaxValue;
        _maxTime = float.MinValue;

        // The bounds come only from this pass. Keyframes added afterwards do not move them until
        // Prepare runs again.
        foreach (Igi2GlobalLightKeyframeTask keyframe in Keyframes)
        {
            keyframe.Prepare();
            _maxTime = Math.Max(_maxTime, keyframe.KeyTime);
            _minTime = Math.Min(_minTime, keyframe.KeyTime);
        }

        // Without this reset, SetTime(0) would return early whenever the previous time was already
        // zero, leaving stale lighting from before Prepare.
        _time = float.NaN;
        SetTime(0.0f);
    }

    /// <summary>igi4.exe 0x4126f0: ignores a repeat, otherwise recomputes the lighting.</summary>
    public void SetTime(float time)
    {
        // The comparison is exact float equality. A NaN argument never matches, so it always
        // recomputes.
        if (time == _time)
            return;   // igi4.exe 0x4126f0: an unchanged time reaches nobody.

        _time = time;
        Update();
    }

    private IEnumerable<Igi2GlobalLightKeyframeTask> Keyframes =>
        Children.OfType<Igi2GlobalLightKeyframeTask>();

    private void Update()
    {
        // head is the first keyframe in child order, which need not be the one with the smallest
        // KeyTime.
        Igi2GlobalLightKeyframeTask? head = Keyframes.FirstOrDefault();
        if (head is null)
        {
            // igi4.exe 0x412760 zeroes on an empty list.
            Array.Clear(_categories);
            SkyColour = default;
            WaterAmbient = default;
            WaterColour = default;
            return;
        }

        if (_maxTime == _minTime)
        {
            // Single keyframe, or a time scrub collapsed the bounds: igi4.exe 0x412620
            // divides by _maxTime - _minTime and would take the resulting exception, so
            // the scrub is answered with the first keyframe instead of a fault.
            Take(head);
            return;
        }

        // The bracket's Current and Forward become the lower and upper keyframes around _time.
        var span = Igi2KeyframeSpan.Bracket(Keyframes, static k => k.KeyTime, _time);
        Igi2GlobalLightKeyframeTask? lower = span.Current;
        Igi2GlobalLightKeyframeTask? upper = span.Forward;
        if (lower is null)
        {
            // upper is dereferenced without a check, so this branch relies on Forward being
            // non-null whenever Current is null.
            Take(upper!);
            return;
        }

        if (upper is null || ReferenceEquals(lower, upper) || lower.KeyTime == upper.KeyTime)
        {
            // igi4.exe 0x412620 computes (time - lower) / (upper - lower) anyway and reads
            // where a zero span would divide; a stacked pair reads as an instant switch.
            Take(lower);
            return;
        }

        // The checks above guarantee a non-zero denominator. For example, with lower at 6, upper
        // at 18 and time 9, rate = (9 - 6) / (18 - 6) = 0.25.
        X87Single rate = ((X87Single)_time - (X87Single)lower.KeyTime) / ((X87Single)upper.KeyTime - (X87Single)lower.KeyTime);

        // igi4.exe 0x412620 lerps every light channel.
        for (int i = 0; i < Categories; i++)
            _categories[i] = Igi2LightCategory.Lerp(lower.Linked[i], upper.Linked[i], rate);

        SkyColour = Igi2KeyframeSpan.Lerp(lower.SkyColour, upper.SkyColour, rate);
        WaterAmbient = Igi2KeyframeSpan.Lerp(lower.WaterAmbient, upper.WaterAmbient, rate);
        WaterColour = Igi2KeyframeSpan.Lerp(lower.WaterColour, upper.WaterColour, rate);
    }

    private void Take(Igi2GlobalLightKeyframeTask keyframe)
    {
        // Every slot of the shared array is overwritten, so nothing from an earlier lerp survives.
        for (int i = 0; i < Categories; i++)
            _categories[i] = keyframe.Linked[i];

        SkyColour = keyframe.SkyColour;
        WaterAmbient = keyframe.WaterAmbient;
        WaterColour = keyframe.WaterColour;
    }

    /// <summary>The parameters of the "GlobalLight" script task.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters =>
        GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property is changed.
        ArgumentNullException.ThrowIfNull(reader);

        // Each read consumes the next argument. Reordering these calls would shift every later
        // value into the wrong property.
        RadiosityIntensity = reader.ReadReal32();
        RadiosityGamma = reader.ReadReal32();
        RadiosityFadeout = reader.ReadReal32();
        RadiosityDirlightSoftness = reader.ReadReal32();
        RadiosityTerrainShadows = reader.ReadBool8();
        TextureFilterAmbient = reader.ReadReal32x3();
        TextureFilterScale = reader.ReadReal32x3();
        TextureFilterGamma = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names must match exactly, including the trailing space in the first one. Any other name
        // is passed to the base class.
        switch (name)
        {
            case "Radiosity intensity ": value = RadiosityIntensity; return true;
            case "Radiosity gamma": value = RadiosityGamma; return true;
            case "Radiosity fadeout": value = RadiosityFadeout; return true;
            case "Radiosity dirlight softness": value = RadiosityDirlightSoftness; return true;
            case "Radiosity terrain shadows": value = RadiosityTerrainShadows; return true;
            case "Texture filter ambient colour": value = TextureFilterAmbient; return true;
            case "Texture filter scale": value = TextureFilterScale; return true;
            case "Texture filter gamma": value = TextureFilterGamma; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Radiosity intensity ":
                // The pattern needs a boxed float, so a boxed double or int is rejected and the
                // property is left unchanged. None of these setters calls Update, so changing a
                // value does not recompute the lighting.
                if (value is not float v0)
                    return false;
                RadiosityIntensity = v0;
                return true;
            case "Radiosity gamma":
                if (value is not float v1)
                    return false;
                RadiosityGamma = v1;
                return true;
            case "Radiosity fadeout":
                if (value is not float v2)
                    return false;
                RadiosityFadeout = v2;
                return true;
            case "Radiosity dirlight softness":
                if (value is not float v3)
                    return false;
                RadiosityDirlightSoftness = v3;
                return true;
            case "Radiosity terrain shadows":
                if (value is not bool v4)
                    return false;
                RadiosityTerrainShadows = v4;
                return true;
            case "Texture filter ambient colour":
                if (value is not Vector3f v5)
                    return false;
                TextureFilterAmbient = v5;
                return true;
            case "Texture filter scale":
                if (value is not Vector3f v6)
                    return false;
                TextureFilterScale = v6;
                return true;
            case "Texture filter gamma":
                if (value is not float v7)
                    return false;
                TextureFilterGamma = v7;
                return true;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
