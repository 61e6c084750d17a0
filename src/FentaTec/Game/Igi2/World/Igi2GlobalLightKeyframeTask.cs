/*
 * Holds one keyframe of scene lighting taken from script arguments: ambient colour, fog colour and
 * fog density for terrain and four object categories, plus sky colour, water ambient, water colour
 * and a time. BindScriptParameters fills the properties from a reader in the order of
 * GeneratedScriptParameters. TryGetScriptValue and TrySetScriptValue reach the same properties by
 * parameter name and pass other names to the base task. Prepare must run after the values are set:
 * it resolves the link settings, copies Hour into KeyTime and fills Linked with the five resolved
 * categories. Sky and water values take no part in linking.
 */
namespace FentaTec.Game.Igi2.World;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

/// <summary>GlobalLightKeyframe — fog, ambient, sky, and water keyframe data.</summary>
public sealed class Igi2GlobalLightKeyframeTask : Igi2Task
{
    public const string TypeName = "GlobalLightKeyframe";

    /// <summary>
    /// When set, Prepare rewrites all five link settings and then clears this flag, so each time it
    /// is set the rewrite happens once.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Link All Sliders")]
    public bool LinkAllSliders { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Ambient color terrain")]
    public Vector3f TerrainAmbient { get; set; }

    /// <summary>
    /// Fog colours default to white (1, 1, 1) while ambient colours and fog densities default to
    /// zero, and the same holds for each object category.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32x3, "Fog color terrain")]
    public Vector3f TerrainFogColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Fog density terrain")]
    public float TerrainFogDensity { get; set; }

    /// <summary>
    /// A link setting from 0 to 4 makes this slot take the category at that index of Linked (0
    /// terrain, 1 to 4 the object categories); the default -1, and any other value outside 0 to 4,
    /// keeps the slot's own values.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Link setting terrain")]
    public int TerrainLink { get; set; } = -1;

    [ScriptParam(ScriptParamType.Real32x3, "Ambient color object category 1")]
    public Vector3f Category1Ambient { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Fog color object category 1")]
    public Vector3f Category1FogColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Fog density object category 1")]
    public float Category1FogDensity { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Link setting object category 1")]
    public int Category1Link { get; set; } = -1;

    [ScriptParam(ScriptParamType.Real32x3, "Ambient color object category 2")]
    public Vector3f Category2Ambient { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Fog color object category 2")]
    public Vector3f Category2FogColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Fog density object category 2")]
    public float Category2FogDensity { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Link setting object category 2")]
    public int Category2Link { get; set; } = -1;

    [ScriptParam(ScriptParamType.Real32x3, "Ambient color object category 3")]
    public Vector3f Category3Ambient { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Fog color object category 3")]
    public Vector3f Category3FogColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Fog density object category 3")]
    public float Category3FogDensity { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Link setting object category 3")]
    public int Category3Link { get; set; } = -1;

    [ScriptParam(ScriptParamType.Real32x3, "Ambient color object category 4")]
    public Vector3f Category4Ambient { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Fog color object category 4")]
    public Vector3f Category4FogColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32, "Fog density object category 4")]
    public float Category4FogDensity { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Link setting object category 4")]
    public int Category4Link { get; set; } = -1;

    /// <summary>
    /// Sky and water values are stored and exposed by name but are not part of Linked, so link
    /// settings never change them.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32x3, "Sky color")]
    public Vector3f SkyColour { get; set; } = new(1f, 1f, 1f);

    [ScriptParam(ScriptParamType.Real32x3, "Water ambient")]
    public Vector3f WaterAmbient { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Water color")]
    public Vector3f WaterColour { get; set; } = new(1f, 1f, 1f);

    /// <summary>Keyframe time in game-hours.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time")]
    public float Hour { get; set; }

    /// <summary>
    /// Five slots indexed the same way as the link settings; they hold null until Prepare first
    /// runs, and each call refills all five.
    /// </summary>
    private readonly Igi2LightCategory[] _linked = new Igi2LightCategory[5];

    /// <summary>The five categories after linking: terrain, then object categories 1–4.</summary>
    public IReadOnlyList<Igi2LightCategory> Linked => _linked;

    /// <summary>Keyframe animation time.</summary>
    public float KeyTime { get; private set; }

    /// <summary>Resolves "link all sliders" and copies linked categories onto the light sets.</summary>
    public void Prepare()
    {
        // The branch tests Category1Link: any value other than 0, including the default -1, chains
        // each object category to the one before it, while a Category1Link of 0 clears every link
        // instead. Terrain ends up unlinked either way, and the rewritten values stay in the
        // public properties, so TryGetScriptValue reports them afterwards.
        if (LinkAllSliders)
        {
            if (Category1Link != 0)
            {
                // Category 1 takes terrain, 2 takes 1, 3 takes 2 and 4 takes 3, so after
                // resolution all five slots carry terrain's values.
                TerrainLink = -1; Category1Link = 0; Category2Link = 1; Category3Link = 2; Category4Link = 3;
            }
            else
            {
                TerrainLink = -1; Category1Link = -1; Category2Link = -1; Category3Link = -1; Category4Link = -1;
            }
            // Clearing the flag stops a second Prepare from flipping the links back, because the
            // branch above would now see Category1Link as 0 and unlink everything.
            LinkAllSliders = false;
        }
        // KeyTime changes only here, so a new Hour set through TrySetScriptValue or
        // BindScriptParameters is not seen in KeyTime until Prepare runs again.
        KeyTime = Hour;
        // Each slot first gets its own values, so an unlinked slot keeps them and a linked slot
        // holds them until the loop below replaces them.
        _linked[0] = new Igi2LightCategory(TerrainAmbient, TerrainFogColour, TerrainFogDensity);
        _linked[1] = new Igi2LightCategory(Category1Ambient, Category1FogColour, Category1FogDensity);
        _linked[2] = new Igi2LightCategory(Category2Ambient, Category2FogColour, Category2FogDensity);
        _linked[3] = new Igi2LightCategory(Category3Ambient, Category3FogColour, Category3FogDensity);
        _linked[4] = new Igi2LightCategory(Category4Ambient, Category4FogColour, Category4FogDensity);
        // links[k] is the slot whose category slot k takes.
        int[] links = {TerrainLink, Category1Link, Category2Link, Category3Link, Category4Link};
        // Five passes let a chain reach its end whatever its direction. The inner loop walks k
        // upward, so links to lower slots settle in one pass, but a link to a higher slot needs
        // another. Example: terrain links to 1 and 1 links to 2. Pass one gives slot 0 the values
        // of category 1 and slot 1 those of category 2, and pass two gives slot 0 those of
        // category 2. The fixed count also ends the loop when links form a cycle.
        for (int j = 0; j < 5; j++)
        {
            for (int k = 0; k < links.Length; k++)
            {
                // The uint cast turns negative values into large ones, so one comparison rejects
                // both -1 and anything above 4; a slot linked to itself is left as it is.
                if ((uint)links[k] < 5u) { _linked[k] = _linked[links[k]]; }
            }
        }
    }

    /// <summary>
    /// BindScriptParameters reads values in this same order and without names, so adding or moving
    /// an entry here needs the same change there.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Link All Sliders", ScriptParamType.Bool8),
        new("Ambient color terrain", ScriptParamType.Real32x3),
        new("Fog color terrain", ScriptParamType.Real32x3),
        new("Fog density terrain", ScriptParamType.Real32),
        new("Link setting terrain", ScriptParamType.Int32),
        new("Ambient color object category 1", ScriptParamType.Real32x3),
        new("Fog color object category 1", ScriptParamType.Real32x3),
        new("Fog density object category 1", ScriptParamType.Real32),
        new("Link setting object category 1", ScriptParamType.Int32),
        new("Ambient color object category 2", ScriptParamType.Real32x3),
        new("Fog color object category 2", ScriptParamType.Real32x3),
        new("Fog density object category 2", ScriptParamType.Real32),
        new("Link setting object category 2", ScriptParamType.Int32),
        new("Ambient color object category 3", ScriptParamType.Real32x3),
        new("Fog color object category 3", ScriptParamType.Real32x3),
        new("Fog density object category 3", ScriptParamType.Real32),
        new("Link setting object category 3", ScriptParamType.Int32),
        new("Ambient color object category 4", ScriptParamType.Real32x3),
        new("Fog color object category 4", ScriptParamType.Real32x3),
        new("Fog density object category 4", ScriptParamType.Real32),
        new("Link setting object category 4", ScriptParamType.Int32),
        new("Sky color", ScriptParamType.Real32x3),
        new("Water ambient", ScriptParamType.Real32x3),
        new("Water color", ScriptParamType.Real32x3),
        new("Time", ScriptParamType.Real32),
    };

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Each read takes the next argument, so the order of these assignments is the argument
        // order and must follow GeneratedScriptParameters.
        ArgumentNullException.ThrowIfNull(reader);
        LinkAllSliders = reader.ReadBool8();
        TerrainAmbient = reader.ReadReal32x3();
        TerrainFogColour = reader.ReadReal32x3();
        TerrainFogDensity = reader.ReadReal32();
        TerrainLink = reader.ReadInt32();
        Category1Ambient = reader.ReadReal32x3();
        Category1FogColour = reader.ReadReal32x3();
        Category1FogDensity = reader.ReadReal32();
        Category1Link = reader.ReadInt32();
        Category2Ambient = reader.ReadReal32x3();
        Category2FogColour = reader.ReadReal32x3();
        Category2FogDensity = reader.ReadReal32();
        Category2Link = reader.ReadInt32();
        Category3Ambient = reader.ReadReal32x3();
        Category3FogColour = reader.ReadReal32x3();
        Category3FogDensity = reader.ReadReal32();
        Category3Link = reader.ReadInt32();
        Category4Ambient = reader.ReadReal32x3();
        Category4FogColour = reader.ReadReal32x3();
        Category4FogDensity = reader.ReadReal32();
        Category4Link = reader.ReadInt32();
        SkyColour = reader.ReadReal32x3();
        WaterAmbient = reader.ReadReal32x3();
        WaterColour = reader.ReadReal32x3();
        Hour = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names are the display strings from the ScriptParam attributes and must match exactly,
        // case included.
        switch (name)
        {
            case "Link All Sliders":
                value = LinkAllSliders; return true;
            case "Ambient color terrain":
                value = TerrainAmbient; return true;
            case "Fog color terrain":
                value = TerrainFogColour; return true;
            case "Fog density terrain":
                value = TerrainFogDensity; return true;
            case "Link setting terrain":
                value = TerrainLink; return true;
            case "Ambient color object category 1":
                value = Category1Ambient; return true;
            case "Fog color object category 1":
                value = Category1FogColour; return true;
            case "Fog density object category 1":
                value = Category1FogDensity; return true;
            case "Link setting object category 1":
                value = Category1Link; return true;
            case "Ambient color object category 2":
                value = Category2Ambient; return true;
            case "Fog color object category 2":
                value = Category2FogColour; return true;
            case "Fog density object category 2":
                value = Category2FogDensity; return true;
            case "Link setting object category 2":
                value = Category2Link; return true;
            case "Ambient color object category 3":
                value = Category3Ambient; return true;
            case "Fog color object category 3":
                value = Category3FogColour; return true;
            case "Fog density object category 3":
                value = Category3FogDensity; return true;
            case "Link setting object category 3":
                value = Category3Link; return true;
            case "Ambient color object category 4":
                value = Category4Ambient; return true;
            case "Fog color object category 4":
                value = Category4FogColour; return true;
            case "Fog density object category 4":
                value = Category4FogDensity; return true;
            case "Link setting object category 4":
                value = Category4Link; return true;
            case "Sky color":
                value = SkyColour; return true;
            case "Water ambient":
                value = WaterAmbient; return true;
            case "Water color":
                value = WaterColour; return true;
            case "Time":
                value = Hour; return true;
        }
        // Names not listed above go to the base task, which decides the result for them.
        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each case accepts only a value whose runtime type is exactly the property's type. A
        // boxed double for "Time" or a long for a link setting returns false and leaves the
        // property unchanged, with no conversion attempted, and null fails every case.
        switch (name)
        {
            case "Link All Sliders":
                // Setting this only marks the links for rewriting; nothing changes until the next
                // Prepare.
                if (value is bool _scriptBool25) { LinkAllSliders = _scriptBool25; return true; }
                return false;
            case "Ambient color terrain":
                if (value is Vector3f _scriptV399) { TerrainAmbient = _scriptV399; return true; }
                return false;
            case "Fog color terrain":
                if (value is Vector3f _scriptV400) { TerrainFogColour = _scriptV400; return true; }
                return false;
            case "Fog density terrain":
                if (value is float _scriptF2) { TerrainFogDensity = _scriptF2; return true; }
                return false;
            case "Link setting terrain":
                // Any int is accepted; values outside 0 to 4 are only filtered out when Prepare
                // resolves links.
                if (value is int _scriptI7) { TerrainLink = _scriptI7; return true; }
                return false;
            case "Ambient color object category 1":
                if (value is Vector3f _scriptV401) { Category1Ambient = _scriptV401; return true; }
                return false;
            case "Fog color object category 1":
                if (value is Vector3f _scriptV402) { Category1FogColour = _scriptV402; return true; }
                return false;
            case "Fog density object category 1":
                if (value is float _scriptF3) { Category1FogDensity = _scriptF3; return true; }
                return false;
            case "Link setting object category 1":
                if (value is int _scriptI8) { Category1Link = _scriptI8; return true; }
                return false;
            case "Ambient color object category 2":
                if (value is Vector3f _scriptV403) { Category2Ambient = _scriptV403; return true; }
                return false;
            case "Fog color object category 2":
                if (value is Vector3f _scriptV404) { Category2FogColour = _scriptV404; return true; }
                return false;
            case "Fog density object category 2":
                if (value is float _scriptF4) { Category2FogDensity = _scriptF4; return true; }
                return false;
            case "Link setting object category 2":
                if (value is int _scriptI9) { Category2Link = _scriptI9; return true; }
                return false;
            case "Ambient color object category 3":
                if (value is Vector3f _scriptV405) { Category3Ambient = _scriptV405; return true; }
                return false;
            case "Fog color object category 3":
                if (value is Vector3f _scriptV406) { Category3FogColour = _scriptV406; return true; }
                return false;
            case "Fog density object category 3":
                if (value is float _scriptF5) { Category3FogDensity = _scriptF5; return true; }
                return false;
            case "Link setting object category 3":
                if (value is int _scriptI10) { Category3Link = _scriptI10; return true; }
                return false;
            case "Ambient color object category 4":
                if (value is Vector3f _scriptV407) { Category4Ambient = _scriptV407; return true; }
                return false;
            case "Fog color object category 4":
                if (value is Vector3f _scriptV408) { Category4FogColour = _scriptV408; return true; }
                return false;
            case "Fog density object category 4":
                if (value is float _scriptF6) { Category4FogDensity = _scriptF6; return true; }
                return false;
            case "Link setting object category 4":
                if (value is int _scriptI11) { Category4Link = _scriptI11; return true; }
                return false;
            case "Sky color":
                if (value is Vector3f _scriptV409) { SkyColour = _scriptV409; return true; }
                return false;
            case "Water ambient":
                if (value is Vector3f _scriptV410) { WaterAmbient = _scriptV410; return true; }
                return false;
            case "Water color":
                if (value is Vector3f _scriptV411) { WaterColour = _scriptV411; return true; }
                return false;
            case "Time":
                if (value is float _scriptF7) { Hour = _scriptF7; return true; }
                return false;
        }
        // Only names not matched above reach the base; a matched name with a wrongly typed value
        // has already returned false.
        return base.TrySetScriptValue(name, value);
    }

}
