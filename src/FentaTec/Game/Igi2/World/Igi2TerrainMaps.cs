/*
 * Two script-driven task types for terrain: one naming a map id with its size, position and source
 * file, one describing a terrain material. Each keeps a static list of its script parameters by
 * name and type, fills its properties from a ScriptArgumentReader in that list's order, and reads
 * or writes them by name through two switches that hand unknown names to the base task. The map
 * task also turns its id into the resource names of its height, material and light map files.
 */
using System.Globalization;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A terrain map task, naming the height, material and light map files of one map id.
/// </summary>
public sealed class TerrainMapTask : Igi2Task
{
    public const string TypeName = "TerrainMap";

    /// <summary>
    /// The directory the map files are named into.
    /// </summary>
    public const string MapDirectory = "MISSION:heightmaps";

    /// <summary>
    /// The ID's range, by the file name it encodes — three digits.
    /// </summary>
    public const int MaximumId = 1000;

    /// <summary>
    /// The name given here is spelled the same in GeneratedScriptParameters and in both switches
    /// below, so a rename has to change all of these spellings together.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "ID")]
    public int MapId { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Map width")]
    public int MapWidth { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Map height")]
    public int MapHeight { get; set; }

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32, "World width")]
    public float WorldWidth { get; set; }

    [ScriptParam(ScriptParamType.Real32, "World height")]
    public float WorldHeight { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Soften edge size")]
    public float SoftenEdgeSize { get; set; }

    /// <summary>
    /// Starts empty rather than null, so the property holds a string before any binding.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "DEM File name")]
    public string DemFileName { get; set; } = "";

    /// <summary>
    /// The resource name of the height map.
    /// </summary>
    public string HeightMapResource => ResourceNameFor(Igi2TerrainMapKind.Height);

    /// <summary>
    /// With MapId 7 this gives MISSION:heightmaps/heightmap007.tmm; like the other two names it is
    /// computed on each read and throws when the id is out of range.
    /// </summary>
    public string MaterialMapResource => ResourceNameFor(Igi2TerrainMapKind.Material);

    public string LightMapResource => ResourceNameFor(Igi2TerrainMapKind.Light);

    /// <summary>
    /// The file extension of a map kind.
    /// </summary>
    public static string ExtensionOf(Igi2TerrainMapKind kind) => kind switch
    {
        Igi2TerrainMapKind.Height => ".thm",
        Igi2TerrainMapKind.Material => ".tmm",
        Igi2TerrainMapKind.Light => ".tlm",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The level's named resource — <c>MISSION:heightmaps/heightmapNNN.ext</c>, with the
    /// ID written in three digits.
    /// </summary>
    public string ResourceNameFor(Igi2TerrainMapKind kind)
    {
        // The kind is checked before the id, so an undefined kind throws
        // ArgumentOutOfRangeException even when the id is also invalid.
        string extension = ExtensionOf(kind);
        // An id of 1000 or more would print four digits, and a negative id a minus sign, so
        // neither fits the three-digit name and both throw instead.
        if (MapId is < 0 or >= MaximumId)
        {
            throw new InvalidOperationException($"Terrain map id {MapId} is outside the 0 to {MaximumId - 1} the file name encodes.");
        }

        // D3 pads with leading zeros and the invariant culture keeps the digits independent of the
        // current culture: id 42 with the height kind gives MISSION:heightmaps/heightmap042.thm.
        return string.Create(CultureInfo.InvariantCulture, $"{MapDirectory}/heightmap{MapId:D3}{extension}");
    }

    /// <summary>
    /// Lists the eight parameters in the order BindScriptParameters reads them, under the same
    /// names the attributes and switch cases use.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("ID", ScriptParamType.Int32),
        new("Map width", ScriptParamType.Int32),
        new("Map height", ScriptParamType.Int32),
        new("Position", ScriptParamType.Real64x3),
        new("World width", ScriptParamType.Real32),
        new("World height", ScriptParamType.Real32),
        new("Soften edge size", ScriptParamType.Real32),
        new("DEM File name", ScriptParamType.VarString),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Throws before any property is touched, so a null reader leaves the task unchanged.
        ArgumentNullException.ThrowIfNull(reader);

        // The reader is consumed in sequence, so each read takes the next argument; swapping two
        // lines would assign values to the wrong properties.
        MapId = reader.ReadInt32();
        MapWidth = reader.ReadInt32();
        MapHeight = reader.ReadInt32();
        Position = reader.ReadReal64x3();
        WorldWidth = reader.ReadReal32();
        WorldHeight = reader.ReadReal32();
        SoftenEdgeSize = reader.ReadReal32();
        DemFileName = reader.ReadString();
    }

    /// <summary>
    /// Returns the current property boxed as object; names not listed fall through to the base
    /// task, which may still know them.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "ID": value = MapId; return true;
            case "Map width": value = MapWidth; return true;
            case "Map height": value = MapHeight; return true;
            case "Position": value = Position; return true;
            case "World width": value = WorldWidth; return true;
            case "World height": value = WorldHeight; return true;
            case "Soften edge size": value = SoftenEdgeSize; return true;
            case "DEM File name": value = DemFileName; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Accepts a value only when its runtime type matches exactly; otherwise returns false and
    /// leaves the property as it was, while unlisted names go to the base task.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // A boxed long such as 5L fails the int pattern, so setting ID with it returns false.
            case "ID": if (value is int i0) { MapId = i0; return true; } return false;
            case "Map width": if (value is int i1) { MapWidth = i1; return true; } return false;
            case "Map height": if (value is int i2) { MapHeight = i2; return true; } return false;
            case "Position": if (value is Vector3d p) { Position = p; return true; } return false;
            // A double such as 1.5 is not a float here, so it is refused rather than converted.
            case "World width": if (value is float f0) { WorldWidth = f0; return true; } return false;
            case "World height": if (value is float f1) { WorldHeight = f1; return true; } return false;
            case "Soften edge size": if (value is float f2) { SoftenEdgeSize = f2; return true; } return false;
            // A null value fails the string pattern, so this path never stores null.
            case "DEM File name": if (value is string s1) { DemFileName = s1; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}

/// <summary>
/// A terrain material, whose script names seven values.
/// </summary>
public sealed class TerrainMaterialTask : Igi2Task
{
    public const string TypeName = "TerrainMaterial";

    [ScriptParam(ScriptParamType.Int32, "ID")]
    public int MaterialId { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Game material")]
    public int GameMaterial { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Texture")]
    public string Texture { get; set; } = "";

    [ScriptParam(ScriptParamType.VarString, "Detail texture")]
    public string DetailTexture { get; set; } = "";

    [ScriptParam(ScriptParamType.Real32, "Texture scale")]
    public float TextureScale { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Detail texture scale")]
    public float DetailTextureScale { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Mapping style")]
    public int MappingStyle { get; set; }

    /// <summary>
    /// Seven entries in the order BindScriptParameters reads them: two ints, two strings, two
    /// floats, then an int.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("ID", ScriptParamType.Int32),
        new("Game material", ScriptParamType.Int32),
        new("Texture", ScriptParamType.VarString),
        new("Detail texture", ScriptParamType.VarString),
        new("Texture scale", ScriptParamType.Real32),
        new("Detail texture scale", ScriptParamType.Real32),
        new("Mapping style", ScriptParamType.Int32),
    ];

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property changes.
        ArgumentNullException.ThrowIfNull(reader);
        MaterialId = reader.ReadInt32();
        GameMaterial = reader.ReadInt32();
        Texture = reader.ReadString();
        DetailTexture = reader.ReadString();
        TextureScale = reader.ReadReal32();
        DetailTextureScale = reader.ReadReal32();
        MappingStyle = reader.ReadInt32();
    }

    /// <summary>
    /// Listed names return the property boxed; unlisted names go to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "ID": value = MaterialId; return true;
            case "Game material": value = GameMaterial; return true;
            case "Texture": value = Texture; return true;
            case "Detail texture": value = DetailTexture; return true;
            case "Texture scale": value = TextureScale; return true;
            case "Detail texture scale": value = DetailTextureScale; return true;
            case "Mapping style": value = MappingStyle; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Same exact-type rule as the map task: an int for the three integers, a float for the two
    /// scales, a non-null string for the textures; anything else returns false and changes nothing.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "ID": if (value is int i0) { MaterialId = i0; return true; } return false;
            case "Game material": if (value is int i1) { GameMaterial = i1; return true; } return false;
            case "Texture": if (value is string s0) { Texture = s0; return true; } return false;
            case "Detail texture": if (value is string s1) { DetailTexture = s1; return true; } return false;
            case "Texture scale": if (value is float f0) { TextureScale = f0; return true; } return false;
            case "Detail texture scale": if (value is float f1) { DetailTextureScale = f1; return true; } return false;
            case "Mapping style": if (value is int i2) { MappingStyle = i2; return true; } return false;
            // Names outside the seven fall through to the base task's own handling.
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
