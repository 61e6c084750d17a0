/*
 * Holds the tunable values of a human player configuration task as forty-six script parameters:
 * ten movement, peek and damage-scale reals, two sets of seventeen body-part damage multipliers,
 * and two variable-length strings. Values arrive either in bulk through BindScriptParameters,
 * which pulls them from a ScriptArgumentReader in a fixed sequence, or one at a time through
 * TrySetScriptValue, keyed by a display name. TryGetScriptValue reads them back by the same names.
 * GeneratedScriptParameters lists those names with their types in the same sequence the reader
 * consumes them. DamageMultipliers and DamageMultipliersMultiplayer copy each multiplier set into
 * a fresh array with one shared body-part order.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// Every parameter is a plain auto-property with a public setter, so code outside the reader and
/// the name-keyed setter can also change values directly, and nothing in this class checks ranges
/// on such writes.
/// </summary>
public sealed class HumanPlayerConfigItemTask : Igi2Task
{
    /// <summary>
    /// Type identifier string for this task kind; as a compile-time constant its value is copied
    /// into every assembly that references it, so changing it needs those assemblies rebuilt.
    /// </summary>
    public const string TypeName = "HumanPlayerConfigItem";

    /// <summary>
    /// Floats declared without an initializer hold 0 until BindScriptParameters or
    /// TrySetScriptValue assigns them; nothing here clamps or validates, so a negative or NaN real
    /// read from a script is stored as given.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Movement speed scale")]
    public float MovementSpeedScale { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Forward jump speed (km/h)")]
    public float ForwardJumpSpeed { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Upward jump speed (km/h)")]
    public float UpwardJumpSpeed { get; set; }

    [ScriptParam(ScriptParamType.Real32, "In air control speed (km/h)")]
    public float InAirControlSpeed { get; set; }

    /// <summary>
    /// The 15 initializer only survives on an instance that is never bound: BindScriptParameters
    /// overwrites it with the fifth real it reads, so a script that supplies 0 leaves 0 here, not
    /// 15.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Throwing base velocity (km/h)")]
    public float ThrowingBaseVelocity { get; set; } = 15f;

    /// <summary>
    /// The metre and second units exist only in the parameter labels; no code in this class
    /// converts or checks them.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Peek length right/left (m)")]
    public float PeekLengthSideways { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Peek length up from crouch (m)")]
    public float PeekLengthUp { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time to reach peek length (s)")]
    public float PeekTime { get; set; }

    /// <summary>
    /// Max damage scale and electric fence damage scale are the last two scalar reals, read ninth
    /// and tenth, just before the first body-part multiplier.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Max damage scale")]
    public float MaxDamageScale { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Electric fence damage scale")]
    public float ElectricFenceDamageScale { get; set; }

    /// <summary>
    /// Seventeen single-player multipliers, one per body part, declared in the order
    /// DamageMultipliers packs them and BindScriptParameters reads them: right foot to right upper
    /// arm, then the same six left-side parts, then upper body, chest, back, groin and head.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Right foot damage multiplier SINGLEPLAYER")] public float RightFootDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right lower leg damage multiplier SINGLEPLAYER")] public float RightLowerLegDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right upper leg damage multiplier SINGLEPLAYER")] public float RightUpperLegDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right hand damage multiplier SINGLEPLAYER")] public float RightHandDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right lower arm damage multiplier SINGLEPLAYER")] public float RightLowerArmDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right upper arm damage multiplier SINGLEPLAYER")] public float RightUpperArmDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left foot damage multiplier SINGLEPLAYER")] public float LeftFootDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left lower leg damage multiplier SINGLEPLAYER")] public float LeftLowerLegDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left upper leg damage multiplier SINGLEPLAYER")] public float LeftUpperLegDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left hand damage multiplier SINGLEPLAYER")] public float LeftHandDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left lower arm damage multiplier SINGLEPLAYER")] public float LeftLowerArmDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left upper arm damage multiplier SINGLEPLAYER")] public float LeftUpperArmDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Upperbody damage multiplier SINGLEPLAYER")] public float UpperBodyDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Chest damage multiplier SINGLEPLAYER")] public float ChestDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Back damage multiplier SINGLEPLAYER")] public float BackDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Groin damage multiplier SINGLEPLAYER")] public float GroinDamageMultiplier { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Head damage multiplier SINGLEPLAYER")] public float HeadDamageMultiplier { get; set; }

    /// <summary>
    /// The multiplayer set repeats the seventeen body parts in the identical order, so index i in
    /// the arrays from DamageMultipliers and DamageMultipliersMultiplayer names the same part;
    /// reordering one set without the other breaks that pairing.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Right foot damage multiplier MULTIPLAYER")] public float RightFootDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right lower leg damage multiplier MULTIPLAYER")] public float RightLowerLegDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right upper leg damage multiplier MULTIPLAYER")] public float RightUpperLegDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right hand damage multiplier MULTIPLAYER")] public float RightHandDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right lower arm damage multiplier MULTIPLAYER")] public float RightLowerArmDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Right upper arm damage multiplier MULTIPLAYER")] public float RightUpperArmDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left foot damage multiplier MULTIPLAYER")] public float LeftFootDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left lower leg damage multiplier MULTIPLAYER")] public float LeftLowerLegDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left upper leg damage multiplier MULTIPLAYER")] public float LeftUpperLegDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left hand damage multiplier MULTIPLAYER")] public float LeftHandDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left lower arm damage multiplier MULTIPLAYER")] public float LeftLowerArmDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Left upper arm damage multiplier MULTIPLAYER")] public float LeftUpperArmDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Upperbody damage multiplier MULTIPLAYER")] public float UpperBodyDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Chest damage multiplier MULTIPLAYER")] public float ChestDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Back damage multiplier MULTIPLAYER")] public float BackDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Groin damage multiplier MULTIPLAYER")] public float GroinDamageMultiplierMultiplayer { get; set; }
    [ScriptParam(ScriptParamType.Real32, "Head damage multiplier MULTIPLAYER")] public float HeadDamageMultiplierMultiplayer { get; set; }

    /// <summary>
    /// Builds a new 17-element array from the current property values on every call, so writing
    /// into the returned array leaves the properties untouched and later property changes do not
    /// show in an array already handed out. Index 0 is the right foot, 6 the left foot, 12 the
    /// upper body and 16 the head; after HeadDamageMultiplier is set to 2.5f, a fresh call returns
    /// 2.5 at index 16.
    /// </summary>
    public float[] DamageMultipliers() => new[]
    {
        RightFootDamageMultiplier, RightLowerLegDamageMultiplier, RightUpperLegDamageMultiplier, RightHandDamageMultiplier,
        RightLowerArmDamageMultiplier, RightUpperArmDamageMultiplier, LeftFootDamageMultiplier, LeftLowerLegDamageMultiplier,
        LeftUpperLegDamageMultiplier, LeftHandDamageMultiplier, LeftLowerArmDamageMultiplier, LeftUpperArmDamageMultiplier,
        UpperBodyDamageMultiplier, ChestDamageMultiplier, BackDamageMultiplier, GroinDamageMultiplier, HeadDamageMultiplier
    };

    /// <summary>
    /// Same layout and copy semantics as DamageMultipliers but drawn from the multiplayer
    /// properties; each call allocates a new array.
    /// </summary>
    public float[] DamageMultipliersMultiplayer() => new[]
    {
        RightFootDamageMultiplierMultiplayer, RightLowerLegDamageMultiplierMultiplayer, RightUpperLegDamageMultiplierMultiplayer, RightHandDamageMultiplierMultiplayer,
        RightLowerArmDamageMultiplierMultiplayer, RightUpperArmDamageMultiplierMultiplayer, LeftFootDamageMultiplierMultiplayer, LeftLowerLegDamageMultiplierMultiplayer,
        LeftUpperLegDamageMultiplierMultiplayer, LeftHandDamageMultiplierMultiplayer, LeftLowerArmDamageMultiplierMultiplayer, LeftUpperArmDamageMultiplierMultiplayer,
        UpperBodyDamageMultiplierMultiplayer, ChestDamageMultiplierMultiplayer, BackDamageMultiplierMultiplayer, GroinDamageMultiplierMultiplayer, HeadDamageMultiplierMultiplayer
    };

    /// <summary>
    /// The two strings are the final parameters and the only VarString ones; they start as
    /// string.Empty rather than null, and TrySetScriptValue cannot make them null because a null
    /// value fails its string pattern.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Define weapon cycle script")] public string WeaponCycleScript { get; set; } = string.Empty;
    [ScriptParam(ScriptParamType.VarString, "Define ammo limit script")] public string AmmoLimitScript { get; set; } = string.Empty;

    /// <summary>
    /// Returns the one static array shared by every instance, exposed to the base class as a
    /// read-only list whose order mirrors the read order in BindScriptParameters.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Fills every property from the reader in one pass: forty-four ReadReal32 calls followed by
    /// two ReadString calls. Each call takes the next value from the reader, so the sequence of
    /// assignments is the layout of the incoming data; inserting, removing or swapping a line
    /// shifts every later value into a neighbouring property.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Fails with ArgumentNullException before any property is touched, so a null reader leaves
        // the instance holding its previous values.
        ArgumentNullException.ThrowIfNull(reader);

        // The first ten reals are the scalar settings, in declaration order from movement speed
        // scale to electric fence damage scale. If any read throws partway through, the properties
        // already assigned keep their new values and the rest keep their old ones.
        MovementSpeedScale = reader.ReadReal32();
        ForwardJumpSpeed = reader.ReadReal32();
        UpwardJumpSpeed = reader.ReadReal32();
        InAirControlSpeed = reader.ReadReal32();
        // Fifth read; it replaces the 15 default of ThrowingBaseVelocity unconditionally.
        ThrowingBaseVelocity = reader.ReadReal32();
        PeekLengthSideways = reader.ReadReal32();
        PeekLengthUp = reader.ReadReal32();
        PeekTime = reader.ReadReal32();
        MaxDamageScale = reader.ReadReal32();
        ElectricFenceDamageScale = reader.ReadReal32();
        // Reals 11 through 27 are the single-player body-part multipliers, in the same order as
        // the DamageMultipliers array.
        RightFootDamageMultiplier = reader.ReadReal32();
        RightLowerLegDamageMultiplier = reader.ReadReal32();
        RightUpperLegDamageMultiplier = reader.ReadReal32();
        RightHandDamageMultiplier = reader.ReadReal32();
        RightLowerArmDamageMultiplier = reader.ReadReal32();
        RightUpperArmDamageMultiplier = reader.ReadReal32();
        LeftFootDamageMultiplier = reader.ReadReal32();
        LeftLowerLegDamageMultiplier = reader.ReadReal32();
        LeftUpperLegDamageMultiplier = reader.ReadReal32();
        LeftHandDamageMultiplier = reader.ReadReal32();
        LeftLowerArmDamageMultiplier = reader.ReadReal32();
        LeftUpperArmDamageMultiplier = reader.ReadReal32();
        UpperBodyDamageMultiplier = reader.ReadReal32();
        ChestDamageMultiplier = reader.ReadReal32();
        BackDamageMultiplier = reader.ReadReal32();
        GroinDamageMultiplier = reader.ReadReal32();
        HeadDamageMultiplier = reader.ReadReal32();
        // Reals 28 through 44 are the multiplayer multipliers, in the same body-part order as the
        // single-player block above.
        RightFootDamageMultiplierMultiplayer = reader.ReadReal32();
        RightLowerLegDamageMultiplierMultiplayer = reader.ReadReal32();
        RightUpperLegDamageMultiplierMultiplayer = reader.ReadReal32();
        RightHandDamageMultiplierMultiplayer = reader.ReadReal32();
        RightLowerArmDamageMultiplierMultiplayer = reader.ReadReal32();
        RightUpperArmDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftFootDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftLowerLegDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftUpperLegDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftHandDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftLowerArmDamageMultiplierMultiplayer = reader.ReadReal32();
        LeftUpperArmDamageMultiplierMultiplayer = reader.ReadReal32();
        UpperBodyDamageMultiplierMultiplayer = reader.ReadReal32();
        ChestDamageMultiplierMultiplayer = reader.ReadReal32();
        BackDamageMultiplierMultiplayer = reader.ReadReal32();
        GroinDamageMultiplierMultiplayer = reader.ReadReal32();
        HeadDamageMultiplierMultiplayer = reader.ReadReal32();
        // The two strings come last, after all forty-four reals, with the weapon cycle script read
        // before the ammo limit script.
        WeaponCycleScript = reader.ReadString();
        AmmoLimitScript = reader.ReadString();
    }

    /// <summary>
    /// Looks up a parameter by its exact display name and boxes the current property value into
    /// value: reals come back as boxed float and the two scripts as string. A C# string switch
    /// compares ordinally and case-sensitively, so a key spelled with a lowercase first letter
    /// matches no case and is passed to the base class. A null name likewise matches no case and
    /// reaches the base unchanged.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            // Keys here are the same strings used in the ScriptParam attributes and in
            // GeneratedScriptParameters. Each case returns true even when the stored value is 0 or
            // empty, since true only means the name was recognised.
            case "Movement speed scale": value = MovementSpeedScale; return true;
            case "Forward jump speed (km/h)": value = ForwardJumpSpeed; return true;
            case "Upward jump speed (km/h)": value = UpwardJumpSpeed; return true;
            case "In air control speed (km/h)": value = InAirControlSpeed; return true;
            case "Throwing base velocity (km/h)": value = ThrowingBaseVelocity; return true;
            case "Peek length right/left (m)": value = PeekLengthSideways; return true;
            case "Peek length up from crouch (m)": value = PeekLengthUp; return true;
            case "Time to reach peek length (s)": value = PeekTime; return true;
            case "Max damage scale": value = MaxDamageScale; return true;
            case "Electric fence damage scale": value = ElectricFenceDamageScale; return true;
            // The SINGLEPLAYER and MULTIPLAYER suffixes are part of the key, so each body part has
            // two distinct names that reach different properties.
            case "Right foot damage multiplier SINGLEPLAYER": value = RightFootDamageMultiplier; return true;
            case "Right lower leg damage multiplier SINGLEPLAYER": value = RightLowerLegDamageMultiplier; return true;
            case "Right upper leg damage multiplier SINGLEPLAYER": value = RightUpperLegDamageMultiplier; return true;
            case "Right hand damage multiplier SINGLEPLAYER": value = RightHandDamageMultiplier; return true;
            case "Right lower arm damage multiplier SINGLEPLAYER": value = RightLowerArmDamageMultiplier; return true;
            case "Right upper arm damage multiplier SINGLEPLAYER": value = RightUpperArmDamageMultiplier; return true;
            case "Left foot damage multiplier SINGLEPLAYER": value = LeftFootDamageMultiplier; return true;
            case "Left lower leg damage multiplier SINGLEPLAYER": value = LeftLowerLegDamageMultiplier; return true;
            case "Left upper leg damage multiplier SINGLEPLAYER": value = LeftUpperLegDamageMultiplier; return true;
            case "Left hand damage multiplier SINGLEPLAYER": value = LeftHandDamageMultiplier; return true;
            case "Left lower arm damage multiplier SINGLEPLAYER": value = LeftLowerArmDamageMultiplier; return true;
            case "Left upper arm damage multiplier SINGLEPLAYER": value = LeftUpperArmDamageMultiplier; return true;
            case "Upperbody damage multiplier SINGLEPLAYER": value = UpperBodyDamageMultiplier; return true;
            case "Chest damage multiplier SINGLEPLAYER": value = ChestDamageMultiplier; return true;
            case "Back damage multiplier SINGLEPLAYER": value = BackDamageMultiplier; return true;
            case "Groin damage multiplier SINGLEPLAYER": value = GroinDamageMultiplier; return true;
            case "Head damage multiplier SINGLEPLAYER": value = HeadDamageMultiplier; return true;
            case "Right foot damage multiplier MULTIPLAYER": value = RightFootDamageMultiplierMultiplayer; return true;
            case "Right lower leg damage multiplier MULTIPLAYER": value = RightLowerLegDamageMultiplierMultiplayer; return true;
            case "Right upper leg damage multiplier MULTIPLAYER": value = RightUpperLegDamageMultiplierMultiplayer; return true;
            case "Right hand damage multiplier MULTIPLAYER": value = RightHandDamageMultiplierMultiplayer; return true;
            case "Right lower arm damage multiplier MULTIPLAYER": value = RightLowerArmDamageMultiplierMultiplayer; return true;
            case "Right upper arm damage multiplier MULTIPLAYER": value = RightUpperArmDamageMultiplierMultiplayer; return true;
            case "Left foot damage multiplier MULTIPLAYER": value = LeftFootDamageMultiplierMultiplayer; return true;
            case "Left lower leg damage multiplier MULTIPLAYER": value = LeftLowerLegDamageMultiplierMultiplayer; return true;
            case "Left upper leg damage multiplier MULTIPLAYER": value = LeftUpperLegDamageMultiplierMultiplayer; return true;
            case "Left hand damage multiplier MULTIPLAYER": value = LeftHandDamageMultiplierMultiplayer; return true;
            case "Left lower arm damage multiplier MULTIPLAYER": value = LeftLowerArmDamageMultiplierMultiplayer; return true;
            case "Left upper arm damage multiplier MULTIPLAYER": value = LeftUpperArmDamageMultiplierMultiplayer; return true;
            case "Upperbody damage multiplier MULTIPLAYER": value = UpperBodyDamageMultiplierMultiplayer; return true;
            case "Chest damage multiplier MULTIPLAYER": value = ChestDamageMultiplierMultiplayer; return true;
            case "Back damage multiplier MULTIPLAYER": value = BackDamageMultiplierMultiplayer; return true;
            case "Groin damage multiplier MULTIPLAYER": value = GroinDamageMultiplierMultiplayer; return true;
            case "Head damage multiplier MULTIPLAYER": value = HeadDamageMultiplierMultiplayer; return true;
            // The stored string reference is handed out directly; strings are immutable, so a
            // caller cannot alter the property through it.
            case "Define weapon cycle script": value = WeaponCycleScript; return true;
            case "Define ammo limit script": value = AmmoLimitScript; return true;
            // Names this class does not handle are delegated, and the base decides both the
            // returned flag and what value holds.
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Sets one parameter by display name, but only when the boxed value has exactly the runtime
    /// type the property stores. A boxed double 1.5 or int 2 fails the float pattern, so the call
    /// returns false and the property keeps its old value; callers must box a float such as 1.5f. A
    /// null value fails every pattern, for the strings as well.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // A recognised name with a wrongly typed value returns false at once and never reaches
            // the base class. False from this method can therefore mean a known name with a bad
            // value or a name the base rejected. The pattern variables f0 to f43, s0 and s1 all
            // have distinct names because they share the scope of the whole switch block.
            case "Movement speed scale": if (value is float f0) { MovementSpeedScale = f0; return true; } return false;
            case "Forward jump speed (km/h)": if (value is float f1) { ForwardJumpSpeed = f1; return true; } return false;
            case "Upward jump speed (km/h)": if (value is float f2) { UpwardJumpSpeed = f2; return true; } return false;
            case "In air control speed (km/h)": if (value is float f3) { InAirControlSpeed = f3; return true; } return false;
            case "Throwing base velocity (km/h)": if (value is float f4) { ThrowingBaseVelocity = f4; return true; } return false;
            case "Peek length right/left (m)": if (value is float f5) { PeekLengthSideways = f5; return true; } return false;
            case "Peek length up from crouch (m)": if (value is float f6) { PeekLengthUp = f6; return true; } return false;
            case "Time to reach peek length (s)": if (value is float f7) { PeekTime = f7; return true; } return false;
            case "Max damage scale": if (value is float f8) { MaxDamageScale = f8; return true; } return false;
            case "Electric fence damage scale": if (value is float f9) { ElectricFenceDamageScale = f9; return true; } return false;
            // The single-player multiplier cases follow the same float-only rule as the scalar
            // settings above.
            case "Right foot damage multiplier SINGLEPLAYER": if (value is float f10) { RightFootDamageMultiplier = f10; return true; } return false;
            case "Right lower leg damage multiplier SINGLEPLAYER": if (value is float f11) { RightLowerLegDamageMultiplier = f11; return true; } return false;
            case "Right upper leg damage multiplier SINGLEPLAYER": if (value is float f12) { RightUpperLegDamageMultiplier = f12; return true; } return false;
            case "Right hand damage multiplier SINGLEPLAYER": if (value is float f13) { RightHandDamageMultiplier = f13; return true; } return false;
            case "Right lower arm damage multiplier SINGLEPLAYER": if (value is float f14) { RightLowerArmDamageMultiplier = f14; return true; } return false;
            case "Right upper arm damage multiplier SINGLEPLAYER": if (value is float f15) { RightUpperArmDamageMultiplier = f15; return true; } return false;
            case "Left foot damage multiplier SINGLEPLAYER": if (value is float f16) { LeftFootDamageMultiplier = f16; return true; } return false;
            case "Left lower leg damage multiplier SINGLEPLAYER": if (value is float f17) { LeftLowerLegDamageMultiplier = f17; return true; } return false;
            case "Left upper leg damage multiplier SINGLEPLAYER": if (value is float f18) { LeftUpperLegDamageMultiplier = f18; return true; } return false;
            case "Left hand damage multiplier SINGLEPLAYER": if (value is float f19) { LeftHandDamageMultiplier = f19; return true; } return false;
            case "Left lower arm damage multiplier SINGLEPLAYER": if (value is float f20) { LeftLowerArmDamageMultiplier = f20; return true; } return false;
            case "Left upper arm damage multiplier SINGLEPLAYER": if (value is float f21) { LeftUpperArmDamageMultiplier = f21; return true; } return false;
            case "Upperbody damage multiplier SINGLEPLAYER": if (value is float f22) { UpperBodyDamageMultiplier = f22; return true; } return false;
            case "Chest damage multiplier SINGLEPLAYER": if (value is float f23) { ChestDamageMultiplier = f23; return true; } return false;
            case "Back damage multiplier SINGLEPLAYER": if (value is float f24) { BackDamageMultiplier = f24; return true; } return false;
            case "Groin damage multiplier SINGLEPLAYER": if (value is float f25) { GroinDamageMultiplier = f25; return true; } return false;
            case "Head damage multiplier SINGLEPLAYER": if (value is float f26) { HeadDamageMultiplier = f26; return true; } return false;
            // The multiplayer cases mirror the single-player ones, each writing only its own
            // MULTIPLAYER property.
            case "Right foot damage multiplier MULTIPLAYER": if (value is float f27) { RightFootDamageMultiplierMultiplayer = f27; return true; } return false;
            case "Right lower leg damage multiplier MULTIPLAYER": if (value is float f28) { RightLowerLegDamageMultiplierMultiplayer = f28; return true; } return false;
            case "Right upper leg damage multiplier MULTIPLAYER": if (value is float f29) { RightUpperLegDamageMultiplierMultiplayer = f29; return true; } return false;
            case "Right hand damage multiplier MULTIPLAYER": if (value is float f30) { RightHandDamageMultiplierMultiplayer = f30; return true; } return false;
            case "Right lower arm damage multiplier MULTIPLAYER": if (value is float f31) { RightLowerArmDamageMultiplierMultiplayer = f31; return true; } return false;
            case "Right upper arm damage multiplier MULTIPLAYER": if (value is float f32) { RightUpperArmDamageMultiplierMultiplayer = f32; return true; } return false;
            case "Left foot damage multiplier MULTIPLAYER": if (value is float f33) { LeftFootDamageMultiplierMultiplayer = f33; return true; } return false;
            case "Left lower leg damage multiplier MULTIPLAYER": if (value is float f34) { LeftLowerLegDamageMultiplierMultiplayer = f34; return true; } return false;
            case "Left upper leg damage multiplier MULTIPLAYER": if (value is float f35) { LeftUpperLegDamageMultiplierMultiplayer = f35; return true; } return false;
            case "Left hand damage multiplier MULTIPLAYER": if (value is float f36) { LeftHandDamageMultiplierMultiplayer = f36; return true; } return false;
            case "Left lower arm damage multiplier MULTIPLAYER": if (value is float f37) { LeftLowerArmDamageMultiplierMultiplayer = f37; return true; } return false;
            case "Left upper arm damage multiplier MULTIPLAYER": if (value is float f38) { LeftUpperArmDamageMultiplierMultiplayer = f38; return true; } return false;
            case "Upperbody damage multiplier MULTIPLAYER": if (value is float f39) { UpperBodyDamageMultiplierMultiplayer = f39; return true; } return false;
            case "Chest damage multiplier MULTIPLAYER": if (value is float f40) { ChestDamageMultiplierMultiplayer = f40; return true; } return false;
            case "Back damage multiplier MULTIPLAYER": if (value is float f41) { BackDamageMultiplierMultiplayer = f41; return true; } return false;
            case "Groin damage multiplier MULTIPLAYER": if (value is float f42) { GroinDamageMultiplierMultiplayer = f42; return true; } return false;
            case "Head damage multiplier MULTIPLAYER": if (value is float f43) { HeadDamageMultiplierMultiplayer = f43; return true; } return false;
            // The string cases accept any non-null string, the empty string included.
            case "Define weapon cycle script": if (value is string s0) { WeaponCycleScript = s0; return true; } return false;
            case "Define ammo limit script": if (value is string s1) { AmmoLimitScript = s1; return true; } return false;
            // The base class's result for unknown names is returned as is.
            default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Built once per type and shared by all instances; each entry pairs a display name with its
    /// ScriptParamType, forty-four Real32 entries followed by two VarString ones. The sequence must
    /// match BindScriptParameters read for read. Every name must also match a case in both switch
    /// methods, or lookups for that listed parameter fall through to the base class.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new("Movement speed scale", ScriptParamType.Real32),
        new("Forward jump speed (km/h)", ScriptParamType.Real32),
        new("Upward jump speed (km/h)", ScriptParamType.Real32),
        new("In air control speed (km/h)", ScriptParamType.Real32),
        new("Throwing base velocity (km/h)", ScriptParamType.Real32),
        new("Peek length right/left (m)", ScriptParamType.Real32),
        new("Peek length up from crouch (m)", ScriptParamType.Real32),
        new("Time to reach peek length (s)", ScriptParamType.Real32),
        new("Max damage scale", ScriptParamType.Real32),
        new("Electric fence damage scale", ScriptParamType.Real32),
        new("Right foot damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right lower leg damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right upper leg damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right hand damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right lower arm damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right upper arm damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left foot damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left lower leg damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left upper leg damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left hand damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left lower arm damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Left upper arm damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Upperbody damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Chest damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Back damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Groin damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Head damage multiplier SINGLEPLAYER", ScriptParamType.Real32),
        new("Right foot damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Right lower leg damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Right upper leg damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Right hand damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Right lower arm damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Right upper arm damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left foot damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left lower leg damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left upper leg damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left hand damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left lower arm damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Left upper arm damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Upperbody damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Chest damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Back damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Groin damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Head damage multiplier MULTIPLAYER", ScriptParamType.Real32),
        new("Define weapon cycle script", ScriptParamType.VarString),
        new("Define ammo limit script", ScriptParamType.VarString)
    };
}
