using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>The level's sun/moon light, blended from its keyframes by time of day.</summary>
/// <remarks>
/// The light's colours and direction are laid out between the two keyframes that bracket the current
/// time; the direction turns from one keyframe's towards the other's.
/// </remarks>
public sealed class Igi2DirlightTask : Igi2Task
{
    /// <summary>The script task name.</summary>
    public const string TypeName = "Dirlight";

    /// <summary>
    /// Starts inverted so the first keyframe seen in Prepare sets both bounds.
    /// </summary>
    private float _minTime = float.MaxValue;
    private float _maxTime = float.MinValue;

    /// <summary>Gets or sets whether <see cref="Igi2DirlightTask"/> affects terrain.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Affects terrain")]
    public bool AffectsTerrain { get; set; } = true;

    /// <summary>Gets or sets whether <see cref="Igi2DirlightTask"/> affects objects.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Affects objects")]
    public bool AffectsObjects { get; set; } = true;

    /// <summary>Gets or sets whether <see cref="Igi2DirlightTask"/> casts hard shadows.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Hard shadows")]
    public bool HardShadows { get; set; } = true;

    /// <summary>Gets or sets <see cref="Igi2DirlightTask"/>'s radiosity intensity.</summary>
    [ScriptParam(ScriptParamType.Real32, "Radiosity intensity")]
    public float RadiosityIntensity { get; set; }

    /// <summary>Gets or sets <see cref="Igi2DirlightTask"/>'s shadow intensity.</summary>
    [ScriptParam(ScriptParamType.Real32, "Shadow intensity")]
    public float ShadowIntensity { get; set; } = 0.25f;

    /// <summary>Gets or sets <see cref="Igi2DirlightTask"/>'s sun/moon texture.</summary>
    [ScriptParam(ScriptParamType.VarString, "Sun/Moon Texture")]
    public string Texture { get; set; } = "sun.tex";

    /// <summary>Gets or sets <see cref="Igi2DirlightTask"/>'s sun/moon size.</summary>
    [ScriptParam(ScriptParamType.Real32, "Sun/Moon Size")]
    public float Size { get; set; } = 32f;

    /// <summary>Gets or sets <see cref="Igi2DirlightTask"/>'s is coloured.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Sun/Moon Colored")]
    public bool IsColoured { get; set; }

    /// <summary>Gets the light's colour blended from its two keyframes.</summary>
    public Vector3f FrontColour { get; private set; }

    /// <summary>Gets the light's colour blended from its two keyframes.</summary>
    public Vector3f BackColour { get; private set; }

    /// <summary>
    /// NaN never equals any float, so the first SetTime always runs Update.
    /// </summary>
    private float _time = float.NaN;

    /// <summary>The script parameters, in file order.</summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Affects terrain", ScriptParamType.Bool8),
        new("Affects objects", ScriptParamType.Bool8),
        new("Hard shadows", ScriptParamType.Bool8),
        new("Radiosity intensity", ScriptParamType.Real32),
        new("Shadow intensity", ScriptParamType.Real32),
        new("Sun/Moon Texture", ScriptParamType.VarString),
        new("Sun/Moon Size", ScriptParamType.Real32),
        new("Sun/Moon Colored", ScriptParamType.Bool8),
    ];

    /// <summary>Gets the time of day the light was last laid out for.</summary>
    public float Time => _time;

    /// <summary>Gets the light's direction, turned from one keyframe's towards the other's.</summary>
    public Vector3f Direction { get; private set; } = new(0f, 0f, 1f);

    /// <summary>Works out the span of the two keyframes' times. Called once the file's objects are parsed.</summary>
    public void Prepare()
    {
        // Resets the bounds so a repeated Prepare does not keep times from keyframes that have
        // since been removed.
        _minTime = float.MaxValue;
        _maxTime = float.MinValue;
        foreach (Igi2DirlightKeyframeTask keyframe in Keyframes)
        {
            // Each keyframe must derive its KeyTime and Direction before they are read for the
            // span.
            keyframe.Prepare();
            _maxTime = Math.Max(_maxTime, keyframe.KeyTime);
            _minTime = Math.Min(_minTime, keyframe.KeyTime);
        }

        // Clears the last time so the SetTime(0) below lays the light out again from the new
        // keyframes.
        _time = float.NaN;
        SetTime(0f);
    }

    /// <summary>Sets the time of day and lays the light out for it. Re-sets the same time as no-ops.</summary>
    public void SetTime(float time)
    {
        // With NaN as the argument this check always fails, so SetTime(NaN) updates each time.
        if (time == _time)
        {
            return;
        }

        _time = time;
        Update();
    }

    /// <summary>Gets the children that are keyframes, in file order.</summary>
    private IEnumerable<Igi2DirlightKeyframeTask> Keyframes => Children.OfType<Igi2DirlightKeyframeTask>();

    private void Update()
    {
        // With no keyframes the light is black and points along +Z.
        Igi2DirlightKeyframeTask? first = Keyframes.FirstOrDefault();
        if (first is null)
        {
            FrontColour = new Vector3f(0f, 0f, 0f);
            BackColour = new Vector3f(0f, 0f, 0f);
            Direction = new Vector3f(0f, 0f, 1f);
            return;
        }

        // A light with one keyframe, or one frozen in time, lies at that keyframe.
        if (_maxTime == _minTime)
        {
            Take(first);
            return;
        }

        (Igi2DirlightKeyframeTask? before, Igi2DirlightKeyframeTask? after) =
            Igi2KeyframeSpan.Bracket(Keyframes, static k => k.KeyTime, _time);
        // A time before every keyframe takes the following one, with no turn back towards the last
        // keyframe.
        if (before is null)
        {
            Take(after!);
            return;
        }

        // A time past the last keyframe, or one landing on two keyframes with equal times, holds
        // the earlier keyframe and avoids dividing by zero.
        if (after is null || ReferenceEquals(before, after) || before.KeyTime == after.KeyTime)
        {
            Take(before);
            return;
        }

        // The fraction runs from 0 at before to 1 at after; for example keyframes at 6 and 18 with
        // a time of 9 give 0.25.
        X87Single t = ((X87Single)_time - (X87Single)before.KeyTime) / ((X87Single)after.KeyTime - (X87Single)before.KeyTime);
        FrontColour = Igi2KeyframeSpan.Lerp(before.FrontColour, after.FrontColour, t);
        BackColour = Igi2KeyframeSpan.Lerp(before.BackColour, after.BackColour, t);

        Vector3f from = before.Direction;
        Vector3f to = after.Direction;

        // Turns the first direction towards the second about the axis normal to both.
        Vector3f axis = new(
            ((X87Single)from.Y * (X87Single)to.Z - (X87Single)from.Z * (X87Single)to.Y).F,
            (-((X87Single)to.Z * (X87Single)from.X - (X87Single)to.X * (X87Single)from.Z)).F,
            ((X87Single)from.X * (X87Single)to.Y - (X87Single)from.Y * (X87Single)to.X).F);
        // The dot product is the angle's cosine only when both directions are unit length.
        X87Single cosine = (X87Single)to.Z * (X87Single)from.Z + (X87Single)to.X * (X87Single)from.X
            + (X87Single)from.Y * (X87Single)to.Y;
        // Scales the whole angle by t; at t 0.25 and an angle of 90° the light has turned 22.5°.
        float angle = ((X87Single)Igi2Pose.Acos(cosine.F) * t).F;

        // The nine entries are read row by row, three per output component.
        float[] rotation = Igi2KeyframeSpan.RotationAroundAxis(axis, angle);
        Direction = new Vector3f(
            ((X87Single)rotation[1] * (X87Single)from.Y + (X87Single)rotation[2] * (X87Single)from.Z + (X87Single)rotation[0] * (X87Single)from.X).F,
            ((X87Single)rotation[4] * (X87Single)from.Y + (X87Single)rotation[5] * (X87Single)from.Z + (X87Single)rotation[3] * (X87Single)from.X).F,
            ((X87Single)rotation[7] * (X87Single)from.Y + (X87Single)rotation[8] * (X87Single)from.Z + (X87Single)rotation[6] * (X87Single)from.X).F);
    }

    private void Take(Igi2DirlightKeyframeTask keyframe)
    {
        FrontColour = keyframe.FrontColour;
        BackColour = keyframe.BackColour;
        Direction = keyframe.Direction;
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    /// <remarks>Reads the file's eight items in file order.</remarks>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // The reads follow file order, so reordering them shifts every later field.
        ArgumentNullException.ThrowIfNull(reader);
        AffectsTerrain = reader.ReadBool8();
        AffectsObjects = reader.ReadBool8();
        HardShadows = reader.ReadBool8();
        RadiosityIntensity = reader.ReadReal32();
        ShadowIntensity = reader.ReadReal32();
        Texture = reader.ReadString();
        Size = reader.ReadReal32();
        IsColoured = reader.ReadBool8();
    }

    // Only the task's eight file items are exposed; the blended light (Direction, FrontColour,
    // BackColour and the keyframe times) is not.
    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Affects terrain":
                value = AffectsTerrain;
                return true;
            case "Affects objects":
                value = AffectsObjects;
                return true;
            case "Hard shadows":
                value = HardShadows;
                return true;
            case "Radiosity intensity":
                value = RadiosityIntensity;
                return true;
            case "Shadow intensity":
                value = ShadowIntensity;
                return true;
            case "Sun/Moon Texture":
                value = Texture;
                return true;
            case "Sun/Moon Size":
                value = Size;
                return true;
            case "Sun/Moon Colored":
                value = IsColoured;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Affects terrain":
                if (value is bool affectsTerrain) { AffectsTerrain = affectsTerrain; return true; }
                return false;
            case "Affects objects":
                if (value is bool affectsObjects) { AffectsObjects = affectsObjects; return true; }
                return false;
            case "Hard shadows":
                if (value is bool hardShadows) { HardShadows = hardShadows; return true; }
                return false;
            case "Radiosity intensity":
                if (value is float radiosityIntensity) { RadiosityIntensity = radiosityIntensity; return true; }
                return false;
            case "Shadow intensity":
                if (value is float shadowIntensity) { ShadowIntensity = shadowIntensity; return true; }
                return false;
            case "Sun/Moon Texture":
                if (value is string texture) { Texture = texture; return true; }
                return false;
            case "Sun/Moon Size":
                if (value is float size) { Size = size; return true; }
                return false;
            case "Sun/Moon Colored":
                if (value is bool isColoured) { IsColoured = isColoured; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
