/*
 * Defines three sky background script tasks that all follow one pattern. Each has
 * ScriptParam-tagged properties and a static parameter table, which ScriptParameters returns. Each
 * fills those properties from a ScriptArgumentReader in the table's order. Each also offers get
 * and set by script name, and hands any name it does not list to Igi2Task. FlatSkyTask and
 * FlatSkyKeyframeTask share the five dome colour parameters under identical script names, and the
 * keyframe adds a Time. FlatSkyLayerTask also builds a resource key from its script texture path
 * by dropping any directory part.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>igi2's flat-sky background (<c>task_flatsky</c>). Its own parameter set (Fog Amount / Z Pos / Distance / Fog Color /
/// SkyDome Snap Colours / SkyDome Angle / Top Colour / Middle Colour 1 / Middle Colour 2 / Bottom Colour 1 / Bottom Colour 2); the dome colours are
/// keyframed by <see cref="FlatSkyKeyframeTask"/> (<c>task_flatsky_keyframe</c>).</summary>
public sealed class FlatSkyTask : Igi2Task
{
    public const string TypeName = "FlatSky";

    [ScriptParam(ScriptParamType.Real32, "Fog Amount")]
    public float FogAmount { get; set; }

    /// <summary>
    /// The script calls this value Z Pos. Name lookups in TryGetScriptValue and TrySetScriptValue
    /// use that script name, not LayerHeight.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Z Pos")]
    public float LayerHeight { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Distance")]
    public float Distance { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Fog Color")]
    public Vector3f FogColour { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "SkyDome Snap Colours")]
    public bool SnapColours { get; set; }

    /// <summary>
    /// Tagged as an Angle parameter but read with ReadReal32 and kept as a plain float, so this
    /// class does no unit conversion on it.
    /// </summary>
    [ScriptParam(ScriptParamType.Angle, "SkyDome Angle")]
    public float DomeAngle { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Top Colour")]
    public Vector3f TopColour { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Middle Colour 1")]
    public Vector3f MiddleColour1 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Middle Colour 2")]
    public Vector3f MiddleColour2 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Bottom Colour 1")]
    public Vector3f BottomColour1 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Bottom Colour 2")]
    public Vector3f BottomColour2 { get; set; }

    /// <summary>
    /// Only Distance appears in the text, so two FlatSky tasks with the same distance print
    /// identically.
    /// </summary>
    public override string ToString() => $"FlatSky, distance {Distance}";

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// No name or index is passed to the reads, so each value lands by position alone. The
    /// statement order must match GeneratedScriptParameters, or every later value shifts into the
    /// wrong property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // The null check comes before any read, so a null reader throws without changing any
        // property.
        ArgumentNullException.ThrowIfNull(reader);
        FogAmount = reader.ReadReal32();
        LayerHeight = reader.ReadReal32();
        Distance = reader.ReadReal32();
        FogColour = reader.ReadReal32x3();
        SnapColours = reader.ReadBool8();
        DomeAngle = reader.ReadReal32();
        TopColour = reader.ReadReal32x3();
        MiddleColour1 = reader.ReadReal32x3();
        MiddleColour2 = reader.ReadReal32x3();
        BottomColour1 = reader.ReadReal32x3();
        BottomColour2 = reader.ReadReal32x3();
    }

    /// <summary>
    /// The switch compares the exact, case-sensitive script name. A differently cased, unknown or
    /// null name falls through to the base lookup. Property values are returned boxed as object.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Fog Amount":
                value = FogAmount;
                return true;
            case "Z Pos":
                value = LayerHeight;
                return true;
            case "Distance":
                value = Distance;
                return true;
            case "Fog Color":
                value = FogColour;
                return true;
            case "SkyDome Snap Colours":
                value = SnapColours;
                return true;
            case "SkyDome Angle":
                value = DomeAngle;
                return true;
            case "SkyDome Top Colour":
                value = TopColour;
                return true;
            case "SkyDome Middle Colour 1":
                value = MiddleColour1;
                return true;
            case "SkyDome Middle Colour 2":
                value = MiddleColour2;
                return true;
            case "SkyDome Bottom Colour 1":
                value = BottomColour1;
                return true;
            case "SkyDome Bottom Colour 2":
                value = BottomColour2;
                return true;
            default:
                // Names this class does not define, null included, are answered by Igi2Task, which
                // decides both the result and value.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value is set only if its runtime type matches exactly. For Fog Amount, a boxed double 0.5
    /// or int 1 fails the float pattern and returns false with nothing changed, and so does null.
    /// Only unknown names reach the base; a known name with the wrong type never does.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Fog Amount":
                if (value is float f7) { FogAmount = f7; return true; }
                return false;
            case "Z Pos":
                if (value is float f8) { LayerHeight = f8; return true; }
                return false;
            case "Distance":
                if (value is float f9) { Distance = f9; return true; }
                return false;
            case "Fog Color":
                if (value is Vector3f v46) { FogColour = v46; return true; }
                return false;
            case "SkyDome Snap Colours":
                if (value is bool b3) { SnapColours = b3; return true; }
                return false;
            case "SkyDome Angle":
                if (value is float f10) { DomeAngle = f10; return true; }
                return false;
            case "SkyDome Top Colour":
                if (value is Vector3f v47) { TopColour = v47; return true; }
                return false;
            case "SkyDome Middle Colour 1":
                if (value is Vector3f v48) { MiddleColour1 = v48; return true; }
                return false;
            case "SkyDome Middle Colour 2":
                if (value is Vector3f v49) { MiddleColour2 = v49; return true; }
                return false;
            case "SkyDome Bottom Colour 1":
                if (value is Vector3f v50) { BottomColour1 = v50; return true; }
                return false;
            case "SkyDome Bottom Colour 2":
                if (value is Vector3f v51) { BottomColour2 = v51; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Lists the parameters in declaration order, with the same types as the property attributes.
    /// Adding a parameter needs an entry here, a read at the same position in BindScriptParameters,
    /// and a case in both lookups.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Fog Amount", ScriptParamType.Real32),
        new TaskParameter("Z Pos", ScriptParamType.Real32),
        new TaskParameter("Distance", ScriptParamType.Real32),
        new TaskParameter("Fog Color", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Snap Colours", ScriptParamType.Bool8),
        new TaskParameter("SkyDome Angle", ScriptParamType.Angle),
        new TaskParameter("SkyDome Top Colour", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Middle Colour 1", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Middle Colour 2", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Bottom Colour 1", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Bottom Colour 2", ScriptParamType.Real32x3),
    };
}

/// <summary>igi2 flat-sky cloud layer (<c>task_flatsky_layer</c>) — a textured quad, scaled and drifting along its own speed.</summary>
public sealed class FlatSkyLayerTask : Igi2Task
{
    public const string TypeName = "FlatSkyLayer";

    /// <summary>Resource directory the script's texture name is resolved against.</summary>
    public const string TextureDirectory = "MISSION:textures/";

    /// <summary>
    /// Kept exactly as the script supplies it, directory part included. Only TextureResource and
    /// ToString reduce it to the bare name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Texture File Name")]
    public string TextureFileName { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Scale")]
    public float Scale { get; set; }

    [ScriptParam(ScriptParamType.Real32, "X Speed")]
    public float SpeedX { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Y Speed")]
    public float SpeedY { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Alpha")]
    public float Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Color")]
    public Vector3f Colour { get; set; }

    /// <summary>Resource key for the layer texture: the bare file name under <see cref="TextureDirectory"/>.</summary>
    public string TextureResource => TextureDirectory + BareName(TextureFileName);

    /// <summary>
    /// Prints just the bare name, so a script value of clouds/high.tga shows as FlatSkyLayer
    /// 'high.tga'.
    /// </summary>
    public override string ToString() => $"FlatSkyLayer '{BareName(TextureFileName)}'";

    /// <summary>
    /// Keeps whatever follows the last separator of either kind. For example, a/b\c.tga gives c.tga
    /// and c.tga stays as it is. With the directory prefix, TextureResource then becomes
    /// MISSION:textures/c.tga.
    /// </summary>
    private static string BareName(string name)
    {
        // Forward and back slashes both count, so either path style reduces to the same file name.
        int separator = name.LastIndexOfAny(new char[] { '/', '\\' });
        // Adding one skips the separator itself. If the separator is the last character, the range
        // is empty rather than out of bounds, so the result is an empty string.
        return separator >= 0 ? name[(separator + 1)..] : name;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// The texture name is read first and stored unchanged. Scale, the two speeds, Alpha and the
    /// colour follow in the table's order.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TextureFileName = reader.ReadString();
        Scale = reader.ReadReal32();
        SpeedX = reader.ReadReal32();
        SpeedY = reader.ReadReal32();
        Alpha = reader.ReadReal32();
        Colour = reader.ReadReal32x3();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Texture File Name":
                value = TextureFileName;
                return true;
            case "Scale":
                value = Scale;
                return true;
            case "X Speed":
                value = SpeedX;
                return true;
            case "Y Speed":
                value = SpeedY;
                return true;
            case "Alpha":
                value = Alpha;
                return true;
            case "Color":
                value = Colour;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Texture File Name accepts only a string instance. A null value fails the pattern, so this
    /// method returns false and never stores null.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Texture File Name":
                if (value is string s13) { TextureFileName = s13; return true; }
                return false;
            case "Scale":
                if (value is float f11) { Scale = f11; return true; }
                return false;
            case "X Speed":
                if (value is float f12) { SpeedX = f12; return true; }
                return false;
            case "Y Speed":
                if (value is float f13) { SpeedY = f13; return true; }
                return false;
            case "Alpha":
                if (value is float f14) { Alpha = f14; return true; }
                return false;
            case "Color":
                if (value is Vector3f v52) { Colour = v52; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Texture File Name", ScriptParamType.VarString),
        new TaskParameter("Scale", ScriptParamType.Real32),
        new TaskParameter("X Speed", ScriptParamType.Real32),
        new TaskParameter("Y Speed", ScriptParamType.Real32),
        new TaskParameter("Alpha", ScriptParamType.Real32),
        new TaskParameter("Color", ScriptParamType.Real32x3),
    };
}

/// <summary>igi2's flat-sky keyframe (<c>task_flatsky_keyframe</c>): the SkyDome's colours at a given time.</summary>
public sealed class FlatSkyKeyframeTask : Igi2Task
{
    public const string TypeName = "FlatSkyKeyframe";

    /// <summary>
    /// These five colours use the same script names as FlatSkyTask's dome colours, so code that
    /// reads or writes a colour by name works on either task.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Top Colour")]
    public Vector3f TopColour { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Middle Colour 1")]
    public Vector3f MiddleColour1 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Middle Colour 2")]
    public Vector3f MiddleColour2 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Bottom Colour 1")]
    public Vector3f BottomColour1 { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "SkyDome Bottom Colour 2")]
    public Vector3f BottomColour2 { get; set; }

    /// <summary>
    /// Time is the last argument in this task's parameter order, after all five colours. This class
    /// does not fix its units.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Time")]
    public float Time { get; set; }

    public override string ToString() => $"FlatSkyKeyframe at {Time}";

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads the five colours, then Time, in the same sequence as GeneratedScriptParameters. Moving
    /// the Time read first would fill it with what is meant to be the top colour's data.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TopColour = reader.ReadReal32x3();
        MiddleColour1 = reader.ReadReal32x3();
        MiddleColour2 = reader.ReadReal32x3();
        BottomColour1 = reader.ReadReal32x3();
        BottomColour2 = reader.ReadReal32x3();
        Time = reader.ReadReal32();
    }

    /// <summary>
    /// Names are matched exactly and anything not listed goes to Igi2Task, as in the other two
    /// tasks.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "SkyDome Top Colour":
                value = TopColour;
                return true;
            case "SkyDome Middle Colour 1":
                value = MiddleColour1;
                return true;
            case "SkyDome Middle Colour 2":
                value = MiddleColour2;
                return true;
            case "SkyDome Bottom Colour 1":
                value = BottomColour1;
                return true;
            case "SkyDome Bottom Colour 2":
                value = BottomColour2;
                return true;
            case "Time":
                value = Time;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Colours need a Vector3f and Time needs a float. Any other type, or null, returns false and
    /// leaves the property as it was.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "SkyDome Top Colour":
                if (value is Vector3f v53) { TopColour = v53; return true; }
                return false;
            case "SkyDome Middle Colour 1":
                if (value is Vector3f v54) { MiddleColour1 = v54; return true; }
                return false;
            case "SkyDome Middle Colour 2":
                if (value is Vector3f v55) { MiddleColour2 = v55; return true; }
                return false;
            case "SkyDome Bottom Colour 1":
                if (value is Vector3f v56) { BottomColour1 = v56; return true; }
                return false;
            case "SkyDome Bottom Colour 2":
                if (value is Vector3f v57) { BottomColour2 = v57; return true; }
                return false;
            case "Time":
                if (value is float f15) { Time = f15; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Keep this order in step with BindScriptParameters. The colour entries repeat the FlatSkyTask
    /// names and types, with Time appended last.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("SkyDome Top Colour", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Middle Colour 1", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Middle Colour 2", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Bottom Colour 1", ScriptParamType.Real32x3),
        new TaskParameter("SkyDome Bottom Colour 2", ScriptParamType.Real32x3),
        new TaskParameter("Time", ScriptParamType.Real32),
    };
}
