using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>A conditional sequence whose body settles on the frame that resolves it.</summary>
public sealed class Igi2ConditionalContainerTask : ConditionalContainerTask, ISavedState
{
    /// <summary>Initializes a new instance of the <see cref="Igi2ConditionalContainerTask"/> class.</summary>
    public Igi2ConditionalContainerTask() => SetRunByte(0);

    /// <inheritdoc/>
    public override bool SettlesOutsideTheTick => false;

    public override void Run(LevelRun level)
    {
        System.ArgumentNullException.ThrowIfNull(level);
        // Only an IGI 2 level run takes the base conditional path; any other run just runs the
        // children with no condition check.
        if (level is Igi2LevelRun)
        {
            base.Run(level);
            return;
        }

        level.RunChildren(this);
    }

    public void WriteState(StateWriter writer)
    {
        System.ArgumentNullException.ThrowIfNull(writer);
        writer.Bool(IsActive);
        // Any nonzero run byte is saved as true and comes back as 1.
        writer.Bool(RunByte != 0);
    }

    public void ReadState(StateReader reader)
    {
        System.ArgumentNullException.ThrowIfNull(reader);
        IsActive = reader.Bool();
        SetRunByte(reader.Bool() ? (byte)1 : (byte)0);
    }
}

/// <summary>The flow container — an empty group with one authored flag.</summary>
public sealed class Igi2ContainerTask : Igi2Task
{
    /// <summary>The type name found in scripts.</summary>
    public const string TypeName = "Container";

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Exclude from lightmaps", ScriptParamType.Bool8),
    ];

    /// <summary>Gets a value indicating whether the lightmaps skip this container.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Exclude from lightmaps")]
    public bool ExcludeFromLightmaps { get; set; }

    /// <inheritdoc/>
    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    public override void Run(Igi2LevelRun level)
    {
        System.ArgumentNullException.ThrowIfNull(level);
        // The flag is data only; running the container just runs its children.
        level.RunChildren(this);
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object value)
    {
        if (name == "Exclude from lightmaps")
        {
            value = ExcludeFromLightmaps;
            return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        if (name == "Exclude from lightmaps")
        {
            if (value is bool exclude)
            {
                ExcludeFromLightmaps = exclude;
                return true;
            }

            return false;
        }

        return base.TrySetScriptValue(name, value);
    }

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        System.ArgumentNullException.ThrowIfNull(reader);
        ExcludeFromLightmaps = reader.ReadBool8();
    }
}

/// <summary>One sample of the cutscene camera.</summary>
/// <param name="Position">The camera position.</param>
/// <param name="Orientation">The orientation, as the cutscene data stores it.</param>
/// <param name="FieldOfView">The field of view.</param>
/// <param name="LightTime">The cell light's time value.</param>
/// <param name="Speed">The camera speed.</param>
/// <param name="ViewportHeight">The viewport size fraction.</param>
/// <param name="FilterId">The current filter effect, -1 when none.</param>
/// <param name="FilterColor">The current filter color.</param>
/// <param name="FilterNoise">The current filter noise level.</param>
/// <param name="IsCameraJustChanged">The camera cut flag.</param>
public sealed record Igi2CutsceneView(
    Vector3d Position,
    System.Collections.Generic.IReadOnlyList<float> Orientation,
    float FieldOfView,
    float LightTime,
    Vector3f Speed,
    float ViewportHeight,
    int FilterId,
    Vector3f FilterColor,
    float FilterNoise,
    bool IsCameraJustChanged);

/// <summary>The cutscene-camera shake random source.</summary>
public sealed class Igi2CutsceneShake
{
    /// <summary>
    /// The seeds are fixed, so every instance gives the same shake sequence from the start.
    /// </summary>
    private readonly IgiRandom _random = new (3371899399u, 971667286u, 2146516173u);

    /// <summary>The next 16 raw bits (the camera-shake draw).</summary>
    public int Next() => (int)_random.NextRaw() & 0xFFFF;
}
