/*
 * Models a scripted level object that is both a hackable terminal and something that can be
 * destroyed by an explosion, handing its behaviour to two helpers created in the constructor. The
 * Igi2Explosive handles weapon and explosion hits, exploded state and the current orientation
 * frame. The Igi2Terminal handles running, activation checks, hacking and exported script
 * variables. Script parameters fill the properties, and OnParsed then resets the explosive. Save
 * data holds the explosive's state followed by the terminal's.
 */
namespace FentaTec.Game.Igi2.Interaction;

using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

public sealed partial class Igi2TerminalTask : Igi2Task, ISavedState, IIgi2PlacedTask, IIgi2ExplosiveParameters, IIgi2WeaponHitTarget, IWeaponHitTarget, IIgi2ExplodingTask, IIgi2Destructible, IIgi2ExplosionTarget, IExplosionHitTarget, IIgi2WorkedActivatable, IIgi2Activatable, IIgi2TerminalOwner
{
    public const string TypeName = "Terminal";

    /// <summary>
    /// Both helpers are built here and receive this task, so every forwarding member below relies
    /// on them being set for the task's whole life.
    /// </summary>
    public Igi2TerminalTask()
    {
        Explosive = new Igi2Explosive(this, this);
        Terminal = new Igi2Terminal(this);
    }

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Destroyed model")]
    public string DestroyedModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Damage scale")]
    public float DamageScale { get; set; } = 1.0f;

    [ScriptParam(ScriptParamType.Real32, "Explosion radius")]
    public float ExplosionRadius { get; set; } = 0.5f;

    [ScriptParam(ScriptParamType.Real32, "Explosion falloff radius")]
    public float ExplosionFalloffRadius { get; set; } = 0.5f;

    [ScriptParam(ScriptParamType.Real32, "Explosion damage scale")]
    public float ExplosionDamageScale { get; set; } = 1.0f;

    [ScriptParam(ScriptParamType.Real32, "Explosion delay")]
    public float ExplosionDelay { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Explosion fragments")]
    public int ExplosionFragments { get; set; } = 5;

    [ScriptParam(ScriptParamType.Int32, "Explosion fireballs")]
    public int ExplosionFireballs { get; set; } = 4;

    [ScriptParam(ScriptParamType.LevelExpression, "Explosion expression")]
    public string ExplosionScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Explosion sound")]
    public string ExplosionSound { get; set; } = "explo_02_m";

    [ScriptParam(ScriptParamType.LevelExpression, "Active")]
    public string ActiveScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Hack Time (s)")]
    public float HackTime { get; set; } = 4.0f;

    [ScriptParam(ScriptParamType.VarString, "Activate Sound")]
    public string ActivateSound { get; set; } = "tba_hackcomp";

    /// <summary>
    /// Destroyed status is not stored here; it is read from the explosive each time.
    /// </summary>
    public bool IsDestroyed => Explosive.IsExploded;

    public Vector3d Centre => Position;

    public float Radius => Terminal.Radius;

    public Igi2ActivateKind Kind => Igi2ActivateKind.Terminal;

    public float ActivateTime => HackTime;

    public Vector3d MagicVertex => Terminal.MagicVertex;

    /// <summary>
    /// Reports the explosive's frame rather than the scripted Orientation parameter.
    /// </summary>
    public IReadOnlyList<float> CurrentOrientation => Explosive.Frame;

    public Igi2Explosive Explosive { get; }

    public Igi2Terminal Terminal { get; }

    /// <summary>
    /// Exposes the base task Id through IIgi2Destructible by an explicit implementation.
    /// </summary>
    int IIgi2Destructible.Id => base.Id;

    public void WriteState(StateWriter writer)
    {
        // The explosive block must come before the terminal block, and ReadState has to use the
        // same order; changing it in only one method would misalign a loaded save.
        Explosive.WriteState(writer);
        Terminal.WriteState(writer);
    }

    public void ReadState(StateReader reader)
    {
        Explosive.ReadState(reader);
        Terminal.ReadState(reader);
    }

    public override void Run(Igi2LevelRun level) => Terminal.Run(level);

    public void EvaluateActivate(Igi2EvaluateActivate context) => Terminal.EvaluateActivate(context, this);

    public void Activate(int activateTime) => Terminal.Activate();

    public void Finish() => Terminal.Hacked(0);

    public void WeaponHit(in Igi2WeaponHit hit) => Explosive.WeaponHit(in hit, this);

    /// <summary>
    /// The explicit IIgi2WeaponHitTarget implementation makes the same call as the public method,
    /// passing this task to the explosive.
    /// </summary>
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => Explosive.WeaponHit(in hit, this);

    public void ExplosionHit(in Igi2ExplosionHit hit) => Explosive.ExplosionHit(in hit);

    /// <summary>
    /// Forwards to the public method, so any change there affects both interfaces.
    /// </summary>
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);

    /// <summary>
    /// Looks up four parameters by their script names and returns true when the result is not null.
    /// For example, "Position" is boxed from a struct and always gives true, an empty Model string
    /// also gives true, and an unknown name gives null and false.
    /// </summary>
    public bool TryGetValue(string name, out object? value)
        => (value = name switch
        {
            "Position" => Position,
            "Orientation" => Orientation,
            "Model" => Model,
            "Destroyed model" => DestroyedModel,
            _ => null
        }) is not null;

    protected override void OnExportVars(ScriptVarRegistry variables) => Terminal.ExportVars(variables, this);

    /// <summary>
    /// Runs once parameter parsing is complete.
    /// </summary>
    protected override void OnParsed() => Explosive.Reset(null);
}
