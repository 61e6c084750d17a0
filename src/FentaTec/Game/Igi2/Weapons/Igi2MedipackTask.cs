/*
 * Stores the twelve ordered script parameters of a Medipack weapon task as typed properties, and
 * moves them between a script argument stream and name-based get and set calls.
 * BindScriptParameters fills the properties by reading the stream in a fixed order. The static
 * GeneratedScriptParameters list mirrors that order, name for name and type for type.
 * TryGetScriptValue and TrySetScriptValue switch on the same parameter names and pass any other
 * name to the base class. AmmoInfo turns the AmmoType integer into ammo information through the
 * weapon tables.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Ordered script parameters for <c>Medipack</c> in <c>weapon.igc</c> (IGI2).
/// </summary>
public sealed class Igi2MedipackTask : Igi2Task, IIgi2FireTypeAmmo
{
    /// <summary>Type name used in IGC <c>QTask</c> type columns.</summary>
    public const string TypeName = "Medipack";

    /// <summary>
    /// Resolves the <see cref="Igi2FireTypeAmmo"/> for this fire type, using the single ammo object referenced by <see cref="AmmoType"/>.
    /// </summary>
    /// <param name="tables">IGC weapon tables used to look up the ammo object.</param>
    /// <returns>The resolved fire-type ammo information.</returns>
    public Igi2FireTypeAmmo AmmoInfo(Igi2WeaponTables tables)
    {
        // Rejects a null table with ArgumentNullException before any lookup, so the Ammo call
        // below always has a table to work on.
        ArgumentNullException.ThrowIfNull(tables);
        // The raw AmmoType integer goes to the table lookup unchanged, with no range check here.
        // Whatever that lookup returns is wrapped by OneRound.
        return Igi2FireTypeAmmo.OneRound(tables.Ammo(AmmoType));
    }

    /// <summary>Script parameter <c>Factor of human max damage to add for each round</c> (<see cref="ScriptParamType.Real32"/>).</summary>
    [ScriptParam(ScriptParamType.Real32, "Factor of human max damage to add for each round")]
    public float FactorOfHumanMaxDamageToAddForEachRound { get; set; }

    /// <summary>Script parameter <c>Rounds Per minute</c> (<see cref="ScriptParamType.Int32"/>).</summary>
    [ScriptParam(ScriptParamType.Int32, "Rounds Per minute")]
    public int RoundsPerMinute { get; set; }

    /// <summary>Script parameter <c>AmmoType</c> (<see cref="ScriptParamType.Int32"/>).</summary>
    [ScriptParam(ScriptParamType.Int32, "AmmoType")]
    public int AmmoType { get; set; }

    /// <summary>Script parameter <c>1st Fire Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>1st Fire Hold Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Hold Anim")]
    public string FirstFireHoldAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>1st Fire Release Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Release Anim")]
    public string FirstFireReleaseAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>3rd Fire Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>3rd Fire Hold Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "3rd Fire Hold Anim")]
    public string ThirdFireHoldAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>3rd Fire Release Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "3rd Fire Release Anim")]
    public string ThirdFireReleaseAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Fire Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Fire Sound")]
    public string FireSound { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Hold Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Hold Sound")]
    public string HoldSound { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Release Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Release Sound")]
    public string ReleaseSound { get; set; } = string.Empty;

    /// <inheritdoc/>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Checks for null before the first read, so a missing reader fails at once instead of
        // after some properties have already been overwritten.
        ArgumentNullException.ThrowIfNull(reader);

        // The reads must follow the stream layout exactly: one Real32, then two Int32 values, then
        // nine strings. Swapping two reads would put later values into the wrong properties, even
        // where the types still line up.
        FactorOfHumanMaxDamageToAddForEachRound = reader.ReadReal32();
        RoundsPerMinute = reader.ReadInt32();
        AmmoType = reader.ReadInt32();
        // ReadString serves every VarString parameter. The nine strings come in this order: the
        // three 1st Fire anims, the three 3rd Fire anims, then the three sounds.
        FirstFireAnim = reader.ReadString();
        FirstFireHoldAnim = reader.ReadString();
        FirstFireReleaseAnim = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        ThirdFireHoldAnim = reader.ReadString();
        ThirdFireReleaseAnim = reader.ReadString();
        FireSound = reader.ReadString();
        HoldSound = reader.ReadString();
        ReleaseSound = reader.ReadString();
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // A C# switch on a string compares names exactly, including case and spaces. For example,
        // "Rounds Per Minute" with a capital M matches no case here and falls through to the base
        // class.
        switch (name)
        {
            // Numbers come back boxed, as float or int, and strings come back as the stored
            // reference.
            case "Factor of human max damage to add for each round":
                value = FactorOfHumanMaxDamageToAddForEachRound;
                return true;
            case "Rounds Per minute":
                value = RoundsPerMinute;
                return true;
            case "AmmoType":
                value = AmmoType;
                return true;
            case "1st Fire Anim":
                value = FirstFireAnim;
                return true;
            case "1st Fire Hold Anim":
                value = FirstFireHoldAnim;
                return true;
            case "1st Fire Release Anim":
                value = FirstFireReleaseAnim;
                return true;
            case "3rd Fire Anim":
                value = ThirdFireAnim;
                return true;
            case "3rd Fire Hold Anim":
                value = ThirdFireHoldAnim;
                return true;
            case "3rd Fire Release Anim":
                value = ThirdFireReleaseAnim;
                return true;
            case "Fire Sound":
                value = FireSound;
                return true;
            case "Hold Sound":
                value = HoldSound;
                return true;
            case "Release Sound":
                value = ReleaseSound;
                return true;
            default:
                // The base class decides both the return value and the out value for every name
                // not listed above.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each case accepts a value only if its runtime type is exactly the property's type. Null,
        // a boxed double or a boxed int given for a float parameter returns false and leaves the
        // property unchanged.
        switch (name)
        {
            case "Factor of human max damage to add for each round":
                // For example, 0.5f is stored and returns true, but 0.5 (a double) or 1 (an int)
                // returns false.
                if (value is float fFactorOfHumanMaxDamageToAddForEachRound)
                {
                    FactorOfHumanMaxDamageToAddForEachRound = fFactorOfHumanMaxDamageToAddForEachRound;
                    return true;
                }

                return false;
            case "Rounds Per minute":
                if (value is int iRoundsPerMinute)
                {
                    RoundsPerMinute = iRoundsPerMinute;
                    return true;
                }

                return false;
            case "AmmoType":
                if (value is int iAmmoType)
                {
                    AmmoType = iAmmoType;
                    return true;
                }

                return false;
            case "1st Fire Anim":
                // Null fails the string pattern, so this path can never set a string parameter to
                // null.
                if (value is string s1stFireAnim)
                {
                    FirstFireAnim = s1stFireAnim;
                    return true;
                }

                return false;
            case "1st Fire Hold Anim":
                if (value is string s1stFireHoldAnim)
                {
                    FirstFireHoldAnim = s1stFireHoldAnim;
                    return true;
                }

                return false;
            case "1st Fire Release Anim":
                if (value is string s1stFireReleaseAnim)
                {
                    FirstFireReleaseAnim = s1stFireReleaseAnim;
                    return true;
                }

                return false;
            case "3rd Fire Anim":
                if (value is string s3rdFireAnim)
                {
                    ThirdFireAnim = s3rdFireAnim;
                    return true;
                }

                return false;
            case "3rd Fire Hold Anim":
                if (value is string s3rdFireHoldAnim)
                {
                    ThirdFireHoldAnim = s3rdFireHoldAnim;
                    return true;
                }

                return false;
            case "3rd Fire Release Anim":
                if (value is string s3rdFireReleaseAnim)
                {
                    ThirdFireReleaseAnim = s3rdFireReleaseAnim;
                    return true;
                }

                return false;
            case "Fire Sound":
                if (value is string sFireSound)
                {
                    FireSound = sFireSound;
                    return true;
                }

                return false;
            case "Hold Sound":
                if (value is string sHoldSound)
                {
                    HoldSound = sHoldSound;
                    return true;
                }

                return false;
            case "Release Sound":
                if (value is string sReleaseSound)
                {
                    ReleaseSound = sReleaseSound;
                    return true;
                }

                return false;
            default:
                // Names not listed above are left to the base implementation to accept or reject.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Lists the parameters in the same order, and with the same ScriptParamType, as the attributes
    /// declare them and BindScriptParameters reads them. Adding or moving a parameter means
    /// changing the attribute, this list, the reads and both switches together. The field is
    /// static, so every instance returns the same array through ScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Factor of human max damage to add for each round", ScriptParamType.Real32),
        new("Rounds Per minute", ScriptParamType.Int32),
        new("AmmoType", ScriptParamType.Int32),
        new("1st Fire Anim", ScriptParamType.VarString),
        new("1st Fire Hold Anim", ScriptParamType.VarString),
        new("1st Fire Release Anim", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("3rd Fire Hold Anim", ScriptParamType.VarString),
        new("3rd Fire Release Anim", ScriptParamType.VarString),
        new("Fire Sound", ScriptParamType.VarString),
        new("Hold Sound", ScriptParamType.VarString),
        new("Release Sound", ScriptParamType.VarString)
    ];
}
