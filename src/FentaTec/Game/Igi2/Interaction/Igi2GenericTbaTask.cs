/*
 * Runs a placed device that can be operated and that can be blown up or switched to a destroyed
 * state. An Igi2Explosive built in the constructor holds the model, frame and exploded flag, while
 * this class keeps the in-use, active and finished flags. Run is called each level tick: it
 * applies a finish latched by Finish, drives the explosive or forces it exploded, recomputes the
 * active flag from the Active expression, and expires the in-use flag a few ticks after the last
 * Activate. EvaluateActivate offers an activation point only while the device is active, and
 * Activate and Finish feed back into the next Run. Script parameters are read in one fixed order,
 * exposed by name for get and set, saved through WriteState and ReadState, and exported as script
 * variables.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// GenericTBA — a placed activatable device that can also explode. A single task
/// composes an <see cref="Igi2Explosive"/>, which swaps the intact <see cref="Model"/>
/// for the <see cref="DestroyedModel"/> on explosion, with an operate switch that the
/// player can activate while the <see cref="ActiveScript"/> expression allows it.
/// </summary>
public sealed class Igi2GenericTbaTask : Igi2Task, ISavedState, IIgi2PlacedTask, IIgi2ExplosiveParameters,
    IIgi2WeaponHitTarget, IWeaponHitTarget, IIgi2ExplodingTask, IIgi2Destructible, IIgi2ExplosionTarget,
    IExplosionHitTarget, IIgi2TimedAction, IIgi2WorkedActivatable, IIgi2Activatable
{
    public const string TypeName = "GenericTBA";
    /// <summary>Magic-vertex index used as the activation point.</summary>
    public const int ActivateVertex = 1;
    /// <summary>Half-width of the activation area.</summary>
    public const double ActivateHalfWidth = 3072d;
    /// <summary>How many ticks the in-use flag survives after the last activation.</summary>
    public const int InUseTicks = 2;

    /// <summary>
    /// Byte flags (0 or 1) rather than bool so OnExportVars can bind them as one-byte integer
    /// script variables; the Is properties treat any non-zero value as true.
    /// </summary>
    private byte _isInUse;
    /// <summary>
    /// Copy of _isInUse taken at the end of each Run while the in-use window is open, so it lags
    /// one tick behind; cleared together with _isInUse when the window expires.
    /// </summary>
    private byte _isLastInUse;
    /// <summary>
    /// Flow tick of the latest Activate; 0 when no flow task has been cached yet.
    /// </summary>
    private int _lastInUseTick;
    /// <summary>
    /// Latch set by Finish and consumed by the next Run; WriteState does not write it.
    /// </summary>
    private bool _isSetFinished;
    private byte _isFinished;
    /// <summary>
    /// One-tick pulse: set by Run when it applies the latch and cleared at the start of the
    /// following Run.
    /// </summary>
    private byte _isFinishedThisTick;
    /// <summary>
    /// Tick at which the finish was applied, exposed as FinishedTick.
    /// </summary>
    private int _finishedThisTickTick;
    /// <summary>
    /// Only cleared by Finish and otherwise read or written through the nClientID script variable;
    /// not part of saved state.
    /// </summary>
    private int _clientId;

    /// <summary>
    /// Writes the explosive's state first, then seven fields in a fixed order that ReadState must
    /// mirror exactly, so a new field has to be added to both methods. The finish latch, client id,
    /// cached expression and cached flow are not written.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Explosive.WriteState(writer);
        writer.Bool(_isInUse != 0);
        writer.Bool(_isLastInUse != 0);
        writer.Int(_lastInUseTick);
        writer.Bool(_isActive != 0);
        writer.Bool(_isFinished != 0);
        writer.Bool(_isFinishedThisTick != 0);
        writer.Int(_finishedThisTickTick);
    }

    /// <summary>
    /// Reads back in WriteState's order, turning each bool into a 0 or 1 flag.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Explosive.ReadState(reader);
        _isInUse = reader.Bool() ? (byte)1 : (byte)0;
        _isLastInUse = reader.Bool() ? (byte)1 : (byte)0;
        _lastInUseTick = reader.Int();
        _isActive = reader.Bool() ? (byte)1 : (byte)0;
        _isFinished = reader.Bool() ? (byte)1 : (byte)0;
        _isFinishedThisTick = reader.Bool() ? (byte)1 : (byte)0;
        _finishedThisTickTick = reader.Int();
    }

    /// <summary>
    /// Starts at 1, so a device with an empty Active expression stays active until it is destroyed;
    /// once exploded, Run sets it to 0 every tick.
    /// </summary>
    byte _isActive = 1;

    /// <summary>The intact 3D model.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>The destroyed 3D model.</summary>
    [ScriptParam(ScriptParamType.VarString, "Destroyed model")]
    public string DestroyedModel { get; set; } = string.Empty;

    /// <summary>Damage scale.</summary>
    [ScriptParam(ScriptParamType.Real32, "Damage scale")]
    public float DamageScale { get; set; } = 1f;

    /// <summary>Explosion radius.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion radius")]
    public float ExplosionRadius { get; set; } = 0.5f;

    /// <summary>Explosion falloff radius.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion falloff radius")]
    public float ExplosionFalloffRadius { get; set; } = 0.5f;

    /// <summary>Explosion damage scale.</summary>
    [ScriptParam(ScriptParamType.Real32, "Explosion damage scale")]
    public float ExplosionDamageScale { get; set; } = 1f;

    /// <summary>Number of explosion fragments.</summary>
    [ScriptParam(ScriptParamType.Int32, "Explosion fragments")]
    public int ExplosionFragments { get; set; } = 5;

    /// <summary>Explosion expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Explosion expression")]
    public string ExplosionScript { get; set; } = string.Empty;

    /// <summary>Explosion sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Explosion sound")]
    public string ExplosionSound { get; set; } = string.Empty;

    /// <summary>Activate Offset X.</summary>
    [ScriptParam(ScriptParamType.Angle, "Activate Offset X")]
    public double ActivateOffsetX { get; set; }

    /// <summary>Activate Offset Y.</summary>
    [ScriptParam(ScriptParamType.Angle, "Activate Offset Y")]
    public double ActivateOffsetY { get; set; }

    /// <summary>Activate Offset Z.</summary>
    [ScriptParam(ScriptParamType.Angle, "Activate Offset Z")]
    public double ActivateOffsetZ { get; set; }

    /// <summary>Expression that decides whether the device can currently be activated.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Active")]
    public string ActiveScript { get; set; } = string.Empty;

    /// <summary>Activate animation clip.</summary>
    [ScriptParam(ScriptParamType.VarString, "Activate Anim")]
    public string ActivateAnimation { get; set; } = string.Empty;

    /// <summary>Activate time in seconds.</summary>
    [ScriptParam(ScriptParamType.Real32, "Activate Time (s)")]
    public float ActivateTime { get; set; } = 4f;

    /// <summary>The sprite selected for the device's face.</summary>
    [ScriptParam(ScriptParamType.VarString, "Click to select sprite")]
    public string Sprite { get; set; } = string.Empty;

    /// <summary>Activate sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Activate Sound")]
    public string ActivateSound { get; set; } = "tba_codepad";

    /// <summary>
    /// The shared explosive state machine that swaps the intact model for the destroyed one.
    /// </summary>
    public Igi2Explosive Explosive { get; }

    /// <summary>
    /// Passes this task as both arguments to the explosive, which Run, the hit handlers, state
    /// saving and variable export then delegate to.
    /// </summary>
    public Igi2GenericTbaTask() => Explosive = new Igi2Explosive(this, this);

    // Authored position; the script-facing centre and the magic-vertex fallback.
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Explosion delay")]
    public float ExplosionDelay { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Explosion fireballs")]
    public int ExplosionFireballs { get; set; }

    /// <summary>False for devices that switch to the destroyed state once finished instead of running the explosive.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Explodable")]
    public bool IsExplodable { get; set; }

    /// <summary>True while somebody is operating the device.</summary>
    public bool IsInUse => _isInUse != 0;

    /// <summary>True while the device can currently be interacted with.</summary>
    public bool IsActive => _isActive != 0;

    /// <summary>True once its action cycle has finished.</summary>
    public bool IsFinished => _isFinished != 0;

    /// <summary>
    /// True for only one Run after a finish is applied; FinishedTick keeps the tick it happened on.
    /// </summary>
    public bool IsFinishedThisTick => _isFinishedThisTick != 0;
    public int FinishedTick => _finishedThisTickTick;

    /// <summary>
    /// Destroyed means the explosive has exploded, which also happens for non-explodable devices
    /// once they finish.
    /// </summary>
    public bool IsDestroyed => Explosive.IsExploded;

    /// <summary>
    /// The centre is the authored position; the radius falls back to 1 when no model bound is known.
    /// </summary>
    public Vector3d Centre => Position;
    /// <summary>
    /// Looks up the current model through the explosive's optional Models delegate; if the delegate
    /// is missing or returns null, the radius is 1.
    /// </summary>
    public float Radius => Explosive.Models?.Invoke(Explosive.Model)?.NativeMarkerBound ?? 1f;

    public Igi2ActivateKind Kind => Igi2ActivateKind.GenericTba;

    /// <summary>
    /// Vertex 1 of the current model, placed with the explosive's frame; Position is passed as the
    /// fallback point.
    /// </summary>
    public Vector3d MagicVertex => Igi2MagicVertex.Position(Explosive.Models?.Invoke(Explosive.Model), ActivateVertex, Explosive.Frame, Position);
    public IReadOnlyList<float> CurrentOrientation => Explosive.Frame;

    /// <summary>
    /// The steps below run in a fixed order because later ones read flags set by earlier ones.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Cached so Activate, which is given no level, can stamp the current tick.
        _flow = level.LevelFlow;
        // Ends the previous tick's finish pulse before a new finish can set it again, so a finish
        // seen on one tick reads false on the next.
        if (_isFinishedThisTick != 0)
        {
            _isFinishedThisTick = 0;
        }

        // Applies a Finish latched since the last Run. Example: Finish is called between runs and
        // the flow's tick is 41 at the next Run; that Run sets finished, raises the pulse and
        // records 41 as FinishedTick.
        if (_isSetFinished)
        {
            _isFinished = 1;
            _isFinishedThisTick = 1;
            _isSetFinished = false;
            _finishedThisTickTick = _flow?.Tick ?? 0;
        }

        // Explodable devices run their children and let the explosive drive its own state each
        // tick.
        if (IsExplodable)
        {
            level.RunChildren(this);
            Explosive.Run(level);
        }
        else if (!Explosive.IsExploded && _isFinished != 0)
        {
            // Non-explodable devices skip the explosion and switch straight to the exploded state
            // once finished; their children run only on that tick, because this branch is skipped
            // once IsExploded is true.
            Explosive.SetExploded();
            level.RunChildren(this);
        }

        // Destruction overrides the Active expression and leaves the device inactive from then on.
        if (Explosive.IsExploded)
        {
            _isActive = 0;
        }
        else
        {
            // Built from ActiveScript on the first Run that reaches here and then cached; a later
            // change to ActiveScript does not rebuild it.
            _activeExpression ??= Igi2LevelExpressions.Create(ActiveScript, Name, level.Natives);
            if (!_activeExpression.IsEmpty)
            {
                // The evaluated result is truncated and cast to a byte flag; any non-zero value
                // makes the device active.
                _isActive = (byte)LevelExpression.Truncate(level.Evaluate(_activeExpression));
            }
        }

        // In-use expires after InUseTicks. Example: Activate on tick 10 stamps 10; runs on ticks
        // 10 to 12 keep the flag because 12 is not greater than 12, and the run on tick 13 clears
        // both flags. Without a flow the tick reads 0.
        if ((_flow?.Tick ?? 0) > _lastInUseTick + InUseTicks)
        {
            _isInUse = 0;
            _isLastInUse = 0;
        }
        else
        {
            _isLastInUse = _isInUse;
        }

    }

    /// <summary>
    /// Built lazily in Run and never reset, ReadState included.
    /// </summary>
    private LevelExpression? _activeExpression;

    /// <summary>
    /// Offers the activation point from the front: the magic vertex shifted by the
    /// activate offset, rotated into the device's own frame.
    /// </summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // An inactive device, whether destroyed or with a false Active expression, offers nothing.
        if (_isActive == 0)
        {
            return;
        }

        var frame = Explosive.Frame;
        Vector3d native = MagicVertex;
        // Offsets are multiplied by 4096 before rotation; for example, an X offset of 0.5 becomes
        // lx = 2048.
        const double scale = 4096d;
        var lx = (X87Single)ActivateOffsetX * (X87Single)scale;
        var ly = (X87Single)ActivateOffsetY * (X87Single)scale;
        var lz = (X87Single)ActivateOffsetZ * (X87Single)scale;
        // The frame is read as nine entries of a 3x3 matrix, and each output is one row dotted
        // with (lx, ly, lz). The z term is added first, and the sums run in X87Single arithmetic,
        // so reordering the terms can change the rounding. With an identity frame and offset (0.5,
        // 0, 0), h is (2048, 0, 0).
        var h0 = (X87Single)frame[2] * lz + (X87Single)frame[0] * lx + (X87Single)frame[1] * ly;
        var h1 = (X87Single)frame[5] * lz + (X87Single)frame[3] * lx + (X87Single)frame[4] * ly;
        var h2 = (X87Single)frame[8] * lz + (X87Single)frame[6] * lx + (X87Single)frame[7] * ly;
        // The rotated offset is added to the magic vertex in the same arithmetic and then widened
        // back to a Vector3d.
        var altVertex = new Vector3d(
            ((X87Single)native.X + h0).Value,
            ((X87Single)native.Y + h1).Value,
            ((X87Single)native.Z + h2).Value);
        // Offers the shifted point with the device frame and the fixed half-width of 3072, passing
        // this device along with it.
        context.OfferFromFront(altVertex, frame, ActivateHalfWidth, this);
    }

    /// <summary>
    /// Level flow cached by Run; null until the first Run, and tick reads fall back to 0 while it
    /// is null.
    /// </summary>
    private Igi2LevelFlowTask? _flow;

    /// <summary>
    /// activateTime is not used; each call only refreshes the in-use window that Run later expires.
    /// </summary>
    public void Activate(int activateTime)
    {
        _isInUse = 1;
        _lastInUseTick = _flow?.Tick ?? 0;
    }

    public void Finish()
    {
        // Latched; Run applies it on the next tick.
        _isSetFinished = true;
        // Clears the client id exported as nClientID at the same moment the finish is latched.
        _clientId = 0;
    }

    /// <summary>
    /// Both hit kinds go straight to the explosive; only the weapon hit also passes this task.
    /// </summary>
    public void WeaponHit(in Igi2WeaponHit hit) => Explosive.WeaponHit(hit, this);

    public void ExplosionHit(in Igi2ExplosionHit hit) => Explosive.ExplosionHit(hit);

    /// <summary>
    /// Answers only the four placement and model names; any other name returns false without
    /// consulting the base class, unlike TryGetScriptValue. A null Model or DestroyedModel also
    /// returns false.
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

    /// <summary>
    /// Explosive variables are exported first, then this task's flags; the last argument matches
    /// each field's width, 1 for the byte flags and 4 for the int client id.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        Explosive.ExportVars(variables);
        variables.BindInt(this, "isInUse", () => _isInUse, v => _isInUse = (byte)v, 1);
        variables.BindInt(this, "isLastInUse", () => _isLastInUse, v => _isLastInUse = (byte)v, 1);
        variables.BindInt(this, "isActive", () => _isActive, v => _isActive = (byte)v, 1);
        variables.BindInt(this, "isFinished", () => _isFinished, v => _isFinished = (byte)v, 1);
        variables.BindInt(this, "isFinishedThisTick", () => _isFinishedThisTick, v => _isFinishedThisTick = (byte)v, 1);
        variables.BindInt(this, "nClientID", () => _clientId, v => _clientId = v, 4);
    }

    /// <summary>
    /// Resets the explosive, passing null, once parsing has finished.
    /// </summary>
    protected override void OnParsed() => Explosive.Reset(null);

    /// <summary>
    /// Parameter table shared by all instances; its order matches the read order in
    /// BindScriptParameters.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters { get; } = GeneratedScriptParameters;
    /// <summary>
    /// Reads the arguments strictly in table order; the reader carries no names, so inserting or
    /// swapping a read shifts every later value.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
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
        ActivateOffsetX = reader.ReadReal64();
        ActivateOffsetY = reader.ReadReal64();
        ActivateOffsetZ = reader.ReadReal64();
        IsExplodable = reader.ReadBool8();
        ActiveScript = reader.ReadString();
        ActivateAnimation = reader.ReadString();
        ActivateTime = reader.ReadReal32();
        Sprite = reader.ReadString();
        ActivateSound = reader.ReadString();
    }

    /// <summary>
    /// Looks up by script parameter label. Value-typed properties box to non-null values, so those
    /// names always return true; a null string property, or any unknown name, falls back to the
    /// base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
        => (value = name switch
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
            "Activate Offset X" => ActivateOffsetX,
            "Activate Offset Y" => ActivateOffsetY,
            "Activate Offset Z" => ActivateOffsetZ,
            "Explodable" => IsExplodable,
            "Active" => ActiveScript,
            "Activate Anim" => ActivateAnimation,
            "Activate Time (s)" => ActivateTime,
            "Click to select sprite" => Sprite,
            "Activate Sound" => ActivateSound,
            _ => null,
        }) is not null || base.TryGetScriptValue(name, out value);
    /// <summary>
    /// Accepts a value only when its runtime type is exactly the property's type, with no
    /// conversion. For example, an int 3 for "Damage scale" returns false and leaves the property
    /// unchanged. Unknown names go to the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is Vector3d positionVector) { Position = positionVector; return true; }
                return false;
            case "Orientation":
                if (value is Vector3f orientationVector) { Orientation = orientationVector; return true; }
                return false;
            case "Model":
                if (value is string modelText) { Model = modelText; return true; }
                return false;
            case "Destroyed model":
                if (value is string destroyedModelText) { DestroyedModel = destroyedModelText; return true; }
                return false;
            case "Damage scale":
                if (value is float damageScaleValue) { DamageScale = damageScaleValue; return true; }
                return false;
            case "Explosion radius":
                if (value is float explosionRadiusValue) { ExplosionRadius = explosionRadiusValue; return true; }
                return false;
            case "Explosion falloff radius":
                if (value is float explosionFalloffRadiusValue) { ExplosionFalloffRadius = explosionFalloffRadiusValue; return true; }
                return false;
            case "Explosion damage scale":
                if (value is float explosionDamageScaleValue) { ExplosionDamageScale = explosionDamageScaleValue; return true; }
                return false;
            case "Explosion delay":
                if (value is float explosionDelayValue) { ExplosionDelay = explosionDelayValue; return true; }
                return false;
            case "Explosion fragments":
                if (value is int explosionFragmentsValue) { ExplosionFragments = explosionFragmentsValue; return true; }
                return false;
            case "Explosion fireballs":
                if (value is int explosionFireballsValue) { ExplosionFireballs = explosionFireballsValue; return true; }
                return false;
            case "Explosion expression":
                if (value is string explosionScriptText) { ExplosionScript = explosionScriptText; return true; }
                return false;
            case "Explosion sound":
                if (value is string explosionSoundText) { ExplosionSound = explosionSoundText; return true; }
                return false;
            case "Activate Offset X":
                if (value is double activateOffsetXValue) { ActivateOffsetX = activateOffsetXValue; return true; }
                return false;
            case "Activate Offset Y":
                if (value is double activateOffsetYValue) { ActivateOffsetY = activateOffsetYValue; return true; }
                return false;
            case "Activate Offset Z":
                if (value is double activateOffsetZValue) { ActivateOffsetZ = activateOffsetZValue; return true; }
                return false;
            case "Explodable":
                if (value is bool explodableValue) { IsExplodable = explodableValue; return true; }
                return false;
            case "Active":
                if (value is string activeScriptText) { ActiveScript = activeScriptText; return true; }
                return false;
            case "Activate Anim":
                if (value is string activateAnimationText) { ActivateAnimation = activateAnimationText; return true; }
                return false;
            case "Activate Time (s)":
                if (value is float activateTimeValue) { ActivateTime = activateTimeValue; return true; }
                return false;
            case "Click to select sprite":
                if (value is string spriteText) { Sprite = spriteText; return true; }
                return false;
            case "Activate Sound":
                if (value is string activateSoundText) { ActivateSound = activateSoundText; return true; }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Names and types are listed in the same order that BindScriptParameters reads them, so the
    /// two must change together.
    /// </summary>
    static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x3),
        new("Model", ScriptParamType.VarString),
        new("Destroyed model", ScriptParamType.VarString),
        new("Damage scale", ScriptParamType.Real32),
        new("Explosion radius", ScriptParamType.Real32),
        new("Explosion falloff radius", ScriptParamType.Real32),
        new("Explosion damage scale", ScriptParamType.Real32),
        new("Explosion delay", ScriptParamType.Real32),
        new("Explosion fragments", ScriptParamType.Int32),
        new("Explosion fireballs", ScriptParamType.Int32),
        new("Explosion expression", ScriptParamType.LevelExpression),
        new("Explosion sound", ScriptParamType.VarString),
        new("Activate Offset X", ScriptParamType.Angle),
        new("Activate Offset Y", ScriptParamType.Angle),
        new("Activate Offset Z", ScriptParamType.Angle),
        new("Explodable", ScriptParamType.Bool8),
        new("Active", ScriptParamType.LevelExpression),
        new("Activate Anim", ScriptParamType.VarString),
        new("Activate Time (s)", ScriptParamType.Real32),
        new("Click to select sprite", ScriptParamType.VarString),
        new("Activate Sound", ScriptParamType.VarString),
    };
    /// <summary>
    /// Explicit interface members forward to the public methods and the base Id, so calls through
    /// any of these interfaces reach the same explosive.
    /// </summary>
    void IIgi2WeaponHitTarget.WeaponHit(in Igi2WeaponHit hit) => WeaponHit(in hit);
    int IIgi2Destructible.Id => Id;
    void IIgi2ExplosionTarget.ExplosionHit(in Igi2ExplosionHit hit) => ExplosionHit(in hit);
}
