/*
 * Exposes a breakable object's script parameters and hands all explosion behaviour to one
 * Igi2Explosive, which is built in the constructor with this object passed as both arguments. Run
 * runs child tasks first and then advances the explosive for the tick. Weapon hits, explosion
 * hits, script variable export, the reset after parsing and save state are all forwarded to that
 * same explosive. IsDestroyed reads its exploded flag. The remaining members map parameter names
 * to properties for reading, writing and binding from script arguments.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>A breakable level object: it swaps to a destroyed model and runs a blast when shot.</summary>
public class Igi2ExplodeObjectTask : Igi2Task, FentaTec.Game.Igi2.World.IIgi2PlacedTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IIgi2ExplodingTask, IIgi2Destructible, IIgi2ExplosionTarget, ISavedState
{
    public const string TypeName = "ExplodeObject";

    public Igi2ExplodeObjectTask()
    {
        // Explosive is get-only and set only here, so every forwarded call below reaches this one
        // instance.
        Explosive = new Igi2Explosive(this, this);
    }

    public Igi2Explosive Explosive { get; }

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Destroyed model")]
    public string DestroyedModel { get; set; } = string.Empty;
    /// <summary>
    /// These defaults hold only until BindScriptParameters runs, because it overwrites every
    /// parameter.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Damage scale")]
    public float DamageScale { get; set; } = 1f;
    [ScriptParam(ScriptParamType.Real32, "Explosion radius")]
    public float ExplosionRadius { get; set; } = 2f;
    [ScriptParam(ScriptParamType.Real32, "Explosion falloff radius")]
    public float ExplosionFalloffRadius { get; set; } = 1.5f;
    [ScriptParam(ScriptParamType.Real32, "Explosion damage scale")]
    public float ExplosionDamageScale { get; set; } = 1f;
    [ScriptParam(ScriptParamType.Real32, "Explosion delay")]
    public float ExplosionDelay { get; set; } = 1f;
    [ScriptParam(ScriptParamType.Int32, "Explosion fragments")]
    public int ExplosionFragments { get; set; } = 3;
    [ScriptParam(ScriptParamType.Int32, "Explosion fireballs")]
    public int ExplosionFireballs { get; set; } = 3;
    [ScriptParam(ScriptParamType.LevelExpression, "Explosion expression")]
    public string ExplosionScript { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Explosion sound")]
    public string ExplosionSound { get; set; } = string.Empty;

    /// <summary>
    /// Becomes true exactly when the explosive reports it has exploded; nothing in this class sets
    /// it.
    /// </summary>
    public bool IsDestroyed => Explosive.IsExploded;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Children run before the explosive advances, within the same tick.
        level.RunChildren(this);
        Explosive.Run(level);
    }

    /// <summary>
    /// Passes this object along with the hit, unlike ExplosionHit, which forwards the hit alone.
    /// </summary>
    public void WeaponHit(in Igi2WeaponHit hit) => Explosive.WeaponHit(hit, this);

    public void ExplosionHit(in Igi2ExplosionHit hit) => Explosive.ExplosionHit(hit);

    /// <summary>
    /// Returns false for unknown names, and also for any string parameter that has been set to
    /// null.
    /// </summary>
    public bool TryGetValue(string name, out object value)
    {
        value = name switch
        {
            "Position" => Position,
            "Orientation" => Orientation,
            "Model" => Model,
            "Destroyed model" => DestroyedModel,
            "Damage scale" => DamageScale,
            "Explosion radius" => ExplosionRadius,
            "Explosion falloff radius" => ExplosionFalloffRadius,
            "Explosion damage scale" => ExplosionDamageScale,
            "Explosion delay" => ExplosionDelay,
            "Explosion fragments" => ExplosionFragments,
            "Explosion fireballs" => ExplosionFireballs,
            "Explosion expression" => ExplosionScript,
            "Explosion sound" => ExplosionSound,
            _ => null
        };
        return value != null;
    }

    protected override void OnExportVars(FentaTec.Engine.Tasks.ScriptVarRegistry variables)
    {
        Explosive.ExportVars(variables);
    }

    protected override void OnParsed()
    {
        // Runs once the parameters are bound, passing null to the explosive's Reset.
        Explosive.Reset(null);
    }

    /// <summary>
    /// Saved state is only the explosive's, so position, orientation and models are not written
    /// here.
    /// </summary>
    public void WriteState(StateWriter writer) => Explosive.WriteState(writer);

    public void ReadState(StateReader reader) => Explosive.ReadState(reader);


    protected override IReadOnlyList<FentaTec.Engine.Tasks.TaskParameter> ScriptParameters => GeneratedScriptParameters;
    /// <summary>
    /// Listed in the same order BindScriptParameters reads them.
    /// </summary>
    private static readonly FentaTec.Engine.Tasks.TaskParameter[] GeneratedScriptParameters = new FentaTec.Engine.Tasks.TaskParameter[] { new FentaTec.Engine.Tasks.TaskParameter("Position", FentaTec.Engine.Tasks.ScriptParamType.Real64x3), new FentaTec.Engine.Tasks.TaskParameter("Orientation", FentaTec.Engine.Tasks.ScriptParamType.Real32x9), new FentaTec.Engine.Tasks.TaskParameter("Model", FentaTec.Engine.Tasks.ScriptParamType.VarString), new FentaTec.Engine.Tasks.TaskParameter("Destroyed model", FentaTec.Engine.Tasks.ScriptParamType.VarString), new FentaTec.Engine.Tasks.TaskParameter("Damage scale", FentaTec.Engine.Tasks.ScriptParamType.Real32), new FentaTec.Engine.Tasks.TaskParameter("Explosion radius", FentaTec.Engine.Tasks.ScriptParamType.Real32), new FentaTec.Engine.Tasks.TaskParameter("Explosion falloff radius", FentaTec.Engine.Tasks.ScriptParamType.Real32), new FentaTec.Engine.Tasks.TaskParameter("Explosion damage scale", FentaTec.Engine.Tasks.ScriptParamType.Real32), new FentaTec.Engine.Tasks.TaskParameter("Explosion delay", FentaTec.Engine.Tasks.ScriptParamType.Real32), new FentaTec.Engine.Tasks.TaskParameter("Explosion fragments", FentaTec.Engine.Tasks.ScriptParamType.Int32), new FentaTec.Engine.Tasks.TaskParameter("Explosion fireballs", FentaTec.Engine.Tasks.ScriptParamType.Int32), new FentaTec.Engine.Tasks.TaskParameter("Explosion expression", FentaTec.Engine.Tasks.ScriptParamType.LevelExpression), new FentaTec.Engine.Tasks.TaskParameter("Explosion sound", FentaTec.Engine.Tasks.ScriptParamType.VarString) };
    /// <summary>
    /// Reads values in a fixed order. Reading one out of order would shift every later value into
    /// the wrong property.
    /// </summary>
    protected override void BindScriptParameters(FentaTec.Engine.Tasks.ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        DestroyedModel = reader.ReadString();
        DamageScale = reader.ReadReal32();
        ExplosionRadius = reader.ReadReal32();
        ExplosionFalloffRadius = reader.ReadReal32();
        ExplosionDamageScale = reader.ReadReal32();
        ExplosionDelay = reader.ReadReal32();
        ExplosionFragments = reader.ReadInt32();
        ExplosionFireballs = reader.ReadInt32();
        ExplosionScript = reader.ReadString();
        ExplosionSound = reader.ReadString();
    }

    /// <summary>
    /// Known names return true even when the value is null.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Model": value = Model; return true;
            case "Destroyed model": value = DestroyedModel; return true;
            case "Damage scale": value = DamageScale; return true;
            case "Explosion radius": value = ExplosionRadius; return true;
            case "Explosion falloff radius": value = ExplosionFalloffRadius; return true;
            case "Explosion damage scale": value = ExplosionDamageScale; return true;
            case "Explosion delay": value = ExplosionDelay; return true;
            case "Explosion fragments": value = ExplosionFragments; return true;
            case "Explosion fireballs": value = ExplosionFireballs; return true;
            case "Explosion expression": value = ExplosionScript; return true;
            case "Explosion sound": value = ExplosionSound; return true;
        }
        return base.TryGetScriptValue(name, out value);
    }

    /// <summary>
    /// Type checks are exact: a boxed int 3 sent for "Explosion radius" fails the float test and
    /// returns false, and so does a boxed double. A known name with the wrong type never falls
    /// through to the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position": if (value is Vector3d t0) { Position = t0; return true; } return false;
            case "Orientation": if (value is Vector3f t1) { Orientation = t1; return true; } return false;
            case "Model": if (value is string t2) { Model = t2; return true; } return false;
            case "Destroyed model": if (value is string t3) { DestroyedModel = t3; return true; } return false;
            case "Damage scale": if (value is float t4) { DamageScale = t4; return true; } return false;
            case "Explosion radius": if (value is float t5) { ExplosionRadius = t5; return true; } return false;
            case "Explosion falloff radius": if (value is float t6) { ExplosionFalloffRadius = t6; return true; } return false;
            case "Explosion damage scale": if (value is float t7) { ExplosionDamageScale = t7; return true; } return false;
            case "Explosion delay": if (value is float t8) { ExplosionDelay = t8; return true; } return false;
            case "Explosion fragments": if (value is int t9) { ExplosionFragments = t9; return true; } return false;
            case "Explosion fireballs": if (value is int t10) { ExplosionFireballs = t10; return true; } return false;
            case "Explosion expression": if (value is string t11) { ExplosionScript = t11; return true; } return false;
            case "Explosion sound": if (value is string t12) { ExplosionSound = t12; return true; } return false;
        }
        return base.TrySetScriptValue(name, value);
    }
    /// <summary>
    /// Explicit interface members forward to the public methods, so both routes behave the same.
    /// </summary>
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);
    /// <summary>
    /// This Id is the key Igi2PlacementDestruction uses to find this object from a placement's
    /// level id.
    /// </summary>
    int IIgi2Destructible.Id => Id;
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);
}
