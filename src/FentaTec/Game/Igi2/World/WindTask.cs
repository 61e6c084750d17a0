/*
 * Holds the ten script parameters of a level's Wind task and exposes them to the task system by
 * name. BindScriptParameters fills them positionally, in the order of the
 * GeneratedScriptParameters table. TryGetScriptValue and TrySetScriptValue read or replace one
 * value at a time, under the names the ScriptParam attributes use. The class overrides no Run, so
 * it only carries these values.
 */
namespace FentaTec.Game.Igi2.World;

using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;

public sealed class WindTask : Igi2Task
{
    public const string TypeName = "Wind";

    /// <summary>
    /// Like every parameter here, this stays at its default of zero or false until binding
    /// overwrites it.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Main Frequency")]
    public float MainFrequency { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gust Frequency")]
    public float GustFrequency { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Main Amplitude")]
    public float MainAmplitude { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gust Amplitude")]
    public float GustAmplitude { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Constant Strength")]
    public float ConstantStrength { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gust Lower Clamp")]
    public float GustLowerClamp { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Gust Upper Clamp")]
    public float GustUpperClamp { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Phase shift between morph channels")]
    public float MorphChannelPhaseShift { get; set; }

    /// <summary>
    /// Tagged as an Angle parameter, yet it is stored as a plain float and bound with ReadReal32,
    /// and the code applies no unit conversion to it.
    /// </summary>
    [ScriptParam(ScriptParamType.Angle, "Wind direction")]
    public float Direction { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Preview")]
    public bool Preview { get; set; }

    /// <summary>
    /// Parameter names and types in the order the level supplies them. BindScriptParameters reads
    /// in this same order, and the attributes and switches repeat the names. A new or moved
    /// parameter has to be changed in all of them.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Main Frequency", ScriptParamType.Real32),
        new TaskParameter("Gust Frequency", ScriptParamType.Real32),
        new TaskParameter("Main Amplitude", ScriptParamType.Real32),
        new TaskParameter("Gust Amplitude", ScriptParamType.Real32),
        new TaskParameter("Constant Strength", ScriptParamType.Real32),
        new TaskParameter("Gust Lower Clamp", ScriptParamType.Real32),
        new TaskParameter("Gust Upper Clamp", ScriptParamType.Real32),
        new TaskParameter("Phase shift between morph channels", ScriptParamType.Real32),
        new TaskParameter("Wind direction", ScriptParamType.Angle),
        new TaskParameter("Preview", ScriptParamType.Bool8),
    ];

    /// <summary>
    /// Every WindTask hands the base class this one shared static array.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the arguments strictly in sequence, each read taking the next value. Reordering these
    /// lines would shift values onto the wrong properties.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        MainFrequency = reader.ReadReal32();
        GustFrequency = reader.ReadReal32();
        MainAmplitude = reader.ReadReal32();
        GustAmplitude = reader.ReadReal32();
        ConstantStrength = reader.ReadReal32();
        GustLowerClamp = reader.ReadReal32();
        GustUpperClamp = reader.ReadReal32();
        MorphChannelPhaseShift = reader.ReadReal32();
        Direction = reader.ReadReal32();
        Preview = reader.ReadBool8();
    }


    /// <summary>
    /// Returns the named value boxed in its property's type. Matching is ordinal, so "main
    /// frequency" misses and is passed on to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Main Frequency":
                value = MainFrequency;
                return true;
            case "Gust Frequency":
                value = GustFrequency;
                return true;
            case "Main Amplitude":
                value = MainAmplitude;
                return true;
            case "Gust Amplitude":
                value = GustAmplitude;
                return true;
            case "Constant Strength":
                value = ConstantStrength;
                return true;
            case "Gust Lower Clamp":
                value = GustLowerClamp;
                return true;
            case "Gust Upper Clamp":
                value = GustUpperClamp;
                return true;
            case "Phase shift between morph channels":
                value = MorphChannelPhaseShift;
                return true;
            case "Wind direction":
                value = Direction;
                return true;
            case "Preview":
                value = Preview;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Assigns a value only when it already has the exact property type, so a boxed double or int
    /// for a float parameter is refused rather than converted.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Main Frequency" when value is float typedValue:
                MainFrequency = typedValue;
                return true;
            case "Gust Frequency" when value is float typedValue:
                GustFrequency = typedValue;
                return true;
            case "Main Amplitude" when value is float typedValue:
                MainAmplitude = typedValue;
                return true;
            case "Gust Amplitude" when value is float typedValue:
                GustAmplitude = typedValue;
                return true;
            case "Constant Strength" when value is float typedValue:
                ConstantStrength = typedValue;
                return true;
            case "Gust Lower Clamp" when value is float typedValue:
                GustLowerClamp = typedValue;
                return true;
            case "Gust Upper Clamp" when value is float typedValue:
                GustUpperClamp = typedValue;
                return true;
            case "Phase shift between morph channels" when value is float typedValue:
                MorphChannelPhaseShift = typedValue;
                return true;
            // The wind direction is accepted only as a float, the same type it is stored as.
            case "Wind direction" when value is float typedValue:
                Direction = typedValue;
                return true;
            case "Preview" when value is bool typedValue:
                Preview = typedValue;
                return true;
            // An owned name whose value failed its type check, null included, ends here with
            // false. The property is left unchanged and the base class is not asked.
            case "Main Frequency":
            case "Gust Frequency":
            case "Main Amplitude":
            case "Gust Amplitude":
            case "Constant Strength":
            case "Gust Lower Clamp":
            case "Gust Upper Clamp":
            case "Phase shift between morph channels":
            case "Wind direction":
            case "Preview":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
