using System.Collections.Generic;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Scriptable water surface with four float settings, read in a fixed order and reachable by name.
/// </summary>
public sealed class WaterLayerTask : Igi2Task
{
    public const string TypeName = "WaterLayer";
    /// <summary>
    /// Must list the same settings, in the same order, as BindScriptParameters reads them.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new(nameof(Frequency), ScriptParamType.Real32),
        new(nameof(Amplitude), ScriptParamType.Real32),
        new(nameof(Speed), ScriptParamType.Real32),
        new(nameof(Angle), ScriptParamType.Real32)
    ];
    [ScriptParam(ScriptParamType.Real32, "Frequency")]
    public float Frequency
    {
        get;
        set;
    } = 100.0f;
    [ScriptParam(ScriptParamType.Real32, "Amplitude")]
    public float Amplitude
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Speed")]
    public float Speed
    {
        get;
        set;
    } = 1.0f;
    [ScriptParam(ScriptParamType.Real32, "Angle")]
    public float Angle
    {
        get;
        set;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads four floats in order: Frequency, Amplitude, Speed, Angle.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Frequency = reader.ReadReal32();
        Amplitude = reader.ReadReal32();
        Speed = reader.ReadReal32();
        Angle = reader.ReadReal32();
    }

    /// <summary>
    /// Every display name matches its property name, so renaming a property also changes the script
    /// key.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case nameof(Frequency):
                value = Frequency;
                return true;
            case nameof(Amplitude):
                value = Amplitude;
                return true;
            case nameof(Speed):
                value = Speed;
                return true;
            case nameof(Angle):
                value = Angle;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A known name with a value that is not a boxed float breaks out of the switch to the final
    /// false. Unknown names go to the base task.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case nameof(Frequency):
                if (value is float frequencyValue)
                {
                    Frequency = frequencyValue;
                    return true;
                }
                break;
            case nameof(Amplitude):
                if (value is float amplitudeValue)
                {
                    Amplitude = amplitudeValue;
                    return true;
                }
                break;
            case nameof(Speed):
                if (value is float speedValue)
                {
                    Speed = speedValue;
                    return true;
                }
                break;
            case nameof(Angle):
                if (value is float angleValue)
                {
                    Angle = angleValue;
                    return true;
                }
                break;
            default:
                return base.TrySetScriptValue(name, value);
        }
        // Reached only when a known name gets a value of the wrong type, and the setting is left
        // as it was.
        return false;
    }
}
