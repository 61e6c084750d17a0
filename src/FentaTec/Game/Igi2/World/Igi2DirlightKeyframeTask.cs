using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.World;

/// <summary>A keyframe of the level's light — a sun/moon direction and colour at a time of day.</summary>
/// <remarks>
/// The file gives two angles, two colours and the time. The direction is derived from each angle's
/// <c>2π</c> complement: <c>x = cos(gamma)·cos(beta)</c>, <c>y = sin(gamma)·cos(beta)</c>,
/// <c>z = −sin(beta)</c>.
/// </remarks>
public sealed class Igi2DirlightKeyframeTask : Igi2Task
{
    /// <summary>The script task name.</summary>
    public const string TypeName = "DirlightKeyframe";

    /// <summary>A full turn — <c>2π</c>, as a single.</summary>
    public const float FullTurn = MathF.PI * 2f;

    /// <summary>Gets or sets <see cref="Igi2DirlightKeyframeTask"/>'s beta.</summary>
    [ScriptParam(ScriptParamType.Angle, "Beta")]
    public float Beta { get; set; }

    /// <summary>Gets or sets <see cref="Igi2DirlightKeyframeTask"/>'s gamma.</summary>
    [ScriptParam(ScriptParamType.Angle, "Gamma")]
    public float Gamma { get; set; }

    /// <summary>Gets or sets <see cref="Igi2DirlightKeyframeTask"/>'s front colour.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Front Color")]
    public Vector3f FrontColour { get; set; } = new(1f, 1f, 1f);

    /// <summary>Gets or sets <see cref="Igi2DirlightKeyframeTask"/>'s back colour.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Back Color")]
    public Vector3f BackColour { get; set; }

    /// <summary>The script parameters, in file order — angles, colours and the time.</summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Beta", ScriptParamType.Angle),
        new("Gamma", ScriptParamType.Angle),
        new("Front Color", ScriptParamType.Real32x3),
        new("Back Color", ScriptParamType.Real32x3),
        new("Time", ScriptParamType.Real32),
    ];

    /// <summary>
    /// Gets or sets <see cref="Igi2DirlightKeyframeTask"/>'s hour.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Time")]
    public float Hour { get; set; }

    /// <summary>Gets the keyframe's time of day in hours, taken from <see cref="Hour"/> by
    /// <see cref="Prepare"/>.</summary>
    public float KeyTime { get; private set; }

    /// <summary>Gets the unit vector the light comes from.</summary>
    public Vector3f Direction { get; private set; } = new(1f, 0f, 0f);

    /// <summary>Derives the direction and the keyframe's time. Called once the file's objects are parsed.</summary>
    public void Prepare()
    {
        // Each angle is taken from 2π first; for example a Beta of 0 gives 2π, so z is 0 and the
        // light lies flat.
        float beta = FullTurn - Beta;
        float gamma = FullTurn - Gamma;
        // cos(beta) scales both horizontal parts, so the result stays unit length for any angles.
        X87Single width = X87Single.Cos((X87Single)beta);
        Direction = new Vector3f(
            (X87Single.Cos((X87Single)gamma) * width).F,
            (X87Single.Sin((X87Single)gamma) * width).F,
            (-X87Single.Sin((X87Single)beta)).F);
        // KeyTime keeps Hour as it was at Prepare; later changes to Hour have no effect until
        // Prepare runs again.
        KeyTime = Hour;
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    /// <remarks>Reads the file's five items in file order.</remarks>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The reads follow the file's five items in order; reordering them misreads every later
        // field.
        Beta = reader.ReadReal32();
        Gamma = reader.ReadReal32();
        FrontColour = reader.ReadReal32x3();
        BackColour = reader.ReadReal32x3();
        Hour = reader.ReadReal32();
    }

    // Direction and KeyTime are derivations Prepare recomputes, so they are not exposed.
    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Beta":
                value = Beta;
                return true;
            case "Gamma":
                value = Gamma;
                return true;
            case "Front Color":
                value = FrontColour;
                return true;
            case "Back Color":
                value = BackColour;
                return true;
            case "Time":
                value = Hour;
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
            case "Beta":
                if (value is float beta) { Beta = beta; return true; }
                return false;
            case "Gamma":
                if (value is float gamma) { Gamma = gamma; return true; }
                return false;
            case "Front Color":
                if (value is Vector3f frontColour) { FrontColour = frontColour; return true; }
                return false;
            case "Back Color":
                if (value is Vector3f backColour) { BackColour = backColour; return true; }
                return false;
            case "Time":
                if (value is float hour) { Hour = hour; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
