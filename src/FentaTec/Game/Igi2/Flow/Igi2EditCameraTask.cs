/*
 * Models a scripted cutscene camera step with sixteen parameters. BindScriptParameters reads them
 * positionally from script arguments. OnParsed then normalises them: it resolves the filter name
 * to a numeric key, clamps the field of view into [0.001, 3], and drops a target id equal to the
 * task's own id. Running the task only runs its child tasks. Script code reads and writes each
 * parameter by its display name. NoteLink copies the pose of a linked object that exposes camera
 * data, and otherwise resets the link id to -1.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Cutscene camera EditCamera action: holds the scripted position/orientation,
/// field of view and colour FILTER settings, and notes a linked target's pose.
/// </summary>
public sealed class Igi2EditCameraTask : Igi2Task
{
    public const string TypeName = "EditCamera";

    /// <summary>
    /// The order here matches the positional reads in BindScriptParameters, and each name must
    /// match the ScriptParam attributes and the switch cases below character for character,
    /// "continously" included, or lookups by name fall through to the base class.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Alpha", ScriptParamType.Angle),
        new("Beta", ScriptParamType.Angle),
        new("Gamma", ScriptParamType.Angle),
        new("FOV", ScriptParamType.Real32),
        new("Duration", ScriptParamType.Real32),
        new("Link task ID", ScriptParamType.Int32),
        new("Update link continously", ScriptParamType.Bool8),
        new("Target task ID", ScriptParamType.Int32),
        new("Update target continously", ScriptParamType.Bool8),
        new("Smooth to next", ScriptParamType.Bool8),
        new("Time of day (-1 means use default)", ScriptParamType.Real32),
        new("FILTER", ScriptParamType.EnumString256),
        new("Noise", ScriptParamType.Real32),
        new("Filter color", ScriptParamType.Real32x3),
        new("Camera shake", ScriptParamType.Real32),
    ];

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Angle, "Alpha")]
    public float Alpha { get; set; }

    [ScriptParam(ScriptParamType.Angle, "Beta")]
    public float Beta { get; set; }

    [ScriptParam(ScriptParamType.Angle, "Gamma")]
    public float Gamma { get; set; }

    [ScriptParam(ScriptParamType.Real32, "FOV")]
    public float FieldOfView { get; set; } = 1f;

    [ScriptParam(ScriptParamType.Real32, "Duration")]
    public float Duration { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Link task ID")]
    public int LinkTaskId { get; set; } = -1;

    [ScriptParam(ScriptParamType.Bool8, "Update link continously")]
    public bool UpdateLinkContinuously { get; set; } = true;

    [ScriptParam(ScriptParamType.Int32, "Target task ID")]
    public int TargetTaskId { get; set; } = -1;

    [ScriptParam(ScriptParamType.Bool8, "Update target continously")]
    public bool UpdateTargetContinuously { get; set; } = true;

    [ScriptParam(ScriptParamType.Bool8, "Smooth to next")]
    public bool SmoothToNext { get; set; } = true;

    [ScriptParam(ScriptParamType.Real32, "Time of day (-1 means use default)")]
    public float TimeOfDay { get; set; } = -1f;

    [ScriptParam(ScriptParamType.EnumString256, "FILTER")]
    public string Filter { get; set; } = "CAMERAFILTER_TYPE_NONE";

    [ScriptParam(ScriptParamType.Real32, "Noise")]
    public float Noise { get; set; } = 0.5f;

    [ScriptParam(ScriptParamType.Real32x3, "Filter color")]
    public Vector3f FilterColour { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Camera shake")]
    public float CameraShake { get; set; }

    /// <summary>Resolved filter key.</summary>
    public int FilterId { get; private set; }

    /// <summary>Linked target's position while linked; untouched otherwise.</summary>
    public Vector3d LinkedPosition { get; private set; }

    /// <summary>Linked target's orientation.</summary>
    public IReadOnlyList<float> LinkedOrientation { get; private set; } =
        [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // The task has no behaviour of its own per run; all work is delegated to its children.
        level.RunChildren(this);
    }

    /// <summary>
    /// Links to a target object; only targets that expose a camera pose are
    /// linked, any other link clears the link task id.
    /// </summary>
    public void NoteLink(object? link)
    {
        // A null link fails the pattern match too, so it clears the link id exactly like an object
        // of another type.
        if (link is IIgi2CameraTarget target)
        {
            LinkedPosition = target.CameraTargetPosition;
            // The spread builds a new list, so the stored orientation is a snapshot taken at this
            // call and does not follow later changes to the target's collection.
            LinkedOrientation = [.. target.CameraTargetOrientation];
        }
        else
        {
            // LinkedPosition and LinkedOrientation are left as they were, so they may still hold
            // an earlier target's pose or the identity defaults.
            LinkTaskId = -1;
        }
    }

    protected override void OnParsed()
    {
        // Resolved only here, so a later TrySetScriptValue on "FILTER" leaves FilterId stale until
        // parsing runs again.
        FilterId = Igi2CutsceneCameras.FilterId(Filter);
        // Values at or above 0.001 are capped at 3; anything smaller, and NaN (both comparisons
        // are false), becomes 0.001. For example, 0 gives 0.001, 5 gives 3 and 1.2 stays 1.2.
        FieldOfView = FieldOfView > 0.001f || FieldOfView == 0.001f
            ? (FieldOfView <= 3f ? FieldOfView : 3f)
            : 0.001f;
        // An Id of -1 is skipped, since matching it against the default target -1 says nothing
        // about self-tracking.
        if (TargetTaskId == Id && Id is not -1)
        {
            TargetTaskId = -1; // cannot track itself
        }
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads are positional, so each call must stay in the same order as the parameter table or
    /// every later field gets the wrong bytes.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        // Angle parameters are read as plain 32-bit floats; no unit conversion happens here.
        Alpha = reader.ReadReal32();
        Beta = reader.ReadReal32();
        Gamma = reader.ReadReal32();
        FieldOfView = reader.ReadReal32();
        Duration = reader.ReadReal32();
        LinkTaskId = reader.ReadInt32();
        UpdateLinkContinuously = reader.ReadBool8();
        TargetTaskId = reader.ReadInt32();
        UpdateTargetContinuously = reader.ReadBool8();
        SmoothToNext = reader.ReadBool8();
        TimeOfDay = reader.ReadReal32();
        // FILTER arrives as a raw string; its numeric key is only computed afterwards in OnParsed.
        Filter = reader.ReadString();
        Noise = reader.ReadReal32();
        FilterColour = reader.ReadReal32x3();
        CameraShake = reader.ReadReal32();
    }

    /// <summary>
    /// Values come back boxed in their property types, for example float for "FOV" and Vector3d for
    /// "Position"; unknown names go to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Alpha": value = Alpha; return true;
            case "Beta": value = Beta; return true;
            case "Gamma": value = Gamma; return true;
            case "FOV": value = FieldOfView; return true;
            case "Duration": value = Duration; return true;
            case "Link task ID": value = LinkTaskId; return true;
            case "Update link continously": value = UpdateLinkContinuously; return true;
            case "Target task ID": value = TargetTaskId; return true;
            case "Update target continously": value = UpdateTargetContinuously; return true;
            case "Smooth to next": value = SmoothToNext; return true;
            case "Time of day (-1 means use default)": value = TimeOfDay; return true;
            case "FILTER": value = Filter; return true;
            case "Noise": value = Noise; return true;
            case "Filter color": value = FilterColour; return true;
            case "Camera shake": value = CameraShake; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Each case accepts only the exact boxed type, so a double passed for "FOV" returns false and
    /// changes nothing. A FOV set here also skips the clamp applied in OnParsed.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is Vector3d v) { Position = v; return true; }
                return false;
            case "Alpha":
                if (value is float a) { Alpha = a; return true; }
                return false;
            case "Beta":
                if (value is float b) { Beta = b; return true; }
                return false;
            case "Gamma":
                if (value is float c) { Gamma = c; return true; }
                return false;
            case "FOV":
                if (value is float f) { FieldOfView = f; return true; }
                return false;
            case "Duration":
                if (value is float d) { Duration = d; return true; }
                return false;
            case "Link task ID":
                if (value is int l) { LinkTaskId = l; return true; }
                return false;
            case "Update link continously":
                if (value is bool ul) { UpdateLinkContinuously = ul; return true; }
                return false;
            case "Target task ID":
                if (value is int t) { TargetTaskId = t; return true; }
                return false;
            case "Update target continously":
                if (value is bool ut) { UpdateTargetContinuously = ut; return true; }
                return false;
            case "Smooth to next":
                if (value is bool s) { SmoothToNext = s; return true; }
                return false;
            case "Time of day (-1 means use default)":
                if (value is float tod) { TimeOfDay = tod; return true; }
                return false;
            case "FILTER":
                if (value is string filter) { Filter = filter; return true; }
                return false;
            case "Noise":
                if (value is float n) { Noise = n; return true; }
                return false;
            case "Filter color":
                if (value is Vector3f fc) { FilterColour = fc; return true; }
                return false;
            case "Camera shake":
                if (value is float cs) { CameraShake = cs; return true; }
                return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
