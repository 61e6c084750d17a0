/*
 * Holds the script parameters of a level's Water task and exposes them to the task system by name.
 * The level fills all thirty parameters positionally through BindScriptParameters, in the order
 * the GeneratedScriptParameters table lists them. Scripts then read or replace single values
 * through TryGetScriptValue and TrySetScriptValue, under the same names the ScriptParam attributes
 * carry. Each Run steps the attached water body, if there is one, and evaluates the
 * environment-map index expression into EnvmapSlot. EnvmapIndices turns the resource list into a
 * list of indices, and CubeMapFaceResource turns the task id into cube-map face file names.
 */
namespace FentaTec.Game.Igi2.World;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Scripting.Expressions;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// Sealed Igi2Task whose state is its script parameters, the compiled index expression, the slot
/// that expression yields and the optional live body.
/// </summary>
public sealed class WaterTask : Igi2Task
{
    public const string TypeName = "Water";

    [ScriptParam(ScriptParamType.Real64x3, "Position")] public Vector3d Position { get; set; }
    /// <summary>
    /// Initializer values last only until binding, because BindScriptParameters overwrites every
    /// one of these properties.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Size")] public float Size { get; set; } = 10.0f;
    [ScriptParam(ScriptParamType.Real32, "Detail")] public float Detail { get; set; } = 0.2f;
    [ScriptParam(ScriptParamType.Real32, "Alpha")] public float Alpha { get; set; } = 1.0f;
    [ScriptParam(ScriptParamType.Real32, "UV Scale")] public float UvScale { get; set; } = 1.0f;
    [ScriptParam(ScriptParamType.Real32, "Env Scale")] public float EnvScale { get; set; } = 0.5f;
    [ScriptParam(ScriptParamType.Real32, "Fadeout")] public float FadeOut { get; set; } = 0.005f;

    [ScriptParam(ScriptParamType.String256, "Texture")] public string Texture { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "Envmap")] public string Envmap { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Rgb, "Diffuse Color")] public Vector3f DiffuseColour { get; set; } = new Vector3f(0.1f, 0.1f, 0f);
    [ScriptParam(ScriptParamType.Rgb, "Specular Color")] public Vector3f SpecularColour { get; set; } = new Vector3f(0.1f, 0.1f, 0f);
    [ScriptParam(ScriptParamType.Real32, "Absorption length (depth) (m)")] public float AbsorptionLength { get; set; } = 3.5f;
    [ScriptParam(ScriptParamType.Real32, "Max Reflection Angle (cos)")] public float MaxReflectionAngle { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Cubemap")] public bool Cubemap { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Plain env. map file")] public string PlainEnvmapFile { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Resolution of the environmental map")] public int EnvmapResolution { get; set; }

    [ScriptParam(ScriptParamType.Real64x3, "Camera position")] public Vector3d CameraPosition { get; set; }
    [ScriptParam(ScriptParamType.Real32x9, "Camera orientation")] public Vector3f CameraOrientation { get; set; }
    [ScriptParam(ScriptParamType.Real32, "FOV")] public float FieldOfView { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Sky")] public bool BakeSky { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Terrain")] public bool BakeTerrain { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Rigid objects")] public bool BakeRigidObjects { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Forests")] public bool BakeForests { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Spline objects")] public bool BakeSplineObjects { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Rebuild env. map")] public bool RebuildEnvmap { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Environmental map number")] public int EnvmapNumber { get; set; }
    [ScriptParam(ScriptParamType.Bool8, "Save env. map")] public bool SaveEnvmap { get; set; }

    // "Index1 Index2 ..." e.g. "1 2 3 4"
    [ScriptParam(ScriptParamType.VarString, "Resource list")] public string ResourceList { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.Bool8, "Make resource file")] public bool MakeResourceFile { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Environmental map index")]
    public string EnvmapIndexExpression { get; set; } = string.Empty;

    /// <summary>
    /// Compiled once, on the first Run, from EnvmapIndexExpression, the task Name and the level's
    /// natives. The ??= keeps that first result, so a later change to EnvmapIndexExpression, or a
    /// Run against another level, does not recompile it.
    /// </summary>
    private LevelExpression? _envmapIndex;

    /// <summary>
    /// Last value the index expression produced. It is 0 until a Run evaluates a non-empty
    /// expression, and it keeps its previous value on any Run where the expression is empty.
    /// </summary>
    public int EnvmapSlot { get; private set; }

    /// <summary>The live water body the level made of this task; null until the level adds it.</summary>
    public Igi2WaterBody? Body { get; set; }

    /// <summary>
    /// The body runs before the slot is updated in this call, and the expression is compiled lazily
    /// here because the level's natives are first available at this point.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        // The null check comes before any work, so a null level leaves the body unstepped.
        ArgumentNullException.ThrowIfNull(level);

        // The null-conditional call skips the body while the level has not attached one, and the
        // index is still evaluated in that case.
        this.Body?.Run();

        this._envmapIndex ??= Igi2LevelExpressions.Create(
            this.EnvmapIndexExpression, this.Name, level.Natives);

        // An empty compiled expression skips evaluation and leaves EnvmapSlot untouched.
        if (!this._envmapIndex.IsEmpty)
        {
            // The evaluated result is narrowed through long to int before it is stored.
            this.EnvmapSlot = (int)(long)level.Evaluate(this._envmapIndex);
        }
    }

    // The space-separated indices behind ResourceList: parsing stops at the
    // first token that is not a number, and at most five indices are kept.
    public IReadOnlyList<int> EnvmapIndices
    {
        // Builds a new list on every read, so a changed ResourceList shows on the next read and
        // callers may keep the list. Examples: "1 2 3" gives [1, 2, 3]; "4 x 5" gives [4]; "1 2 3
        // 4 5 6" gives [1, 2, 3, 4, 5].
        get
        {
            var indices = new List<int>();
            // Split yields the range of each piece between single spaces, so a run of spaces
            // produces empty pieces instead of being merged.
            foreach (var range in this.ResourceList.AsSpan().Split(' '))
            {
                // Trim also strips tabs and other white space left at the ends of a piece, which
                // splitting on ' ' alone does not remove.
                var token = this.ResourceList.AsSpan(range).Trim();
                if (token.IsEmpty)
                {
                    continue; // double space, leading or trailing blank
                }

                // NumberStyles.Integer accepts a leading sign, so "-1" is kept as -1. A value
                // beyond the int range fails to parse and ends the list like any other non-number.
                if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    // A non-number ends parsing instead of being skipped, so every index after it
                    // is dropped.
                    break;
                }

                indices.Add(value);
                // Stops once MaximumEnvmaps (5) indices are held; the tokens after that are never
                // parsed.
                if (indices.Count == MaximumEnvmaps)
                {
                    break;
                }
            }

            return indices;
        }
    }

    /// <summary>
    /// Builds the file name of one face of one cube environment map. Example: Id 12, envmapIndex 7
    /// and face 3 give "MISSION:envmaps/cubemap_12_007_3.bmp". D3 pads the index to at least three
    /// digits, so 1234 stays "1234". The envmapIndex argument itself is not range-checked.
    /// </summary>
    public string CubeMapFaceResource(int envmapIndex, int face)
    {
        // The face is checked before the id, so a face outside 0 to 5 throws
        // ArgumentOutOfRangeException even when the id is -1.
        ArgumentOutOfRangeException.ThrowIfNegative(face);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(face, CubeMapFaceCount);

        // An Id of -1 throws because the id is part of every name built here. The invariant
        // culture keeps the digits independent of the current culture.
        return this.Id == -1
            ? throw new InvalidOperationException("A Water task with no level id has no environment maps; the id is what names them.")
            : string.Create(CultureInfo.InvariantCulture, $"{EnvmapDirectory}/cubemap_{this.Id}_{envmapIndex:D3}_{face}.bmp");
    }

    /// <summary>
    /// Prefix of every cube-map face name that CubeMapFaceResource builds.
    /// </summary>
    public const string EnvmapDirectory = "MISSION:envmaps";
    /// <summary>
    /// Faces per cube map, so valid face arguments run from 0 through 5.
    /// </summary>
    public const int CubeMapFaceCount = 6;

    /// <summary>
    /// Cap on how many indices EnvmapIndices returns.
    /// </summary>
    public const int MaximumEnvmaps = 5;

    /// <summary>
    /// Names and types of the thirty parameters, in the order the level supplies them.
    /// BindScriptParameters reads in this same order, and the attributes and both switches use the
    /// same names. A parameter that is added, renamed or moved must therefore be changed in all of
    /// these places together.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Size", ScriptParamType.Real32),
        new TaskParameter("Detail", ScriptParamType.Real32),
        new TaskParameter("Alpha", ScriptParamType.Real32),
        new TaskParameter("UV Scale", ScriptParamType.Real32),
        new TaskParameter("Env Scale", ScriptParamType.Real32),
        new TaskParameter("Fadeout", ScriptParamType.Real32),
        new TaskParameter("Texture", ScriptParamType.String256),
        new TaskParameter("Envmap", ScriptParamType.String256),
        new TaskParameter("Diffuse Color", ScriptParamType.Rgb),
        new TaskParameter("Specular Color", ScriptParamType.Rgb),
        new TaskParameter("Absorption length (depth) (m)", ScriptParamType.Real32),
        new TaskParameter("Max Reflection Angle (cos)", ScriptParamType.Real32),
        new TaskParameter("Cubemap", ScriptParamType.Bool8),
        new TaskParameter("Plain env. map file", ScriptParamType.VarString),
        new TaskParameter("Resolution of the environmental map", ScriptParamType.Int32),
        new TaskParameter("Camera position", ScriptParamType.Real64x3),
        new TaskParameter("Camera orientation", ScriptParamType.Real32x9),
        new TaskParameter("FOV", ScriptParamType.Real32),
        new TaskParameter("Sky", ScriptParamType.Bool8),
        new TaskParameter("Terrain", ScriptParamType.Bool8),
        new TaskParameter("Rigid objects", ScriptParamType.Bool8),
        new TaskParameter("Forests", ScriptParamType.Bool8),
        new TaskParameter("Spline objects", ScriptParamType.Bool8),
        new TaskParameter("Rebuild env. map", ScriptParamType.Bool8),
        new TaskParameter("Environmental map number", ScriptParamType.Int32),
        new TaskParameter("Save env. map", ScriptParamType.Bool8),
        new TaskParameter("Resource list", ScriptParamType.VarString),
        new TaskParameter("Make resource file", ScriptParamType.Bool8),
        new TaskParameter("Environmental map index", ScriptParamType.VarString),
    ];

    /// <summary>
    /// Hands the base class the static table, so every WaterTask shares one array.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the arguments strictly in sequence, each call taking the next value from the reader.
    /// Swapping two lines would shift values onto the wrong properties.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        Size = reader.ReadReal32();
        Detail = reader.ReadReal32();
        Alpha = reader.ReadReal32();
        UvScale = reader.ReadReal32();
        EnvScale = reader.ReadReal32();
        FadeOut = reader.ReadReal32();
        // The String256 and VarString parameters are all read with the same ReadString call.
        Texture = reader.ReadString();
        Envmap = reader.ReadString();
        DiffuseColour = reader.ReadReal32x3();
        SpecularColour = reader.ReadReal32x3();
        AbsorptionLength = reader.ReadReal32();
        MaxReflectionAngle = reader.ReadReal32();
        Cubemap = reader.ReadBool8();
        PlainEnvmapFile = reader.ReadString();
        EnvmapResolution = reader.ReadInt32();
        CameraPosition = reader.ReadReal64x3();
        CameraOrientation = reader.ReadReal32x9();
        FieldOfView = reader.ReadReal32();
        BakeSky = reader.ReadBool8();
        BakeTerrain = reader.ReadBool8();
        BakeRigidObjects = reader.ReadBool8();
        BakeForests = reader.ReadBool8();
        BakeSplineObjects = reader.ReadBool8();
        RebuildEnvmap = reader.ReadBool8();
        EnvmapNumber = reader.ReadInt32();
        SaveEnvmap = reader.ReadBool8();
        ResourceList = reader.ReadString();
        MakeResourceFile = reader.ReadBool8();
        EnvmapIndexExpression = reader.ReadString();
    }


    /// <summary>
    /// Looks up a parameter by its script name, which must match the attribute text exactly, spaces
    /// and case included, because a switch on string compares ordinally. The value comes back boxed
    /// in the property's own type, and names this task does not own fall through to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Size":
                value = Size;
                return true;
            case "Detail":
                value = Detail;
                return true;
            case "Alpha":
                value = Alpha;
                return true;
            case "UV Scale":
                value = UvScale;
                return true;
            case "Env Scale":
                value = EnvScale;
                return true;
            case "Fadeout":
                value = FadeOut;
                return true;
            case "Texture":
                value = Texture;
                return true;
            case "Envmap":
                value = Envmap;
                return true;
            case "Diffuse Color":
                value = DiffuseColour;
                return true;
            case "Specular Color":
                value = SpecularColour;
                return true;
            case "Absorption length (depth) (m)":
                value = AbsorptionLength;
                return true;
            case "Max Reflection Angle (cos)":
                value = MaxReflectionAngle;
                return true;
            case "Cubemap":
                value = Cubemap;
                return true;
            case "Plain env. map file":
                value = PlainEnvmapFile;
                return true;
            case "Resolution of the environmental map":
                value = EnvmapResolution;
                return true;
            case "Camera position":
                value = CameraPosition;
                return true;
            case "Camera orientation":
                value = CameraOrientation;
                return true;
            case "FOV":
                value = FieldOfView;
                return true;
            case "Sky":
                value = BakeSky;
                return true;
            case "Terrain":
                value = BakeTerrain;
                return true;
            case "Rigid objects":
                value = BakeRigidObjects;
                return true;
            case "Forests":
                value = BakeForests;
                return true;
            case "Spline objects":
                value = BakeSplineObjects;
                return true;
            case "Rebuild env. map":
                value = RebuildEnvmap;
                return true;
            case "Environmental map number":
                value = EnvmapNumber;
                return true;
            case "Save env. map":
                value = SaveEnvmap;
                return true;
            case "Resource list":
                value = ResourceList;
                return true;
            case "Make resource file":
                value = MakeResourceFile;
                return true;
            case "Environmental map index":
                value = EnvmapIndexExpression;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Assigns a parameter only when the boxed value already has the property's exact type. No
    /// conversion is attempted, so a boxed double for "Size" or a long for "Environmental map
    /// number" is refused.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position" when value is Vector3d typedValue:
                Position = typedValue;
                return true;
            case "Size" when value is float typedValue:
                Size = typedValue;
                return true;
            case "Detail" when value is float typedValue:
                Detail = typedValue;
                return true;
            case "Alpha" when value is float typedValue:
                Alpha = typedValue;
                return true;
            case "UV Scale" when value is float typedValue:
                UvScale = typedValue;
                return true;
            case "Env Scale" when value is float typedValue:
                EnvScale = typedValue;
                return true;
            case "Fadeout" when value is float typedValue:
                FadeOut = typedValue;
                return true;
            case "Texture" when value is string typedValue:
                Texture = typedValue;
                return true;
            case "Envmap" when value is string typedValue:
                Envmap = typedValue;
                return true;
            case "Diffuse Color" when value is Vector3f typedValue:
                DiffuseColour = typedValue;
                return true;
            case "Specular Color" when value is Vector3f typedValue:
                SpecularColour = typedValue;
                return true;
            case "Absorption length (depth) (m)" when value is float typedValue:
                AbsorptionLength = typedValue;
                return true;
            case "Max Reflection Angle (cos)" when value is float typedValue:
                MaxReflectionAngle = typedValue;
                return true;
            case "Cubemap" when value is bool typedValue:
                Cubemap = typedValue;
                return true;
            case "Plain env. map file" when value is string typedValue:
                PlainEnvmapFile = typedValue;
                return true;
            case "Resolution of the environmental map" when value is int typedValue:
                EnvmapResolution = typedValue;
                return true;
            case "Camera position" when value is Vector3d typedValue:
                CameraPosition = typedValue;
                return true;
            case "Camera orientation" when value is Vector3f typedValue:
                CameraOrientation = typedValue;
                return true;
            case "FOV" when value is float typedValue:
                FieldOfView = typedValue;
                return true;
            case "Sky" when value is bool typedValue:
                BakeSky = typedValue;
                return true;
            case "Terrain" when value is bool typedValue:
                BakeTerrain = typedValue;
                return true;
            case "Rigid objects" when value is bool typedValue:
                BakeRigidObjects = typedValue;
                return true;
            case "Forests" when value is bool typedValue:
                BakeForests = typedValue;
                return true;
            case "Spline objects" when value is bool typedValue:
                BakeSplineObjects = typedValue;
                return true;
            case "Rebuild env. map" when value is bool typedValue:
                RebuildEnvmap = typedValue;
                return true;
            case "Environmental map number" when value is int typedValue:
                EnvmapNumber = typedValue;
                return true;
            case "Save env. map" when value is bool typedValue:
                SaveEnvmap = typedValue;
                return true;
            case "Resource list" when value is string typedValue:
                ResourceList = typedValue;
                return true;
            case "Make resource file" when value is bool typedValue:
                MakeResourceFile = typedValue;
                return true;
            case "Environmental map index" when value is string typedValue:
                EnvmapIndexExpression = typedValue;
                return true;
            // A name this task owns, whose value failed its type pattern (null included), lands
            // here. It returns false without changing anything and without consulting the base
            // class; only unknown names reach the base.
            case "Position":
            case "Size":
            case "Detail":
            case "Alpha":
            case "UV Scale":
            case "Env Scale":
            case "Fadeout":
            case "Texture":
            case "Envmap":
            case "Diffuse Color":
            case "Specular Color":
            case "Absorption length (depth) (m)":
            case "Max Reflection Angle (cos)":
            case "Cubemap":
            case "Plain env. map file":
            case "Resolution of the environmental map":
            case "Camera position":
            case "Camera orientation":
            case "FOV":
            case "Sky":
            case "Terrain":
            case "Rigid objects":
            case "Forests":
            case "Spline objects":
            case "Rebuild env. map":
            case "Environmental map number":
            case "Save env. map":
            case "Resource list":
            case "Make resource file":
            case "Environmental map index":
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
