/*
 * Holds a human AI config item's 34 script parameters as typed properties with defaults, fills
 * them from a script argument stream, and exposes them by script name. GeneratedScriptParameters
 * gives each parameter's name and type in the same order BindScriptParameters reads them. That
 * table, the reads and the name strings in TryGetScriptValue and TrySetScriptValue must stay in
 * step. AI type and difficulty are stored as names and resolved on demand through
 * AiScriptApi.Constants and HumanAiConfigRegistry.ParseDifficulty. Names this class does not list
 * go to the base GameTask, and a set succeeds only when the boxed value already has the property's
 * exact type.
 */
using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>AI config item script task</summary>
public class HumanAiConfigItemTask : GameTask
{
    /// <summary>
    /// Thirty-four entries: two EnumInt32, one Int32 and thirty-one Real32, returned as-is by
    /// ScriptParameters. The position of each entry matches the order of reads in
    /// BindScriptParameters, and each name string must match the case labels in TryGetScriptValue
    /// and TrySetScriptValue character for character, including spellings such as "mim" and the
    /// capitalised "Combat Firing Max Number Of Rounds per sequence". Adding, removing or
    /// reordering an entry here means making the same change in all three methods.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    {
        new TaskParameter("AI Type", ScriptParamType.EnumInt32),
        new TaskParameter("Difficulty", ScriptParamType.EnumInt32),
        new TaskParameter("Damage scale", ScriptParamType.Real32),
        new TaskParameter("Recoil threshold", ScriptParamType.Real32),
        new TaskParameter("Combat initial movement delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat movement delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat targeting timeout (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat tracking distance (in meters)", ScriptParamType.Real32),
        new TaskParameter("Combat liedown mim distance (in meters)", ScriptParamType.Real32),
        new TaskParameter("Combat evasive action probability", ScriptParamType.Real32),
        new TaskParameter("Combat evasive stand roll / liedown probability", ScriptParamType.Real32),
        new TaskParameter("Combat evasive kneel roll / liedown probability", ScriptParamType.Real32),
        new TaskParameter("Combat evasive stand roll side probability", ScriptParamType.Real32),
        new TaskParameter("Combat evasive kneel roll side probability", ScriptParamType.Real32),
        new TaskParameter("Combat firing hit probability at minimum range", ScriptParamType.Real32),
        new TaskParameter("Combat firing hit probability at maximum range", ScriptParamType.Real32),
        new TaskParameter("Combat Firing Max Number Of Rounds per sequence", ScriptParamType.Int32),
        new TaskParameter("Combat firing Aim precision", ScriptParamType.Real32),
        new TaskParameter("Combat firing minimum clip percentage", ScriptParamType.Real32),
        new TaskParameter("Combat firing random clip percentage", ScriptParamType.Real32),
        new TaskParameter("Combat firing minimum delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat firing random delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat firing minimum shot delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat firing random shot delay (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade throw probability", ScriptParamType.Real32),
        new TaskParameter("Combat grenade throw when reload probability", ScriptParamType.Real32),
        new TaskParameter("Combat grenade minimum distance (in meters)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade maximum distance (in meters)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade minimum fly time (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade random fly time (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade minimum explode time (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Combat grenade random explode time (in seconds)", ScriptParamType.Real32),
        new TaskParameter("Close Combat hit probability", ScriptParamType.Real32),
        new TaskParameter("Close Combat damage", ScriptParamType.Real32),
    };

    /// <summary>"AI Type" script param (Enum)</summary>
    [ScriptParam(ScriptParamType.EnumInt32, "AI Type")]
    public string AiTypeName { get; set; } = string.Empty;

    /// <summary>"Difficulty" script param (Enum)</summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Difficulty")]
    public string DifficultyName { get; set; } = string.Empty;

    /// <summary>"Damage scale" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Damage scale")]
    public float DamageScale { get; set; } = 1.0f;

    /// <summary>"Recoil threshold" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Recoil threshold")]
    public float RecoilThreshold { get; set; } = 0.33f;

    /// <summary>"Combat initial movement delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat initial movement delay (in seconds)")]
    public float InitialMovementDelaySeconds { get; set; } = 0.33f;

    /// <summary>"Combat movement delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat movement delay (in seconds)")]
    public float MovementDelaySeconds { get; set; } = 1.0f;

    /// <summary>"Combat targeting timeout (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat targeting timeout (in seconds)")]
    public float TargetingTimeoutSeconds { get; set; } = 10.0f;

    /// <summary>"Combat tracking distance (in meters)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat tracking distance (in meters)")]
    public float TrackingDistanceMetres { get; set; } = 15.0f;

    /// <summary>"Combat liedown mim distance (in meters)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat liedown mim distance (in meters)")]
    public float LieDownMinimumDistanceMetres { get; set; } = 15.0f;

    /// <summary>"Combat evasive action probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat evasive action probability")]
    public float EvasiveActionProbability { get; set; } = 0.3f;

    /// <summary>"Combat evasive stand roll / liedown probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat evasive stand roll / liedown probability")]
    public float EvasiveStandRollOrLieDownProbability { get; set; } = 0.5f;

    /// <summary>"Combat evasive kneel roll / liedown probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat evasive kneel roll / liedown probability")]
    public float EvasiveKneelRollOrLieDownProbability { get; set; } = 0.5f;

    /// <summary>"Combat evasive stand roll side probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat evasive stand roll side probability")]
    public float EvasiveStandRollSideProbability { get; set; } = 0.5f;

    /// <summary>"Combat evasive kneel roll side probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat evasive kneel roll side probability")]
    public float EvasiveKneelRollSideProbability { get; set; } = 0.5f;

    /// <summary>"Combat firing hit probability at minimum range" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing hit probability at minimum range")]
    public float HitProbabilityAtMinimumRange { get; set; } = 1.0f;

    /// <summary>"Combat firing hit probability at maximum range" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing hit probability at maximum range")]
    public float HitProbabilityAtMaximumRange { get; set; } = 0.25f;

    /// <summary>"Combat Firing Max Number Of Rounds per sequence" script param (Integer)</summary>
    [ScriptParam(ScriptParamType.Int32, "Combat Firing Max Number Of Rounds per sequence")]
    public int MaximumRoundsPerSequence { get; set; } = 30;

    /// <summary>"Combat firing Aim precision" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing Aim precision")]
    public float AimPrecision { get; set; } = 0.2f;

    /// <summary>"Combat firing minimum clip percentage" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing minimum clip percentage")]
    public float MinimumClipFraction { get; set; } = 0.1f;

    /// <summary>"Combat firing random clip percentage" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing random clip percentage")]
    public float RandomClipFraction { get; set; } = 0.2f;

    /// <summary>"Combat firing minimum delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing minimum delay (in seconds)")]
    public float MinimumFiringDelaySeconds { get; set; } = 1.5f;

    /// <summary>"Combat firing random delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing random delay (in seconds)")]
    public float RandomFiringDelaySeconds { get; set; } = 1.0f;

    /// <summary>"Combat firing minimum shot delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing minimum shot delay (in seconds)")]
    public float MinimumShotDelaySeconds { get; set; } = 0.1f;

    /// <summary>"Combat firing random shot delay (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat firing random shot delay (in seconds)")]
    public float RandomShotDelaySeconds { get; set; }

    /// <summary>"Combat grenade throw probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade throw probability")]
    public float GrenadeThrowProbability { get; set; } = 0.33f;

    /// <summary>"Combat grenade throw when reload probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade throw when reload probability")]
    public float GrenadeThrowWhenReloadingProbability { get; set; } = 0.1f;

    /// <summary>"Combat grenade minimum distance (in meters)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade minimum distance (in meters)")]
    public float GrenadeMinimumDistanceMetres { get; set; } = 10.0f;

    /// <summary>"Combat grenade maximum distance (in meters)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade maximum distance (in meters)")]
    public float GrenadeMaximumDistanceMetres { get; set; } = 60.0f;

    /// <summary>"Combat grenade minimum fly time (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade minimum fly time (in seconds)")]
    public float GrenadeMinimumFlyTimeSeconds { get; set; } = 0.5f;

    /// <summary>"Combat grenade random fly time (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade random fly time (in seconds)")]
    public float GrenadeRandomFlyTimeSeconds { get; set; } = 0.5f;

    /// <summary>"Combat grenade minimum explode time (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade minimum explode time (in seconds)")]
    public float GrenadeMinimumExplodeTimeSeconds { get; set; } = 0.3f;

    /// <summary>"Combat grenade random explode time (in seconds)" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Combat grenade random explode time (in seconds)")]
    public float GrenadeRandomExplodeTimeSeconds { get; set; } = 0.7f;

    /// <summary>"Close Combat hit probability" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Close Combat hit probability")]
    public float CloseCombatHitProbability { get; set; } = 0.4f;

    /// <summary>"Close Combat damage" script param (Real)</summary>
    [ScriptParam(ScriptParamType.Real32, "Close Combat damage")]
    public float CloseCombatDamage { get; set; } = 0.5f;

    /// <summary>The AI type named by the script constant, if it is a defined type.</summary>
    public AiType? ResolvedType =>
        AiScriptApi.Constants.TryGetValue(AiTypeName, out int ordinal)
        && Enum.IsDefined((AiType)ordinal)
            ? (AiType)ordinal
            : null;

    /// <summary>The script difficulty by its engine name.</summary>
    public AiDifficulty? ResolvedDifficulty => HumanAiConfigRegistry.ParseDifficulty(DifficultyName);

    /// <summary>The script parameters in their declaration order.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Reads every script parameter in declaration order.</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property is assigned, so no property changes; the
        // defaults or earlier bound values all stay as they were.
        ArgumentNullException.ThrowIfNull(reader);

        // Both EnumInt32 parameters are read as strings, the constant's name rather than its
        // integer. ResolvedType later looks that name up in AiScriptApi.Constants and returns null
        // when the name is absent or its ordinal is not a defined AiType. The reads are
        // positional, so swapping two of them would put each value into the other property without
        // any error.
        AiTypeName = reader.ReadString();
        // Kept as the raw name; ResolvedDifficulty hands it to
        // HumanAiConfigRegistry.ParseDifficulty each time it is read, so a later change to
        // DifficultyName shows up there at once.
        DifficultyName = reader.ReadString();
        // From here the reads follow the table's Real32 entries one for one. Each call replaces
        // the property's initializer default, so after binding none of the defaults declared above
        // remain.
        DamageScale = reader.ReadReal32();
        RecoilThreshold = reader.ReadReal32();
        InitialMovementDelaySeconds = reader.ReadReal32();
        MovementDelaySeconds = reader.ReadReal32();
        TargetingTimeoutSeconds = reader.ReadReal32();
        TrackingDistanceMetres = reader.ReadReal32();
        // The table and both switch statements spell this parameter's name with "mim", so any
        // rename must change all three together.
        LieDownMinimumDistanceMetres = reader.ReadReal32();
        EvasiveActionProbability = reader.ReadReal32();
        EvasiveStandRollOrLieDownProbability = reader.ReadReal32();
        EvasiveKneelRollOrLieDownProbability = reader.ReadReal32();
        EvasiveStandRollSideProbability = reader.ReadReal32();
        EvasiveKneelRollSideProbability = reader.ReadReal32();
        // Read as a pair with the next line: the value for minimum range comes first, then the
        // value for maximum range, which is the order in the table.
        HitProbabilityAtMinimumRange = reader.ReadReal32();
        HitProbabilityAtMaximumRange = reader.ReadReal32();
        // The one Int32 entry in the table, so it uses ReadInt32 where every neighbour uses
        // ReadReal32; changing the table's type for this entry needs the matching reader call
        // here.
        MaximumRoundsPerSequence = reader.ReadInt32();
        // Real32 reads resume and run to the end of the table without any more integer entries.
        AimPrecision = reader.ReadReal32();
        MinimumClipFraction = reader.ReadReal32();
        RandomClipFraction = reader.ReadReal32();
        // The firing delay pairs come in the table's order: minimum then random for the firing
        // delay, then minimum then random for the shot delay.
        MinimumFiringDelaySeconds = reader.ReadReal32();
        RandomFiringDelaySeconds = reader.ReadReal32();
        MinimumShotDelaySeconds = reader.ReadReal32();
        // This property has no initializer, so its default before binding is 0, unlike its
        // neighbours; binding overwrites it like the rest.
        RandomShotDelaySeconds = reader.ReadReal32();
        // The grenade block is eight Real32 values read in the table's order: two probabilities,
        // then minimum and maximum distance, then minimum and random fly time, then minimum and
        // random explode time.
        GrenadeThrowProbability = reader.ReadReal32();
        GrenadeThrowWhenReloadingProbability = reader.ReadReal32();
        GrenadeMinimumDistanceMetres = reader.ReadReal32();
        GrenadeMaximumDistanceMetres = reader.ReadReal32();
        GrenadeMinimumFlyTimeSeconds = reader.ReadReal32();
        GrenadeRandomFlyTimeSeconds = reader.ReadReal32();
        GrenadeMinimumExplodeTimeSeconds = reader.ReadReal32();
        GrenadeRandomExplodeTimeSeconds = reader.ReadReal32();
        CloseCombatHitProbability = reader.ReadReal32();
        // The thirty-fourth and last read, matching the final table entry; nothing after this
        // point is read by this method.
        CloseCombatDamage = reader.ReadReal32();
    }

    /// <summary>Gets a script parameter's value by its script name.</summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        // Switching on a string compares by exact, case-sensitive value, so "damage scale" does
        // not match "Damage scale" and falls through to the base class.
        switch (name)
        {
            // Returns the stored name string, not the resolved AiType; callers wanting the enum
            // use ResolvedType.
            case "AI Type":
                value = AiTypeName;
                return true;
            case "Difficulty":
                value = DifficultyName;
                return true;
            // Each float property is boxed into the object, so a caller must unbox it as float;
            // unboxing it as double throws.
            case "Damage scale":
                value = DamageScale;
                return true;
            case "Recoil threshold":
                value = RecoilThreshold;
                return true;
            case "Combat initial movement delay (in seconds)":
                value = InitialMovementDelaySeconds;
                return true;
            case "Combat movement delay (in seconds)":
                value = MovementDelaySeconds;
                return true;
            case "Combat targeting timeout (in seconds)":
                value = TargetingTimeoutSeconds;
                return true;
            case "Combat tracking distance (in meters)":
                value = TrackingDistanceMetres;
                return true;
            // Key spelled with "mim" to match the table and the binding order; a corrected
            // spelling here alone would send lookups to the base class.
            case "Combat liedown mim distance (in meters)":
                value = LieDownMinimumDistanceMetres;
                return true;
            case "Combat evasive action probability":
                value = EvasiveActionProbability;
                return true;
            case "Combat evasive stand roll / liedown probability":
                value = EvasiveStandRollOrLieDownProbability;
                return true;
            case "Combat evasive kneel roll / liedown probability":
                value = EvasiveKneelRollOrLieDownProbability;
                return true;
            case "Combat evasive stand roll side probability":
                value = EvasiveStandRollSideProbability;
                return true;
            case "Combat evasive kneel roll side probability":
                value = EvasiveKneelRollSideProbability;
                return true;
            case "Combat firing hit probability at minimum range":
                value = HitProbabilityAtMinimumRange;
                return true;
            case "Combat firing hit probability at maximum range":
                value = HitProbabilityAtMaximumRange;
                return true;
            // The only case that yields a boxed int, matching the Int32 entry in the table;
            // unboxing it as float throws.
            case "Combat Firing Max Number Of Rounds per sequence":
                value = MaximumRoundsPerSequence;
                return true;
            case "Combat firing Aim precision":
                value = AimPrecision;
                return true;
            case "Combat firing minimum clip percentage":
                value = MinimumClipFraction;
                return true;
            case "Combat firing random clip percentage":
                value = RandomClipFraction;
                return true;
            case "Combat firing minimum delay (in seconds)":
                value = MinimumFiringDelaySeconds;
                return true;
            case "Combat firing random delay (in seconds)":
                value = RandomFiringDelaySeconds;
                return true;
            case "Combat firing minimum shot delay (in seconds)":
                value = MinimumShotDelaySeconds;
                return true;
            // Returns 0 before binding, since this property alone among the floats has no
            // initializer.
            case "Combat firing random shot delay (in seconds)":
                value = RandomShotDelaySeconds;
                return true;
            case "Combat grenade throw probability":
                value = GrenadeThrowProbability;
                return true;
            case "Combat grenade throw when reload probability":
                value = GrenadeThrowWhenReloadingProbability;
                return true;
            case "Combat grenade minimum distance (in meters)":
                value = GrenadeMinimumDistanceMetres;
                return true;
            case "Combat grenade maximum distance (in meters)":
                value = GrenadeMaximumDistanceMetres;
                return true;
            case "Combat grenade minimum fly time (in seconds)":
                value = GrenadeMinimumFlyTimeSeconds;
                return true;
            case "Combat grenade random fly time (in seconds)":
                value = GrenadeRandomFlyTimeSeconds;
                return true;
            case "Combat grenade minimum explode time (in seconds)":
                value = GrenadeMinimumExplodeTimeSeconds;
                return true;
            case "Combat grenade random explode time (in seconds)":
                value = GrenadeRandomExplodeTimeSeconds;
                return true;
            // The two close combat cases are the last names this class handles; any name not
            // matched above reaches the default branch.
            case "Close Combat hit probability":
                value = CloseCombatHitProbability;
                return true;
            case "Close Combat damage":
                value = CloseCombatDamage;
                return true;
            // Names not declared here are handed to the base GameTask, which decides both the
            // value and the result; this class does not set value itself on that path.
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>Sets a script parameter's value by its script name when the value has the parameter's type.</summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        // Each case accepts only a boxed value of the property's exact type and does no
        // conversion. For example, a boxed 0.5f sets DamageScale and returns true, but a boxed 0.5
        // double or a boxed int 1 returns false and leaves DamageScale unchanged.
        switch (name)
        {
            case "AI Type":
                // A null value fails the type test and is rejected. An empty or unknown name is
                // accepted without checking AiScriptApi.Constants, so ResolvedType then returns
                // null.
                if (value is string aiTypeName)
                {
                    AiTypeName = aiTypeName;
                    return true;
                }

                // On a type mismatch the property keeps its previous value; false tells the caller
                // the set did not happen.
                return false;
            case "Difficulty":
                // Like the AI type, the difficulty name is stored unchecked; whether it parses is
                // decided only when ResolvedDifficulty is read.
                if (value is string difficultyName)
                {
                    DifficultyName = difficultyName;
                    return true;
                }

                return false;
            case "Damage scale":
                // Values are not range-checked: a negative scale or a probability above 1 is
                // stored as given.
                if (value is float damageScale)
                {
                    DamageScale = damageScale;
                    return true;
                }

                return false;
            case "Recoil threshold":
                if (value is float recoilThreshold)
                {
                    RecoilThreshold = recoilThreshold;
                    return true;
                }

                return false;
            case "Combat initial movement delay (in seconds)":
                if (value is float initialMovementDelay)
                {
                    InitialMovementDelaySeconds = initialMovementDelay;
                    return true;
                }

                return false;
            case "Combat movement delay (in seconds)":
                if (value is float movementDelay)
                {
                    MovementDelaySeconds = movementDelay;
                    return true;
                }

                return false;
            case "Combat targeting timeout (in seconds)":
                if (value is float targetingTimeout)
                {
                    TargetingTimeoutSeconds = targetingTimeout;
                    return true;
                }

                return false;
            case "Combat tracking distance (in meters)":
                if (value is float trackingDistance)
                {
                    TrackingDistanceMetres = trackingDistance;
                    return true;
                }

                return false;
            // The "mim" spelling has to match the table and TryGetScriptValue for the value to
            // round-trip.
            case "Combat liedown mim distance (in meters)":
                if (value is float lieDownMinimumDistance)
                {
                    LieDownMinimumDistanceMetres = lieDownMinimumDistance;
                    return true;
                }

                return false;
            // Probabilities are stored as given; no case keeps them within 0 to 1.
            case "Combat evasive action probability":
                if (value is float evasiveAction)
                {
                    EvasiveActionProbability = evasiveAction;
                    return true;
                }

                return false;
            case "Combat evasive stand roll / liedown probability":
                if (value is float evasiveStandRollOrLieDown)
                {
                    EvasiveStandRollOrLieDownProbability = evasiveStandRollOrLieDown;
                    return true;
                }

                return false;
            case "Combat evasive kneel roll / liedown probability":
                if (value is float evasiveKneelRollOrLieDown)
                {
                    EvasiveKneelRollOrLieDownProbability = evasiveKneelRollOrLieDown;
                    return true;
                }

                return false;
            case "Combat evasive stand roll side probability":
                if (value is float evasiveStandRollSide)
                {
                    EvasiveStandRollSideProbability = evasiveStandRollSide;
                    return true;
                }

                return false;
            case "Combat evasive kneel roll side probability":
                if (value is float evasiveKneelRollSide)
                {
                    EvasiveKneelRollSideProbability = evasiveKneelRollSide;
                    return true;
                }

                return false;
            case "Combat firing hit probability at minimum range":
                if (value is float hitAtMinimumRange)
                {
                    HitProbabilityAtMinimumRange = hitAtMinimumRange;
                    return true;
                }

                return false;
            case "Combat firing hit probability at maximum range":
                if (value is float hitAtMaximumRange)
                {
                    HitProbabilityAtMaximumRange = hitAtMaximumRange;
                    return true;
                }

                return false;
            case "Combat Firing Max Number Of Rounds per sequence":
                // Only a boxed int is accepted here; a boxed float, long or short returns false
                // even when its value is a whole number of rounds.
                if (value is int maximumRounds)
                {
                    MaximumRoundsPerSequence = maximumRounds;
                    return true;
                }

                return false;
            case "Combat firing Aim precision":
                if (value is float aimPrecision)
                {
                    AimPrecision = aimPrecision;
                    return true;
                }

                return false;
            case "Combat firing minimum clip percentage":
                if (value is float minimumClip)
                {
                    MinimumClipFraction = minimumClip;
                    return true;
                }

                return false;
            case "Combat firing random clip percentage":
                if (value is float randomClip)
                {
                    RandomClipFraction = randomClip;
                    return true;
                }

                return false;
            // Minimum and random values are stored on their own; no case checks one against the
            // other or against zero.
            case "Combat firing minimum delay (in seconds)":
                if (value is float minimumFiringDelay)
                {
                    MinimumFiringDelaySeconds = minimumFiringDelay;
                    return true;
                }

                return false;
            case "Combat firing random delay (in seconds)":
                if (value is float randomFiringDelay)
                {
                    RandomFiringDelaySeconds = randomFiringDelay;
                    return true;
                }

                return false;
            case "Combat firing minimum shot delay (in seconds)":
                if (value is float minimumShotDelay)
                {
                    MinimumShotDelaySeconds = minimumShotDelay;
                    return true;
                }

                return false;
            case "Combat firing random shot delay (in seconds)":
                if (value is float randomShotDelay)
                {
                    RandomShotDelaySeconds = randomShotDelay;
                    return true;
                }

                return false;
            case "Combat grenade throw probability":
                if (value is float grenadeThrow)
                {
                    GrenadeThrowProbability = grenadeThrow;
                    return true;
                }

                return false;
            case "Combat grenade throw when reload probability":
                if (value is float grenadeThrowWhenReloading)
                {
                    GrenadeThrowWhenReloadingProbability = grenadeThrowWhenReloading;
                    return true;
                }

                return false;
            // No ordering is enforced between the grenade minimum and maximum distance: a minimum
            // above the maximum is stored as given.
            case "Combat grenade minimum distance (in meters)":
                if (value is float grenadeMinimumDistance)
                {
                    GrenadeMinimumDistanceMetres = grenadeMinimumDistance;
                    return true;
                }

                return false;
            case "Combat grenade maximum distance (in meters)":
                if (value is float grenadeMaximumDistance)
                {
                    GrenadeMaximumDistanceMetres = grenadeMaximumDistance;
                    return true;
                }

                return false;
            case "Combat grenade minimum fly time (in seconds)":
                if (value is float grenadeMinimumFlyTime)
                {
                    GrenadeMinimumFlyTimeSeconds = grenadeMinimumFlyTime;
                    return true;
                }

                return false;
            case "Combat grenade random fly time (in seconds)":
                if (value is float grenadeRandomFlyTime)
                {
                    GrenadeRandomFlyTimeSeconds = grenadeRandomFlyTime;
                    return true;
                }

                return false;
            case "Combat grenade minimum explode time (in seconds)":
                if (value is float grenadeMinimumExplodeTime)
                {
                    GrenadeMinimumExplodeTimeSeconds = grenadeMinimumExplodeTime;
                    return true;
                }

                return false;
            case "Combat grenade random explode time (in seconds)":
                if (value is float grenadeRandomExplodeTime)
                {
                    GrenadeRandomExplodeTimeSeconds = grenadeRandomExplodeTime;
                    return true;
                }

                return false;
            case "Close Combat hit probability":
                if (value is float closeCombatHit)
                {
                    CloseCombatHitProbability = closeCombatHit;
                    return true;
                }

                return false;
            // The last name this class handles; the cases above cover all thirty-four names in
            // GeneratedScriptParameters.
            case "Close Combat damage":
                if (value is float closeCombatDamage)
                {
                    CloseCombatDamage = closeCombatDamage;
                    return true;
                }

                return false;
            // Unlisted names go to the base class with the value unchanged, so a base-declared
            // parameter can still be set through this override.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
