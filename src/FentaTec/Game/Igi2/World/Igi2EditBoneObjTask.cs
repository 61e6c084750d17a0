using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// IGI-2's <c>EditBoneObj</c>: a model that plays through an animation list. Each tick its controller advances
/// <c>TimeFactor * 160</c> units over the current clip. When that clip ends, the task steps to the next entry in
/// <see cref="AnimationList"/> (split on <c>,</c>/space/tab/newline), and <see cref="LoopList"/> decides whether it
/// wraps or stops.
/// <para>
/// A change between two clips <b>crossfades</b>: while <c>TransitionTime &gt; 0</c> the task keeps two controllers and
/// blends them across <c>TransitionTime * 4800</c> ticks, so the new clip comes up over the old one rather than snapping.
/// The blink uses morph weight 1. After a random wait it steps through <see cref="BlinkFrames"/>.
/// </para>
/// <para>
/// When the optional <c>WeaponModel Expression</c> is set, <see cref="AfterLoad"/> evaluates it and stores the result in
/// <see cref="WeaponModel"/>.
/// </para>
/// <para>
/// Its renderables are the single <see cref="WornModel"/> and the parts its current clip attaches.
/// </para>
/// </summary>
public sealed class Igi2EditBoneObjTask : Igi2Task, IIgi2PlacedTask, IIgi2MorphTargets, IIgi2Carried, IIgi2Attached
{
    public const string TypeName = "EditBoneObj";

    private Igi2AnimationLibrary? _clips;
    private Igi2BoneHierarchy? _rig;
    private Igi2AnimController? _current;
    private Igi2AnimController? _other;
    private Igi2AnimBlend? _blend;
    private int _blinkTimer;
    private Igi2BoneBuffer? _bones;
    private float[]? _carriedFrame;

    /// <param name="clips">The level's animation library the animation list is read out of.</param>
    /// <param name="models">The level's resolved models, by name.</param>
    /// <param name="wornModel">The resolved <see cref="WornModel"/> name.</param>
    /// <param name="blink">Blink re-arm roll stream; taken modulo <c>150</c> for the blink timer.</param>
    public void Prepare(Igi2AnimationLibrary clips, Func<string, MefModel?> models, string wornModel, IgiRandom blink)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(wornModel);
        ArgumentNullException.ThrowIfNull(blink);

        BlinkRandom = blink;
        // Seeds the first blink wait in the range 0..149 ticks, so models placed together do not
        // blink in step.
        _blinkTimer = (int)(blink.NextRaw() % 150u);
        WornModel = wornModel;
        _clips = clips;
        // A worn model without a bone hierarchy leaves the controllers null, and then Run only
        // counts blinks and Models returns nothing.
        _rig = models.Invoke(WornModel)?.BoneHierarchy;
        if (_rig is null)
            return;

        _current = NewController();
        // The second controller and the blend exist only when a crossfade is set at prepare time.
        // A TransitionTime set later does not create them, so later clip changes still snap.
        if (TransitionTime > 0)
        {
            _other = NewController();
            _blend = new Igi2AnimBlend();
            _blend.Create(_current, _other);
        }

        // An empty list leaves _listAt at -1, so no clip is ever loaded and Run never advances the
        // list.
        _listAt = Clips.Count > 0 ? 0 : -1;
        UpdateAnimation();
    }

    /// <inheritdoc />
    public void AfterLoad(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        // The name the scripted expression yields is kept to 15 characters.
        if (WeaponExpression.Length > 0)
        {
            string weapon = Igi2LineScript.EvaluateText(WeaponExpression, natives, functions);
            // For example, a result of 20 characters keeps its first 15.
            WeaponModel = weapon.Length > 15 ? weapon[..15] : weapon;
        }
    }

    private int _listAt = -1;
    private readonly Igi2Attachment _attachment = new();

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        level.RunChildren(this);
        // Stepping comes before the end check below, so the clip that ends this tick is replaced
        // in the same tick.
        _current?.AutoStep();
        _blend?.Run();

        // On a controller's end the task steps to the next clip, wrapping or stopping per LoopList.
        if (_current is { IsEnded: true } && _listAt >= 0)
        {
            // For example, with three clips and LoopList off, finishing index 2 sets _listAt to
            // -1. The model then holds the last clip and never restarts.
            _listAt++;
            if (_listAt >= Clips.Count)
                _listAt = LoopList ? 0 : -1;
            if (_listAt >= 0)
                UpdateAnimation();
        }

        if (Blinking)
            RunBlink();
    }

    /// <inheritdoc />
    public IReadOnlyList<TitleWorldModel> Models(long tick)
    {
        Igi2BoneHierarchy? rig = _rig;
        if (rig is null || _current is null || !IsInWorld())
            return Array.Empty<TitleWorldModel>();

        _bones ??= new Igi2BoneBuffer(rig.BoneCount);
        // With a blend, the pose mixes both controllers. Without one, it comes straight from the
        // current controller.
        IIgi2PoseSource source = _blend ?? (IIgi2PoseSource)_current;
        source.Interpolate(_bones, Igi2AnimController.EveryBone);
        Igi2BoneMath.UpdateHierarchy(rig, _bones, null);
        BonePose pose = _bones.ToPose(rig.Parents);

        // Once attached, the parent's resolved frame replaces the task's own Euler angles for
        // every later draw.
        float[] frame = _carriedFrame ?? EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
        var orientation = new Matrix3f(frame[0], frame[1], frame[2], frame[3], frame[4], frame[5], frame[6], frame[7], frame[8]);

        List<TitleWorldModel> parts =
        [
            new TitleWorldModel(WornModel, Position, orientation, pose, this, tick)
            {
                MorphWeights = Igi2MorphWeights.Drawn(MorphWeights),
            },
        ];

        // The parts the current clip attaches at its current time, with `WeaponModel` passed along when it is set.
        if (_current.Clip is { } clip)
        {
            // An empty WeaponModel is passed as null rather than as an empty name.
            foreach (Igi2AttachedPart entry in Igi2AttachedParts.Of(clip, _current.Time, pose, WeaponModel.Length > 0 ? WeaponModel : null))
            {
                // The part's offset is rotated by the model's orientation, taken transposed.
                Vector3f rotated = orientation.Transposed().Transform(entry.Position);
                parts.Add(new TitleWorldModel(
                    entry.Model,
                    new Vector3d(Position.X + rotated.X, Position.Y + rotated.Y, Position.Z + rotated.Z),
                    orientation * entry.Orientation,
                    null));
            }
        }

        return parts;
    }

    /// <inheritdoc />
    public bool AttachTo(IAttachParent parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // The attachment records the current placement, which UpdateAttachment later resolves
        // relative to the parent.
        _attachment.Attach(parent, Position, EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z));
        return true;
    }

    /// <inheritdoc />
    public void UpdateAttachment()
    {
        if (_attachment.TryResolve(out Vector3d position, out float[] frame))
        {
            Position = position;
            _carriedFrame = frame;
        }
    }

    private Igi2AnimController NewController()
    {
        var controller = new Igi2AnimController
        {
            TimeStep = X87Single.ToInt32((X87Single)TimeFactor * (X87Single)160d),
        };
        controller.Flags = SplineInterpolation
            ? controller.Flags | Igi2AnimControllerBits.Spline
            : controller.Flags & ~Igi2AnimControllerBits.Spline;
        return controller;
    }

    private void UpdateAnimation()
    {
        if (_listAt < 0 || _listAt >= Clips.Count || _current is null)
            return;

        // With a crossfade the controllers swap: the old clip keeps playing on the other one while the new one comes up.
        if (_blend is not null && _other is not null)
        {
            (_current, _other) = (_other, _current);
            // Swapping first keeps the old clip on _other, so the blend fades from it to the
            // controller about to be given the new clip. For example, a TransitionTime of 0.5
            // blends over 2400 ticks.
            _blend.Blend(X87Single.ToInt32((X87Single)TransitionTime * (X87Single)4800d), _current, _other);
        }

        string name = Clips[_listAt];
        // Clip names are cut to 255 characters before the library lookup.
        if (name.Length > 255)
            name = name[..255];

        // An unknown clip name leaves the controller on its old clip. After a swap, that is the
        // clip from two changes back.
        if (_rig is not null && _clips?.Find(_rig, name) is { } clip)
        {
            _current.SetAnimationAndTime(clip, 0);
            // TimeFactor is reapplied on every clip change, so a scripted speed change takes
            // effect at the next clip.
            _current.TimeStep = X87Single.ToInt32((X87Single)TimeFactor * (X87Single)160d);
        }
    }

    private void RunBlink()
    {
        _blinkTimer--;
        if (_blinkTimer >= 0)
            return;

        // Once the wait goes negative, the overshoot gives the blink frame: timer -1 shows frame 1
        // (weight 1), and timer -4 runs past the 4 frames.
        int frame = -_blinkTimer;
        if (frame >= BlinkFrames.Length)
        {
            Blink = 0f;
            // Without a BlinkRandom, the wait re-arms to 0 and the model blinks again right away.
            _blinkTimer = (int)((BlinkRandom?.NextRaw() ?? 0u) % 150u);
            return;
        }

        Blink = BlinkFrames[frame];
    }

    private bool IsInWorld()
    {
        for (GameTask? task = Parent; task is not null; task = task.Parent)
        {
            // A model anywhere under an inactive conditional container is not drawn.
            if (task is Igi2ConditionalContainerTask { IsActive: false })
                return false;
        }

        return true;
    }

    /// <summary>Loads <see cref="Igi2EditBoneObjTask"/>'s members from one script argument slot per <see cref="ScriptParameters"/> name, ascending by offset.</summary>
    /// <param name="reader">The probe's argument reader.</param>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match the slot order of GeneratedScriptParameters, since each read
        // consumes the next argument slot.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        LoopList = reader.ReadBool8();
        SplineInterpolation = reader.ReadBool8();
        Model = reader.ReadString();
        Blinking = reader.ReadBool8();
        WeaponModel = reader.ReadString();
        WeaponExpression = reader.ReadString();
        AnimationList = reader.ReadString();
        TimeFactor = reader.ReadReal32();
        TransitionTime = reader.ReadReal32();
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new TaskParameter("Position", ScriptParamType.Real64x3),
        new TaskParameter("Orientation", ScriptParamType.Real32x9),
        new TaskParameter("Loop animation list", ScriptParamType.Bool8),
        new TaskParameter("Use spline interpolation", ScriptParamType.Bool8),
        new TaskParameter("Model", ScriptParamType.VarString),
        new TaskParameter("Blinking", ScriptParamType.Bool8),
        new TaskParameter("WeaponModel", ScriptParamType.VarString),
        new TaskParameter("WeaponModel Expression", ScriptParamType.LevelExpression),
        new TaskParameter("Animation list", ScriptParamType.LevelExpression),
        new TaskParameter("Time factor", ScriptParamType.Real32),
        new TaskParameter("Transition time", ScriptParamType.Real32),
    ];

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Loop animation list":
                value = LoopList;
                return true;
            case "Use spline interpolation":
                value = SplineInterpolation;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Blinking":
                value = Blinking;
                return true;
            case "WeaponModel":
                value = WeaponModel;
                return true;
            case "WeaponModel Expression":
                value = WeaponExpression;
                return true;
            case "Animation list":
                value = AnimationList;
                return true;
            case "Time factor":
                value = TimeFactor;
                return true;
            case "Transition time":
                value = TransitionTime;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Orientation":
                // Orientation is set as three Euler angles, even though its script slot is typed
                // Real32x9.
                if (value is not Vector3f orientation)
                    return false;
                Orientation = orientation;
                return true;
            case "Loop animation list":
                if (value is not bool loopList)
                    return false;
                LoopList = loopList;
                return true;
            case "Use spline interpolation":
                if (value is not bool splineInterpolation)
                    return false;
                SplineInterpolation = splineInterpolation;
                return true;
            case "Model":
                if (value is not string model)
                    return false;
                Model = model;
                return true;
            case "Blinking":
                if (value is not bool blinking)
                    return false;
                Blinking = blinking;
                return true;
            case "WeaponModel":
                if (value is not string weaponModel)
                    return false;
                WeaponModel = weaponModel;
                return true;
            case "WeaponModel Expression":
                if (value is not string weaponExpression)
                    return false;
                WeaponExpression = weaponExpression;
                return true;
            case "Animation list":
                if (value is not string animationList)
                    return false;
                AnimationList = animationList;
                return true;
            case "Time factor":
                if (value is not float timeFactor)
                    return false;
                TimeFactor = timeFactor;
                return true;
            case "Transition time":
                if (value is not float transitionTime)
                    return false;
                TransitionTime = transitionTime;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>The placement in world coordinates.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The Euler angles the placement rotation is built from.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>Whether the animation list wraps to its first clip after the last one ends.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Loop animation list")]
    public bool LoopList { get; set; }

    /// <summary>Whether the controllers interpolate with splines.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Use spline interpolation")]
    public bool SplineInterpolation { get; set; } = true;

    /// <summary>The node's model name.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>The clip names, separated by commas, spaces, tabs or newlines.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Animation list")]
    public string AnimationList { get; set; } = string.Empty;

    /// <summary>Playback speed: the controllers step <c>TimeFactor * 160</c> units per tick.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time factor")]
    public float TimeFactor { get; set; } = 1f;

    /// <summary>The crossfade length between clips; <c>0</c> switches without blending.</summary>
    [ScriptParam(ScriptParamType.Real32, "Transition time")]
    public float TransitionTime { get; set; }

    /// <summary>Whether the task runs the blink each tick.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Blinking")]
    public bool Blinking { get; set; } = true;

    /// <summary>The current blink weight, held in morph weight 1.</summary>
    public float Blink
    {
        // Blink shares storage with MorphWeights, so writing slot 1 elsewhere changes the blink
        // weight too.
        get => MorphWeights[1];
        private set => MorphWeights[1] = value;
    }

    /// <summary>The clip the current controller plays, if any.</summary>
    public Igi2AnimationClip? Clip => _current?.Clip;

    /// <summary>The entries of <see cref="AnimationList"/>.</summary>
    public IReadOnlyList<string> Clips => AnimationList.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The random stream the blink timer re-arms from.</summary>
    public IgiRandom? BlinkRandom { get; set; }

    /// <summary>The blink lid weights, indexed by how many ticks the blink has run.</summary>
    public static readonly float[] BlinkFrames = [0.2f, 1f, 0.6f, 0.2f];

    /// <summary>The weapon model name passed to the clip's attached parts; also set from <see cref="WeaponExpression"/>.</summary>
    [ScriptParam(ScriptParamType.VarString, "WeaponModel")]
    public string WeaponModel { get; set; } = string.Empty;

    /// <summary>The scripted expression <see cref="AfterLoad"/> evaluates into <see cref="WeaponModel"/>.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "WeaponModel Expression")]
    public string WeaponExpression { get; set; } = string.Empty;

    /// <summary>The model this task renders.</summary>
    public string WornModel { get; private set; } = string.Empty;

    /// <inheritdoc />
    public float[] MorphWeights { get; } = new float[16];

    private static readonly char[] Separators = [',', ' ', '\t', '\n'];
}
