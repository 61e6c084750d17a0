/*
 * Defines a shared base for human actors placed in a level, with player and soldier variants built
 * on it. HumanTask links an optional body state, position, team and death flag to AI detection and
 * to the weapon, explosion and AI-event interfaces. It forwards each hit and event to an optional
 * IHumanEvents handler and ticks through an optional Runner. HumanPlayerTask and HumanSoldierTask
 * expose spawn position, angle, model and team as script parameters that read and write the base
 * Position, Gamma, Model and Team properties directly. The soldier subclasses differ only in the
 * HumanSoldierClass given to the protected constructor, which seeds the bone hierarchy and stand
 * animation defaults.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Game.Weapons;
using FentaTec.Game.Level;
using FentaTec.Core.Titles;

namespace FentaTec.Game.Player;

/// <summary>
/// Every position seen by AI prefers the attached body (feet for position and detection, eyes for
/// view) and falls back to the task's own Position when Body is null.
/// </summary>
public abstract class HumanTask : ContainerTask, ILevelTicked, IWeaponCollisionTarget, IWeaponHitTarget, IExplosionHitTarget, IHumanAiEventTarget, IAiHuman, IAiDetectable, IHostedHuman
{
    public IHumanBodyState? Body { get; set; }

    public bool IsOutOfWorld { get; set; }

    /// <summary>
    /// When set, this replaces the level's default handling for this human in Run below.
    /// </summary>
    public ITaskRun<HumanTask>? Runner { get; set; }

    public void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Runner is { } runner)
        {
            runner.Run(this, level);
            return;
        }

        level.RunWithoutHandler(this);
    }

    public GameTitle? Driver { get; set; }

    public IAiHuman? StandIn { get; set; }

    /// <summary>
    /// AI code gets the body's feet when a body is attached and the task Position otherwise, so
    /// moving Position affects AI only while Body is null.
    /// </summary>
    Vector3d IAiHuman.Position => Body?.Feet ?? Position;

    /// <summary>
    /// The camera eye point — the detection origin
    /// (<c>ai_human::originalViewPosition</c>): the body eyes offset, or a fixed
    /// eye height above the feet when detached.
    /// </summary>
    public Vector3d OriginalViewPosition =>
        Body?.Eyes ?? new Vector3d(Position.X, Position.Y, Position.Z + 6703.44);

    // ---- IAiDetectable (detection by AI bots) ------------------------------

    Vector3d IAiDetectable.DetectablePosition => Body?.Feet ?? Position;

    /// <summary>
    /// A constant radius, the same for every human whatever its body state.
    /// </summary>
    float IAiDetectable.DetectableRadius => 2252.8f;

    /// <summary>
    /// Passes on the public VisibilityFactor, which starts at 1.0.
    /// </summary>
    float? IAiDetectable.VisibilityFactor => VisibilityFactor;

    /// <summary>
    /// Only deletion counts as gone; a dead human stays detectable, and its death is reported
    /// through isAlive in DetectionInfo instead.
    /// </summary>
    bool IAiDetectable.IsGone => IsDeleted;

    /// <summary>
    /// Builds single-point info at the eye point. With no body, isActive defaults to true, so a
    /// detached human still counts as active.
    /// </summary>
    public AiDetectionInfo DetectionInfo() =>
        AiDetectionInfo.OnePoint(
            AiDetectableKind.Human,
            OriginalViewPosition,
            Team,
            isAlive: !IsDead,
            isActive: Body?.IsActive ?? true);

    /// <summary>
    /// Optional receiver for hits and AI events; while it is null, the methods below do nothing
    /// except the collision check.
    /// </summary>
    public IHumanEvents? Events { get; set; }

    /// <summary>
    /// With no handler the result is true, so weapons collide with the human by default, while hits
    /// and AI events are ignored.
    /// </summary>
    public bool EvaluateWeaponCollision(in WeaponCollisionQuery query) =>
        Events?.EvaluateWeaponCollision(this, query) ?? true;

    public void WeaponHit(in WeaponHit hit) => Events?.WeaponHit(this, hit);

    public void ExplosionHit(in ExplosionHit hit) => Events?.ExplosionHit(this, hit);

    public void SendEvent(in HumanAiEvent aiEvent) => Events?.SendEvent(this, aiEvent);

    public Vector3d Position { get; set; }

    public float Gamma { get; set; }

    public int Team { get; set; }

    public bool IsDead { get; set; }

    public float VisibilityFactor { get; set; } = 1.0f;

    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Binds script variables "isDead" and "eTeam" to getter/setter pairs, so a script write
    /// changes IsDead or Team on this task directly.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindBool(this, "isDead", () => IsDead, value => IsDead = value);
        variables.BindInt(this, "eTeam", () => Team, value => Team = value, 4);
    }

    /// <summary>
    /// The explicit implementations route to the public methods, so calls through the interface or
    /// the class reach the same Events handler.
    /// </summary>
    bool IWeaponCollisionTarget.EvaluateWeaponCollision(in WeaponCollisionQuery query) => EvaluateWeaponCollision(query);
    void IWeaponHitTarget.WeaponHit(in WeaponHit hit) => WeaponHit(hit);
    void IExplosionHitTarget.ExplosionHit(in ExplosionHit hit) => ExplosionHit(hit);
    void IHumanAiEventTarget.SendEvent(in HumanAiEvent aiEvent) => SendEvent(aiEvent);

    int IHostedHuman.Id => Id;
}

/// <summary>
/// Adds a spotting counter and a crouch state taken from the body to the shared human behaviour.
/// </summary>
public class HumanPlayerTask : HumanTask, IAiPlayer
{
    /// <summary>
    /// Only NoteDetected changes this, raising it by one on each call.
    /// </summary>
    public int TimesSpotted { get; private set; }
    /// <summary>
    /// False when no body is attached.
    /// </summary>
    public bool IsKeepingLow => Body?.IsKeepingLow ?? false;
    public void NoteDetected() => TimesSpotted++;

    /// <summary>
    /// Each spawn property wraps a base property, so setting SpawnPosition also moves Position,
    /// which AI sees while Body is null.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d SpawnPosition { get => Position; set => Position = value; }

    [ScriptParam(ScriptParamType.Angle, "Gamma")]
    public float SpawnGamma { get => Gamma; set => Gamma = value; }

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string PlayerModel { get => Model; set => Model = value; }

    [ScriptParam(ScriptParamType.Int32, "Team")]
    public int PlayerTeam { get => Team; set => Team = value; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads values in the order of the parameter table; the "Angle" gamma is read as a Real32.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        SpawnPosition = reader.ReadReal64x3();
        SpawnGamma = reader.ReadReal32();
        PlayerModel = reader.ReadString();
        PlayerTeam = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
        case "Position": value = SpawnPosition; return true;
        case "Gamma": value = SpawnGamma; return true;
        case "Model": value = PlayerModel; return true;
        case "Team": value = PlayerTeam; return true;
        default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Gamma accepts only a boxed float, so passing the double 1.5 returns false and leaves the
    /// value unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
        case "Position":
            if (value is not Vector3d position) return false;
            SpawnPosition = position; return true;
        case "Gamma":
            if (value is not float gamma) return false;
            SpawnGamma = gamma; return true;
        case "Model":
            if (value is not string model) return false;
            PlayerModel = model; return true;
        case "Team":
            if (value is not int team) return false;
            PlayerTeam = team; return true;
        default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Gamma", ScriptParamType.Angle),
        new("Model", ScriptParamType.VarString),
        new("Team", ScriptParamType.Int32),
    ];
}

/// <summary>
/// A script-placed human that, beyond the base, carries a soldier class and two int animation
/// settings.
/// </summary>
public class HumanSoldierTask : HumanTask
{
    /// <summary>
    /// The public constructor uses HumanSoldierClass.Soldier.
    /// </summary>
    public HumanSoldierTask()
        : this(HumanSoldierClass.Soldier)
    {
    }

    /// <summary>
    /// Subclasses choose the class, which supplies the bone hierarchy and stand animation defaults;
    /// a later BindScriptParameters call overwrites both.
    /// </summary>
    protected HumanSoldierTask(HumanSoldierClass soldierClass)
    {
        ArgumentNullException.ThrowIfNull(soldierClass);
        Class = soldierClass;
        BoneHierarchy = soldierClass.DefaultBoneHierarchy;
        StandAnimation = soldierClass.DefaultStandAnimation;
    }

    public HumanSoldierClass Class { get; }

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d SpawnPosition { get => Position; set => Position = value; }

    [ScriptParam(ScriptParamType.Angle, "Gamma")]
    public float SpawnGamma { get => Gamma; set => Gamma = value; }

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string SoldierModel { get => Model; set => Model = value; }

    [ScriptParam(ScriptParamType.Int32, "Team")]
    public int SoldierTeam { get => Team; set => Team = value; }

    /// <summary>
    /// The key "Bone Heirachy" must be spelled exactly like this in both switches and in the
    /// parameter table.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Bone Heirachy")]
    public int BoneHierarchy { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Stand Animation")]
    public int StandAnimation { get; set; }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads six values; the first four are in the same order as HumanPlayerTask, followed by the
    /// two int settings.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        SpawnPosition = reader.ReadReal64x3();
        SpawnGamma = reader.ReadReal32();
        SoldierModel = reader.ReadString();
        SoldierTeam = reader.ReadInt32();
        BoneHierarchy = reader.ReadInt32();
        StandAnimation = reader.ReadInt32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
        case "Position": value = SpawnPosition; return true;
        case "Gamma": value = SpawnGamma; return true;
        case "Model": value = SoldierModel; return true;
        case "Team": value = SoldierTeam; return true;
        case "Bone Heirachy": value = BoneHierarchy; return true;
        case "Stand Animation": value = StandAnimation; return true;
        default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
        case "Position":
            if (value is not Vector3d position) return false;
            SpawnPosition = position; return true;
        case "Gamma":
            if (value is not float gamma) return false;
            SpawnGamma = gamma; return true;
        case "Model":
            if (value is not string model) return false;
            SoldierModel = model; return true;
        case "Team":
            if (value is not int team) return false;
            SoldierTeam = team; return true;
        case "Bone Heirachy":
            if (value is not int boneHierarchy) return false;
            BoneHierarchy = boneHierarchy; return true;
        case "Stand Animation":
            if (value is not int standAnimation) return false;
            StandAnimation = standAnimation; return true;
        default: return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Gamma", ScriptParamType.Angle),
        new("Model", ScriptParamType.VarString),
        new("Team", ScriptParamType.Int32),
        new("Bone Heirachy", ScriptParamType.Int32),
        new("Stand Animation", ScriptParamType.Int32),
    ];
}

/// <summary>
/// The callback target that HumanTask forwards its hits and AI events to, always passing itself as
/// the human.
/// </summary>
public interface IHumanEvents
{
    bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query);
    void WeaponHit(HumanTask human, in WeaponHit hit);
    void ExplosionHit(HumanTask human, in ExplosionHit hit);

    /// <summary>
    /// This has an empty default body, so implementers only need the three hit methods.
    /// </summary>
    void SendEvent(HumanTask human, in HumanAiEvent aiEvent) { }
}
/// <summary>
/// The female, RPG and pistol soldiers differ only in the class passed to the base constructor.
/// </summary>
public sealed class HumanSoldierFemaleTask : HumanSoldierTask
{
    public HumanSoldierFemaleTask()
        : base(HumanSoldierClass.FemaleSoldier)
    {
    }
}

public sealed class HumanSoldierRpgTask : HumanSoldierTask
{
    public HumanSoldierRpgTask()
        : base(HumanSoldierClass.RpgSoldier)
    {
    }
}

public sealed class HumanSoldierPistolTask : HumanSoldierTask
{
    public HumanSoldierPistolTask()
        : base(HumanSoldierClass.PistolSoldier)
    {
    }
}
