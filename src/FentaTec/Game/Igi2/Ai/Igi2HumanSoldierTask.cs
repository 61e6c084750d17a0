/*
 * Represents a soldier placed in a level. The editor fields are read positionally into properties,
 * while the live Igi2HumanSoldier in Body carries the runtime state. Weapon collisions, hits,
 * explosions and AI events are forwarded to Body. Hits fall back to StandIn when Body cannot take
 * them. The script variables isDead, eTeam and nSpotted read through Body, and eTeam falls back to
 * the Team field. Run only schedules the body's delayed run with the level. Saved state is the
 * soldier's own state followed by four fixed placeholder values.
 */
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Retail HumanSoldier task: public properties expose the same editor fields captured by
/// the original task parser, and <see cref="Body"/> owns the runtime soldier state.
/// </summary>
public sealed class Igi2HumanSoldierTask : Igi2Task, IIgi2PlacedTask, IWeaponCollisionTarget, IWeaponHitTarget, IExplosionHitTarget, IHumanAiEventTarget, IHostedHuman, ISavedState
{
    public const string TypeName = "HumanSoldier";

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Angle, "Gamma")]
    public float Gamma { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Team")]
    public int Team { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Weapon")]
    public string WeaponScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Int32, "Bone Heirachy")]
    public int BoneHierarchy { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Stand Animation")]
    public int StandAnimation { get; set; }

    /// <summary>
    /// The order must match BindScriptParameters: Position, Gamma, Model, Team, Weapon, Bone
    /// Heirachy, Stand Animation.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
[
        new("Position", ScriptParamType.Real64x3),
        new("Gamma", ScriptParamType.Angle),
        new("Model", ScriptParamType.VarString),
        new("Team", ScriptParamType.Int32),
        new("Weapon", ScriptParamType.VarString),
        new("Bone Heirachy", ScriptParamType.Int32),
        new("Stand Animation", ScriptParamType.Int32)
    ];
    /// <summary>
    /// Reports no collision when there is no Body.
    /// </summary>
    public bool EvaluateWeaponCollision(in WeaponCollisionQuery query)
        => Body?.EvaluateWeaponCollision(in query) ?? false;

    /// <summary>
    /// Body wins when it implements IWeaponHitTarget; StandIn is used when Body is null or lacks
    /// the interface, and the hit is dropped if neither applies.
    /// </summary>
    public void WeaponHit(in WeaponHit hit)
        => (Body as IWeaponHitTarget ?? StandIn as IWeaponHitTarget)?.WeaponHit(in hit);

    public void ExplosionHit(in ExplosionHit hit)
        => (Body as IExplosionHitTarget ?? StandIn as IExplosionHitTarget)?.ExplosionHit(in hit);

    /// <summary>
    /// Events reach only a Mind of type Igi2HumanAi; FromShared may yield several events or none,
    /// and each is delivered in order.
    /// </summary>
    public void SendEvent(in HumanAiEvent aiEvent)
    {
        if (Body?.Mind is not Igi2HumanAi igi2Mind)
            return;

        foreach (var igi2Event in Igi2AiEvent.FromShared(in aiEvent))
            igi2Mind.Receive(in igi2Event);
    }
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // Writes go through SetDeadLatch; without a Body, reads give 0 and writes are ignored.
        variables.BindInt(this, "isDead",
            () => Body is { IsDead: true } ? 1 : 0,
            value => Body?.SetDeadLatch(value != 0),
            size: 1);

        // A write updates both the Team field and Body, so the field stays a valid fallback if
        // Body is later cleared.
        variables.BindInt(this, "eTeam",
            () => Body?.Team ?? Team,
            value =>
            {
                Team = value;
                if (Body is not null)
                    Body.Team = value;
            },
            size: 4);

        // Reads give 0 without a Body, and writes are ignored in that case.
        variables.BindInt(this, "nSpotted",
            () => Body?.TimesSpotted ?? 0,
            value =>
            {
                if (Body is not null)
                    Body.TimesSpotted = value;
            },
            size: 4);
    }public Igi2HumanSoldier? Body { get; set; }
    public GameTitle? Driver { get; set; }
    public IAiHuman? StandIn { get; set; }
    /// <summary>
    /// Scans the children on every access and returns the first HumanAI task, or null when there is
    /// none.
    /// </summary>
    public Igi2HumanAiTask? Ai => Children.OfType<Igi2HumanAiTask>().FirstOrDefault();
    /// <summary>
    /// The first four keys are property names, and the rest are script labels, so "WeaponScript" is
    /// not found. An unknown name yields null and false.
    /// </summary>
    public bool TryGetValue(string name, out object? value)
    {
        value = name switch
        {
            nameof(Position) => Position,
            nameof(Gamma) => Gamma,
            nameof(Model) => Model,
            nameof(Team) => Team,
            "Weapon" => WeaponScript,
            "Bone Heirachy" => BoneHierarchy,
            "Stand Animation" => StandAnimation,
            _ => null
        };
        return value is not null;
    }

    /// <summary>
    /// Nothing runs immediately: body.RunDelayed is handed to level.Delay, and a task with no Body
    /// schedules nothing.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        var body = Body;
        if (body is not null)
            level.Delay(body.RunDelayed);
    }

    /// <summary>
    /// The soldier state is followed by three zero ints and a false bool. When Body is null, only
    /// those four values are written.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Body?.WriteSoldierState(writer);
        writer.Int(0);
        writer.Int(0);
        writer.Int(0);
        writer.Bool(false);
    }

    /// <summary>
    /// Reads and discards the same four trailing values, keeping the stream aligned with
    /// WriteState.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Body?.ReadSoldierState(reader);
        reader.Int();
        reader.Int();
        reader.Int();
        reader.Bool();
    }
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Type 24 in the retail parser consumes three Real64 components.  Do not reinterpret it
        // as a single float Gamma value.
        Position = reader.ReadReal64x3();
        // Gamma is declared with the Angle type but is read as a single Real32.
        Gamma = reader.ReadReal32();
        Model = reader.ReadString();
        Team = reader.ReadInt32();
        WeaponScript = reader.ReadString();
        BoneHierarchy = reader.ReadInt32();
        StandAnimation = reader.ReadInt32();
    }

    /// <summary>
    /// Uses the same keys as TryGetValue, but unknown names are passed to the base task instead of
    /// failing.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case nameof(Position): value = Position; return true;
            case nameof(Gamma): value = Gamma; return true;
            case nameof(Model): value = Model; return true;
            case nameof(Team): value = Team; return true;
            case "Weapon": value = WeaponScript; return true;
            case "Bone Heirachy": value = BoneHierarchy; return true;
            case "Stand Animation": value = StandAnimation; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Each value must match its type exactly; for example, Gamma needs a boxed float, so a
            // double returns false and nothing changes.
            case nameof(Position) when value is Vector3d typedValue: Position = typedValue; return true;
            case nameof(Position): return false;
            case nameof(Gamma) when value is float typedValue: Gamma = typedValue; return true;
            case nameof(Gamma): return false;
            case nameof(Model) when value is string typedValue: Model = typedValue; return true;
            case nameof(Model): return false;
            case nameof(Team) when value is int typedValue: Team = typedValue; return true;
            case nameof(Team): return false;
            case "Weapon" when value is string typedValue: WeaponScript = typedValue; return true;
            case "Weapon": return false;
            case "Bone Heirachy" when value is int typedValue: BoneHierarchy = typedValue; return true;
            case "Bone Heirachy": return false;
            case "Stand Animation" when value is int typedValue: StandAnimation = typedValue; return true;
            case "Stand Animation": return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Maps the hosted-human id to this task's own Id.
    /// </summary>
    int IHostedHuman.Id => Id;
}
