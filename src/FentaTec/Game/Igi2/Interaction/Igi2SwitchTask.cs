using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>An interactive switch / button (<c>IChaSwitch</c>): an Active script gates it, Initial on
/// sets its starting state, a model slot (ON / PressedON / OFF / PressedOFF / Destroyed) tracks the
/// model shown, destructable takes a weapon hit into Destroyed, and a press toggles it once and plays
/// its sound. A press comes from the aim check against Find-Across 3072 or from <see cref="Press"/>,
/// and holds until more than <see cref="PressTicks"/> ticks have passed since the last one.</summary>
public sealed class Igi2SwitchTask : Igi2Task, ISavedState, IIgi2Pressable, IIgi2Activatable, IIgi2PlacedTask, IWeaponHitTarget
{
    public const string TypeName = "Switch";
    public const double FindAcross = 3072;
    public const int PressTicks = 3;

    /// <summary>The sound slot's unset value in IGI-2 scripts; it resolves to the defaults instead:
    /// 360_14_1 / 360_15_1 are the switches (switch_1), everything else the buttons (button_1).</summary>
    public const string UndefinedSound = "$!undefined!$";

    // The BMS Active expression: true forever when empty, else reevaluated (and the truncated int
    // exported as the isActive int) each tick.
    private LevelExpression _active;
    private Igi2LevelFlowTask _flow;
    private byte _isOn;
    private byte _isLastOn;

    private byte _isPressed;
    private byte _isLastPressed;
    private byte _isDestroyed;
    private byte _isLastDestroyed;
    private byte _isActive = 1;
    private int _lastPressedTick;
    private int _clientId;
    private bool _started;

    /// <summary>The switch's state across a checkpoint: both ON bits, the destroyed bits, the press
    /// edge, the last-press tick, and the Active result.</summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Bool(_isOn != 0);
        writer.Bool(_isLastOn != 0);
        writer.Bool(_isDestroyed != 0);
        writer.Bool(_isLastDestroyed != 0);
        writer.Bool(_isPressed != 0);
        writer.Bool(_isLastPressed != 0);
        writer.Int(_lastPressedTick);
        writer.Bool(_isActive != 0);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match WriteState field by field, or a checkpoint restores values
        // into the wrong bits.
        _isOn = reader.Bool() ? (byte)1 : (byte)0;
        _isLastOn = reader.Bool() ? (byte)1 : (byte)0;
        _isDestroyed = reader.Bool() ? (byte)1 : (byte)0;
        _isLastDestroyed = reader.Bool() ? (byte)1 : (byte)0;
        _isPressed = reader.Bool() ? (byte)1 : (byte)0;
        _isLastPressed = reader.Bool() ? (byte)1 : (byte)0;
        _lastPressedTick = reader.Int();
        _isActive = reader.Bool() ? (byte)1 : (byte)0;
        ModelSlot = SlotFor(IsOn, IsPressed, IsDestroyed);
    }

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.LevelExpression, "Active")]
    public string ActiveScript { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Initial on")]
    public bool InitialOn { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Sound")]
    public string Sound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "On model")]
    public string OnModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "On pressed model")]
    public string OnPressedModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Off model")]
    public string OffModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Off pressed model")]
    public string OffPressedModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Destroyed model")]
    public string DestroyedModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Bool8, "Destructable")]
    public bool Destructable { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Click to select sprite")]
    public string ActionSprite { get; set; } = string.Empty;

    /// <summary>The tick of the last press (the baseline the press hold is measured from).</summary>
    public int LastPressedTick => _lastPressedTick;

    public bool IsActive => _isActive != 0;

    public bool IsOn => _isOn != 0;

    public bool IsPressed => _isPressed != 0;

    public bool IsDestroyed => _isDestroyed != 0;

    public int ModelSlot { get; private set; }

    /// <summary>The model the current slot shows: the Destroyed model once destroyed, else the
    /// On / PressedON / Off / PressedOFF combination.</summary>
    public string Model => ModelSlot switch
    {
        0 => OnModel,
        1 => OnPressedModel,
        2 => OffModel,
        3 => OffPressedModel,
        _ => DestroyedModel,
    };

    /// <summary>Adopt the level's shared MEF's loader for Model's bound probes, like the other
    /// models-bound tasks.</summary>
    [LevelService]
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>The level's sound hub, plugged in when the level has sound; a press that toggles the
    /// switch plays its sound through it at the switch's position.</summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>The placed position — the centre the bound probes (aim + the AI cast) test; the
    /// radius is the current model's marker bound, or 1 without one.</summary>
    public Vector3d Centre => Position;

    /// <summary>
    /// The radius falls back to 1 when there is no loader, the model is not found, or the model has
    /// no marker bound.
    /// </summary>
    public float Radius => Models?.Invoke(Model)?.NativeMarkerBound ?? 1f;

    public Igi2ActivateKind Kind => Igi2ActivateKind.Switch;

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Start(level);
        level.RunChildren(this);
        if (!_active.IsEmpty)
        {
            // The expression result is truncated to an int and stored in a byte, and any nonzero
            // byte counts as active. An empty Active script leaves the flag at its initial 1.
            _isActive = (byte)LevelExpression.Truncate(level.Evaluate(_active));
        }

        bool wasOn = IsOn;
        // The previous pressed state comes from _isLastPressed, not from the current flag. Press
        // may have raised the flag between ticks, and the toggle below relies on seeing that rise.
        bool wasPressed = _isLastPressed != 0;
        bool wasDestroyed = IsDestroyed;
        // The last ON and destroyed bits are copied before this tick changes anything. Scripts
        // that read isLastOn or isLastDestroyed therefore see the value from the previous tick.
        _isLastDestroyed = _isDestroyed;
        _isLastOn = _isOn;

        // A press holds until more than PressTicks ticks have passed since the last one landed.
        if ((_flow?.Tick ?? 0) > _lastPressedTick + PressTicks)
        {
            _isPressed = 0;
        }

        // The switch toggles once, on the tick the press flag rises.
        if (IsPressed && _isLastPressed == 0)
        {
            _isOn = _isOn == 0 ? (byte)1 : (byte)0;
            Sounds?.New(Sound, Position, null);
        }

        // The slot is recomputed only when one of the three states changes. A slot set through
        // OnParsed or a restored checkpoint stays put until the next change.
        if (IsOn != wasOn || IsPressed != wasPressed || IsDestroyed != wasDestroyed)
        {
            ModelSlot = SlotFor(IsOn, IsPressed, IsDestroyed);
        }

        // This must stay the last step. Until here _isLastPressed still holds the previous tick's
        // value, and the edge test above compares against it. Updating it any earlier would hide
        // the rising edge, so the toggle would never fire.
        _isLastPressed = _isPressed;
    }

    /// <summary>Invoked whenever a press lands on the switch.</summary>
    public Action? Pressed { get; set; }

    /// <summary>Mark the switch pressed at the current tick; the toggle follows on the next Run.</summary>
    public void Press(int clientId)
    {
        _isPressed = 1;
        // The hold is measured from this tick. The toggle itself happens in the next Run, when the
        // flag is seen rising.
        _lastPressedTick = _flow?.Tick ?? 0;
        _clientId = clientId;
        Pressed?.Invoke();
    }

    public void WeaponHit(in WeaponHit hit)
    {
        // A hit on a switch that is not destructable is ignored. Nothing in this class clears the
        // destroyed bit except a checkpoint restore or a script write.
        if (Destructable)
        {
            _isDestroyed = 1;
        }
    }

    /// <summary>The aim check: unless destroyed or inactive, the offset from the switch's pivot to
    /// the view position, taken against the switch's frame, gives the along and across components;
    /// a positive along with across within 3072 resolves to this switch.</summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A destroyed or inactive switch never resolves, so the aim check cannot offer it for a
        // press.
        if (IsDestroyed || !IsActive)
        {
            return;
        }

        float[] frame = Frame();
        // The pivot is the model's vertex 0 placed through the switch's frame and position. With
        // no model loaded, the result depends on how Igi2MagicVertex handles a null model.
        Vector3d pivot = Igi2MagicVertex.Position(Models?.Invoke(Model), 0, frame, Position);
        // The subtractions and dot products use X87Single arithmetic, so the along and across
        // values carry that type's single-precision rounding.
        X87Single deltaX = (X87Single)context.ViewPosition.X - (X87Single)pivot.X;
        X87Single deltaY = (X87Single)context.ViewPosition.Y - (X87Single)pivot.Y;
        X87Single deltaZ = (X87Single)context.ViewPosition.Z - (X87Single)pivot.Z;
        // across projects the view offset onto frame elements 0, 3 and 6, and along projects it
        // onto elements 1, 4 and 7. The test only needs along to be positive and the absolute
        // across to be under FindAcross.
        X87Single across = (X87Single)frame[6] * deltaZ + (X87Single)frame[3] * deltaY +
                           (X87Single)frame[0] * deltaX;
        X87Single along = (X87Single)frame[7] * deltaZ + (X87Single)frame[4] * deltaY +
                          (X87Single)frame[1] * deltaX;
        if (along.Value > 0 && Math.Abs(across.Value) < FindAcross)
        {
            context.Resolve(pivot, this);
        }
    }

    public bool TryGetValue(string name, out object? value)
    {
        value = name switch
        {
            "Position" => Position,
            "Orientation" => Orientation,
            "Active" => ActiveScript,
            "Initial on" => InitialOn,
            "Sound" => Sound,
            "On model" => OnModel,
            "On pressed model" => OnPressedModel,
            "Off model" => OffModel,
            "Off pressed model" => OffPressedModel,
            "Destroyed model" => DestroyedModel,
            "Destructable" => Destructable,
            "Click to select sprite" => ActionSprite,
            _ => null,
        };
        // A name that is not listed gives null, so it reports false and never falls through to the
        // base class, unlike TryGetScriptValue.
        return value != null;
    }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Script writes are cast to byte, so values outside 0–255 wrap around. The single-byte
        // checkpoint width holds only that byte; nClientID keeps the full int with four bytes.
        variables.BindInt(this, "isActive", () => _isActive, value => _isActive = (byte)value, 1);
        variables.BindInt(this, "isOn", () => _isOn, value => _isOn = (byte)value, 1);
        variables.BindInt(this, "isLastOn", () => _isLastOn, value => _isLastOn = (byte)value, 1);
        variables.BindInt(this, "isPressed", () => _isPressed, value => _isPressed = (byte)value, 1);
        variables.BindInt(this, "isLastPressed", () => _isLastPressed, value => _isLastPressed = (byte)value, 1);
        variables.BindInt(this, "isDestroyed", () => _isDestroyed, value => _isDestroyed = (byte)value, 1);
        variables.BindInt(this, "isLastDestroyed", () => _isLastDestroyed, value => _isLastDestroyed = (byte)value, 1);
        variables.BindInt(this, "nClientID", () => _clientId, value => _clientId = value, 4);
    }

    protected override void OnParsed()
    {
        // The last ON bit starts equal to the ON bit, so the first tick sees no change. The
        // starting slot is 0 when on and 2 when off, that is, the unpressed models.
        _isOn = InitialOn ? (byte)1 : (byte)0;
        _isLastOn = _isOn;
        ModelSlot = IsOn ? 0 : 2;

        // An undefined sound falls back to the defaults: switch_1 for the two switch models,
        // button_1 for everything else.
        if (Sound.StartsWith(UndefinedSound[..4], StringComparison.Ordinal))
        {
            // The default is chosen from OnModel alone. The other model slots play no part in it.
            Sound = OnModel is "360_14_1" or "360_15_1" ? "switch_1" : "button_1";
        }
    }

    /// <summary>
    /// Destroyed always wins and gives 4. Otherwise the mapping is: on and released 0, on and
    /// pressed 1, off and released 2, off and pressed 3. These match the cases in Model.
    /// </summary>
    private static int SlotFor(bool on, bool pressed, bool destroyed) => destroyed
        ? 4
        : !on ? pressed ? 3 : 2 : pressed ? 1 : 0;

    private void Start(Igi2LevelRun level)
    {
        // Start runs once per task. It builds the Active expression and captures the level flow,
        // and later ticks reuse both.
        if (_started)
        {
            return;
        }

        _active = Igi2LevelExpressions.Create(ActiveScript, Name, level.Natives);
        _flow = level.LevelFlow;
        _started = true;
    }

    private float[] Frame() => EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);

    /// <summary>Adopt the level's shared MEF's loader for Model's bound probes, and its sound hub.</summary>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Func<string, MefModel?>>(out Func<string, MefModel?>? models))
        {
            Models = models;
        }

        if (services.TryGet<Igi2Sounds>(out Igi2Sounds? sounds))
        {
            Sounds = sounds;
        }
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order follows the order of GeneratedScriptParameters, and the two lists must
        // change together.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        ActiveScript = reader.ReadString();
        InitialOn = reader.ReadBool8();
        Sound = reader.ReadString();
        OnModel = reader.ReadString();
        OnPressedModel = reader.ReadString();
        OffModel = reader.ReadString();
        OffPressedModel = reader.ReadString();
        DestroyedModel = reader.ReadString();
        Destructable = reader.ReadBool8();
        ActionSprite = reader.ReadString();
    }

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
            case "Active":
                value = ActiveScript;
                return true;
            case "Initial on":
                value = InitialOn;
                return true;
            case "Sound":
                value = Sound;
                return true;
            case "On model":
                value = OnModel;
                return true;
            case "On pressed model":
                value = OnPressedModel;
                return true;
            case "Off model":
                value = OffModel;
                return true;
            case "Off pressed model":
                value = OffPressedModel;
                return true;
            case "Destroyed model":
                value = DestroyedModel;
                return true;
            case "Destructable":
                value = Destructable;
                return true;
            case "Click to select sprite":
                value = ActionSprite;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            // A value of the wrong type is rejected with false and leaves the property unchanged.
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }

                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }

                return false;
            case "Active":
                if (value is string activeScript)
                {
                    ActiveScript = activeScript;
                    return true;
                }

                return false;
            case "Initial on":
                if (value is bool initialOn)
                {
                    InitialOn = initialOn;
                    return true;
                }

                return false;
            case "Sound":
                if (value is string sound)
                {
                    Sound = sound;
                    return true;
                }

                return false;
            case "On model":
                if (value is string onModel)
                {
                    OnModel = onModel;
                    return true;
                }

                return false;
            case "On pressed model":
                if (value is string onPressedModel)
                {
                    OnPressedModel = onPressedModel;
                    return true;
                }

                return false;
            case "Off model":
                if (value is string offModel)
                {
                    OffModel = offModel;
                    return true;
                }

                return false;
            case "Off pressed model":
                if (value is string offPressedModel)
                {
                    OffPressedModel = offPressedModel;
                    return true;
                }

                return false;
            case "Destroyed model":
                if (value is string destroyedModel)
                {
                    DestroyedModel = destroyedModel;
                    return true;
                }

                return false;
            case "Destructable":
                if (value is bool destructable)
                {
                    Destructable = destructable;
                    return true;
                }

                return false;
            case "Click to select sprite":
                if (value is string actionSprite)
                {
                    ActionSprite = actionSprite;
                    return true;
                }

                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly IReadOnlyList<TaskParameter> GeneratedScriptParameters = [new("Position", ScriptParamType.Real64x3), new("Orientation", ScriptParamType.Real32x3), new("Active", ScriptParamType.LevelExpression), new("Initial on", ScriptParamType.Bool8), new("Sound", ScriptParamType.VarString), new("On model", ScriptParamType.VarString), new("On pressed model", ScriptParamType.VarString), new("Off model", ScriptParamType.VarString), new("Off pressed model", ScriptParamType.VarString), new("Destroyed model", ScriptParamType.VarString), new("Destructable", ScriptParamType.Bool8), new("Click to select sprite", ScriptParamType.VarString),];

    void IWeaponHitTarget.WeaponHit(in WeaponHit hit)
    {
        WeaponHit(in hit);
    }

}
