/*
 * Holds the settings of a Forest task, a script task that lays static foliage over an area, and
 * moves them between script data and typed properties. Every setting has a script name and a wire
 * type, and these appear four times: in the property attributes, in GeneratedScriptParameters, in
 * the read order of BindScriptParameters, and in the two name switches. All four must agree
 * exactly, since each lookup uses the literal name string. Names the forest does not know are
 * passed to Igi2Task, the base class. PlacementResource derives a per-task file name from Id, the
 * task's id.
 */
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Interaction;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Bulk-generates static foliage over an area.
/// </summary>
public sealed class ForestTask : Igi2Task
{
    public const string TypeName = "Forest";

    /// <summary>
    /// Each attribute pairs a property with its script name and wire type; renaming the string here
    /// without changing the list and both switches would make lookups by that name fall through to
    /// the base class.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The model name the foliage is generated from.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Area size")]
    public float AreaSize { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Randomize area")]
    public bool RandomizeArea { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Update")]
    public bool Update { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Calculate light")]
    public bool CalculateLight { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Density of trees [1/m^2]")]
    public float Density { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Random rotation range")]
    public float RandomRotationRange { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Random X-scale range")]
    public float RandomScaleRangeX { get; set; }
    /// <summary>
    /// The script name ends in a space, and lookups compare the whole string, so every copy of this
    /// name must keep that trailing space.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Random Y-scale range ")]
    public float RandomScaleRangeY { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Random Z-scale range")]
    public float RandomScaleRangeZ { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Isotropic scaling")]
    public bool IsotropicScaling { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Number of trees")]
    public int TreeCount { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Brush size (m)")]
    public float BrushSize { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Brush draw/delete")]
    public bool BrushDeletes { get; set; }
    [ScriptParam(ScriptParamType.Real32, "View cutoff (m) (limited by object lod settings)")]
    public float ViewCutoff { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Normalize objects to ground")]
    public bool NormalizeToGround { get; set; }
    [ScriptParam(ScriptParamType.Int32, "Number of LODs affected by the wind")]
    public int WindAffectedLods { get; set; }

    /// <summary>
    /// Nothing is set here: Model starts as an empty string, numbers as zero and flags as false
    /// until BindScriptParameters or TrySetScriptValue fills them.
    /// </summary>
    public ForestTask()
    {
    }

    /// <summary>
    /// The placement file of this forest, named after the task's id.
    /// </summary>
    public string PlacementResource
    {
        get
        {
            // An Id of -1 makes the getter throw instead of returning a file name, because the id
            // is the only part of the name that varies.
            if (Id == -1)
            {
                throw new InvalidOperationException(
                    "A Forest task with no level id has no placement file; the id is what names it.");
            }

            // Formatting with the invariant culture keeps the number free of culture-specific
            // characters, so an Id of 12 always gives "MISSION:forest_12.dat".
            return string.Create(CultureInfo.InvariantCulture, $"MISSION:forest_{Id}.dat");
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = [
    new TaskParameter("Position", ScriptParamType.Real64x3),
    new TaskParameter("Model", ScriptParamType.VarString),
    new TaskParameter("Area size", ScriptParamType.Real32),
    new TaskParameter("Randomize area", ScriptParamType.Bool8),
    new TaskParameter("Update", ScriptParamType.Bool8),
    new TaskParameter("Calculate light", ScriptParamType.Bool8),
    new TaskParameter("Density of trees [1/m^2]", ScriptParamType.Real32),
    new TaskParameter("Random rotation range", ScriptParamType.Real32),
    new TaskParameter("Random X-scale range", ScriptParamType.Real32),
    new TaskParameter("Random Y-scale range ", ScriptParamType.Real32),
    new TaskParameter("Random Z-scale range", ScriptParamType.Real32),
    new TaskParameter("Isotropic scaling", ScriptParamType.Bool8),
    new TaskParameter("Number of trees", ScriptParamType.Int32),
    new TaskParameter("Brush size (m)", ScriptParamType.Real32),
    new TaskParameter("Brush draw/delete", ScriptParamType.Bool8),
    new TaskParameter("View cutoff (m) (limited by object lod settings)", ScriptParamType.Real32),
    new TaskParameter("Normalize objects to ground", ScriptParamType.Bool8),
    new TaskParameter("Number of LODs affected by the wind", ScriptParamType.Int32),
    ];
    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws here, before any property has been changed.
        ArgumentNullException.ThrowIfNull(reader);
        // The reader methods take no name, so values are bound only by position: this sequence
        // must keep the order and types of GeneratedScriptParameters, or values land in the wrong
        // properties.
        Position = reader.ReadReal64x3();
        Model = reader.ReadString();
        AreaSize = reader.ReadReal32();
        RandomizeArea = reader.ReadBool8();
        Update = reader.ReadBool8();
        CalculateLight = reader.ReadBool8();
        Density = reader.ReadReal32();
        RandomRotationRange = reader.ReadReal32();
        RandomScaleRangeX = reader.ReadReal32();
        RandomScaleRangeY = reader.ReadReal32();
        RandomScaleRangeZ = reader.ReadReal32();
        IsotropicScaling = reader.ReadBool8();
        TreeCount = reader.ReadInt32();
        BrushSize = reader.ReadReal32();
        BrushDeletes = reader.ReadBool8();
        ViewCutoff = reader.ReadReal32();
        NormalizeToGround = reader.ReadBool8();
        WindAffectedLods = reader.ReadInt32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        // A string switch compares names exactly and with case sensitivity, so "area size" or a
        // missing trailing space will not match and goes to the base class.
        switch (name)
        {
            case "Position":
                // Each value is boxed into an object, so callers must unbox to the property's
                // exact type, for example float for Area size or int for Number of trees.
                value = Position;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Area size":
                value = AreaSize;
                return true;
            case "Randomize area":
                value = RandomizeArea;
                return true;
            case "Update":
                value = Update;
                return true;
            case "Calculate light":
                value = CalculateLight;
                return true;
            case "Density of trees [1/m^2]":
                value = Density;
                return true;
            case "Random rotation range":
                value = RandomRotationRange;
                return true;
            case "Random X-scale range":
                value = RandomScaleRangeX;
                return true;
            // This name keeps the trailing space, which must match the attribute and the parameter
            // list.
            case "Random Y-scale range ":
                value = RandomScaleRangeY;
                return true;
            case "Random Z-scale range":
                value = RandomScaleRangeZ;
                return true;
            case "Isotropic scaling":
                value = IsotropicScaling;
                return true;
            case "Number of trees":
                value = TreeCount;
                return true;
            case "Brush size (m)":
                value = BrushSize;
                return true;
            case "Brush draw/delete":
                value = BrushDeletes;
                return true;
            case "View cutoff (m) (limited by object lod settings)":
                value = ViewCutoff;
                return true;
            case "Normalize objects to ground":
                value = NormalizeToGround;
                return true;
            case "Number of LODs affected by the wind":
                value = WindAffectedLods;
                return true;
            default:
                // Names that are not forest settings go to the base class, which decides whether
                // they exist.
                return base.TryGetScriptValue(name, out value);
        }
    }
    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                // The pattern match accepts only the exact boxed type and does no conversion, so
                // the value is stored only when it is already a Vector3d.
                if (value is Vector3d typedPosition)
                {
                    Position = typedPosition;
                    return true;
                }
                return false;
            case "Model":
                // A null value fails the type pattern, so this method never stores null in Model;
                // it returns false and leaves the old name in place.
                if (value is string typedModel)
                {
                    Model = typedModel;
                    return true;
                }
                return false;
            case "Area size":
                if (value is float typedAreaSize)
                {
                    AreaSize = typedAreaSize;
                    return true;
                }
                return false;
            case "Randomize area":
                if (value is bool typedRandomizeArea)
                {
                    RandomizeArea = typedRandomizeArea;
                    return true;
                }
                return false;
            case "Update":
                if (value is bool typedUpdate)
                {
                    Update = typedUpdate;
                    return true;
                }
                return false;
            case "Calculate light":
                if (value is bool typedCalculateLight)
                {
                    CalculateLight = typedCalculateLight;
                    return true;
                }
                return false;
            case "Density of trees [1/m^2]":
                // A boxed double such as 0.5 is not a float, so it fails this match: the method
                // returns false and Density keeps its old value, the same as for every Real32
                // setting.
                if (value is float typedDensity)
                {
                    Density = typedDensity;
                    return true;
                }
                return false;
            case "Random rotation range":
                if (value is float typedRandomRotationRange)
                {
                    RandomRotationRange = typedRandomRotationRange;
                    return true;
                }
                return false;
            case "Random X-scale range":
                if (value is float typedRandomScaleRangeX)
                {
                    RandomScaleRangeX = typedRandomScaleRangeX;
                    return true;
                }
                return false;
            // This name includes the trailing space, matching the getter and the parameter list.
            case "Random Y-scale range ":
                if (value is float typedRandomScaleRangeY)
                {
                    RandomScaleRangeY = typedRandomScaleRangeY;
                    return true;
                }
                return false;
            case "Random Z-scale range":
                if (value is float typedRandomScaleRangeZ)
                {
                    RandomScaleRangeZ = typedRandomScaleRangeZ;
                    return true;
                }
                return false;
            case "Isotropic scaling":
                if (value is bool typedIsotropicScaling)
                {
                    IsotropicScaling = typedIsotropicScaling;
                    return true;
                }
                return false;
            case "Number of trees":
                // Only a boxed int matches; a long or a float such as 100f returns false, even
                // when its value would fit.
                if (value is int typedTreeCount)
                {
                    TreeCount = typedTreeCount;
                    return true;
                }
                return false;
            case "Brush size (m)":
                if (value is float typedBrushSize)
                {
                    BrushSize = typedBrushSize;
                    return true;
                }
                return false;
            case "Brush draw/delete":
                if (value is bool typedBrushDeletes)
                {
                    BrushDeletes = typedBrushDeletes;
                    return true;
                }
                return false;
            case "View cutoff (m) (limited by object lod settings)":
                if (value is float typedViewCutoff)
                {
                    ViewCutoff = typedViewCutoff;
                    return true;
                }
                return false;
            case "Normalize objects to ground":
                if (value is bool typedNormalizeToGround)
                {
                    NormalizeToGround = typedNormalizeToGround;
                    return true;
                }
                return false;
            case "Number of LODs affected by the wind":
                if (value is int typedWindAffectedLods)
                {
                    WindAffectedLods = typedWindAffectedLods;
                    return true;
                }
                return false;
            default:
                // Only unknown names reach the base class; a known name with a value of the wrong
                // type returns false above and is never passed on.
                return base.TrySetScriptValue(name, value);
        }
    }
}
