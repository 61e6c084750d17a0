using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Scriptable terrain object whose settings are filled from script arguments in a fixed order and
/// can be read or written by display name.
/// </summary>
public sealed class TerrainTask : Igi2Task
{
    public const string TypeName = "Terrain";
    /// <summary>
    /// Order and types here must match the read order in BindScriptParameters; a mismatch shifts
    /// every later value onto the wrong setting.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new(nameof(Position), ScriptParamType.Real64x3),
        new("World width", ScriptParamType.Real32),
        new("World height", ScriptParamType.Real32),
        new(nameof(Detail), ScriptParamType.Real32),
        new(nameof(Adaption), ScriptParamType.Real32),
        new("Brush size", ScriptParamType.Real32),
        new("Brush power", ScriptParamType.Real32),
        new("Shadow samples", ScriptParamType.Int32),
        new("Shadow spread", ScriptParamType.Real32),
        new("Minimum brush size", ScriptParamType.Real32),
        new("Maximum brush size", ScriptParamType.Real32),
        new("Minimum brush power", ScriptParamType.Real32),
        new("Maximum brush power", ScriptParamType.Real32),
        new("Number of brushes", ScriptParamType.Int32)
    ];
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "World width")]
    public float WorldWidth
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "World height")]
    public float WorldHeight
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Detail")]
    public float Detail
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Adaption")]
    public float Adaption
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Brush size")]
    public float BrushSize
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Brush power")]
    public float BrushPower
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Int32, "Shadow samples")]
    public int ShadowSamples
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Shadow spread")]
    public float ShadowSpread
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Minimum brush size")]
    public float MinimumBrushSize
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Maximum brush size")]
    public float MaximumBrushSize
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Minimum brush power")]
    public float MinimumBrushPower
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Real32, "Maximum brush power")]
    public float MaximumBrushPower
    {
        get;
        set;
    }
    [ScriptParam(ScriptParamType.Int32, "Number of brushes")]
    public int BrushCount
    {
        get;
        set;
    }

    /// <summary>
    /// Returns the same shared static array for every instance, so it must not be changed at run
    /// time.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads exactly fourteen values in declaration order: one 64-bit vector, then floats, with
    /// ints at positions eight and fourteen. Adding or moving a setting means changing this method,
    /// the parameter table and both lookup switches together.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Fails before any property is touched, so a null reader leaves every setting unchanged.
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        WorldWidth = reader.ReadReal32();
        WorldHeight = reader.ReadReal32();
        Detail = reader.ReadReal32();
        Adaption = reader.ReadReal32();
        BrushSize = reader.ReadReal32();
        BrushPower = reader.ReadReal32();
        // Declared as UInt32 but read and stored as a signed int, so values above int.MaxValue
        // cannot be held as the same number.
        ShadowSamples = reader.ReadInt32();
        ShadowSpread = reader.ReadReal32();
        MinimumBrushSize = reader.ReadReal32();
        MaximumBrushSize = reader.ReadReal32();
        MinimumBrushPower = reader.ReadReal32();
        MaximumBrushPower = reader.ReadReal32();
        BrushCount = reader.ReadInt32();
    }

    /// <summary>
    /// Names are matched case-sensitively against the display names, which include spaces. Unknown
    /// names fall through to the base task, so shared settings stay reachable.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        // The cases using nameof rely on the property name matching the display name; renaming
        // Position, Detail or Adaption would also rename the script key.
        switch (name)
        {
            case nameof(Position):
                value = Position;
                return true;
            case "World width":
                value = WorldWidth;
                return true;
            case "World height":
                value = WorldHeight;
                return true;
            case nameof(Detail):
                value = Detail;
                return true;
            case nameof(Adaption):
                value = Adaption;
                return true;
            case "Brush size":
                value = BrushSize;
                return true;
            case "Brush power":
                value = BrushPower;
                return true;
            case "Shadow samples":
                value = ShadowSamples;
                return true;
            case "Shadow spread":
                value = ShadowSpread;
                return true;
            case "Minimum brush size":
                value = MinimumBrushSize;
                return true;
            case "Maximum brush size":
                value = MaximumBrushSize;
                return true;
            case "Minimum brush power":
                value = MinimumBrushPower;
                return true;
            case "Maximum brush power":
                value = MaximumBrushPower;
                return true;
            case "Number of brushes":
                value = BrushCount;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A known name with a value of the wrong boxed type returns false and leaves the setting
    /// unchanged. The value is not converted, so a boxed double for a float setting is rejected,
    /// and so is null.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case nameof(Position):
                if (value is Vector3d positionValue)
                {
                    Position = positionValue;
                    return true;
                }
                return false;
            case "World width":
                if (value is float worldWidthValue)
                {
                    WorldWidth = worldWidthValue;
                    return true;
                }
                return false;
            case "World height":
                if (value is float worldHeightValue)
                {
                    WorldHeight = worldHeightValue;
                    return true;
                }
                return false;
            case nameof(Detail):
                if (value is float detailValue)
                {
                    Detail = detailValue;
                    return true;
                }
                return false;
            case nameof(Adaption):
                if (value is float adaptionValue)
                {
                    Adaption = adaptionValue;
                    return true;
                }
                return false;
            case "Brush size":
                if (value is float brushSizeValue)
                {
                    BrushSize = brushSizeValue;
                    return true;
                }
                return false;
            case "Brush power":
                if (value is float brushPowerValue)
                {
                    BrushPower = brushPowerValue;
                    return true;
                }
                return false;
            case "Shadow samples":
                // Only a boxed int is accepted here, although the declared script type is UInt32.
                // A boxed uint is rejected.
                if (value is int shadowSamplesValue)
                {
                    ShadowSamples = shadowSamplesValue;
                    return true;
                }
                return false;
            case "Shadow spread":
                if (value is float shadowSpreadValue)
                {
                    ShadowSpread = shadowSpreadValue;
                    return true;
                }
                return false;
            case "Minimum brush size":
                if (value is float minimumBrushSizeValue)
                {
                    MinimumBrushSize = minimumBrushSizeValue;
                    return true;
                }
                return false;
            case "Maximum brush size":
                if (value is float maximumBrushSizeValue)
                {
                    MaximumBrushSize = maximumBrushSizeValue;
                    return true;
                }
                return false;
            case "Minimum brush power":
                if (value is float minimumBrushPowerValue)
                {
                    MinimumBrushPower = minimumBrushPowerValue;
                    return true;
                }
                return false;
            case "Maximum brush power":
                if (value is float maximumBrushPowerValue)
                {
                    MaximumBrushPower = maximumBrushPowerValue;
                    return true;
                }
                return false;
            case "Number of brushes":
                if (value is int brushCountValue)
                {
                    BrushCount = brushCountValue;
                    return true;
                }
                return false;
            // Only names not handled above are passed to the base task, so these settings cannot
            // be overridden through it.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
