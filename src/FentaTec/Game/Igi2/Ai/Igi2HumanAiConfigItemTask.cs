/*
 * Holds the AI tuning values for a human character as properties, each tagged with a ScriptParam
 * attribute that gives its script value type and label. The constructor calls Reset with
 * isBaseData false, so every tunable starts at 1 except DetectionToAttackTime, which starts at
 * 0.5. Reset(true) switches to the base-data set instead. Seventeen per-body-part damage
 * multipliers share one backing array, reached both through named properties and as a read-only
 * list. The AI type is held as expression text in AiTypeName and becomes an integer in AiType only
 * when ResolveType evaluates it against a NativeRegistry and script functions; until then AiType
 * stays 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// <c>HumanAIConfigItem</c> task: the AI tuning values of a human character.
/// The AI type is kept as a script expression and resolved against the
/// registry.
/// </summary>
public sealed partial class Igi2HumanAiConfigItemTask : Igi2Task
{
    public const string TypeName = "HumanAIConfigItem";

    /// <summary>Per-body-part damage multipliers, in file order.</summary>
    public const int DamageParts = 17;

    /// <summary>
    /// Field initializers run before the constructor body, so this array of 17 ones already exists
    /// when Reset fills it. Slot order follows the Damage* properties: right side in slots 0–5,
    /// left side in 6–11, torso parts in 12–15 and head in 16. Changing DamageParts without moving
    /// those fixed indices would leave slots unused or make a property throw
    /// IndexOutOfRangeException.
    /// </summary>
    private readonly float[] _damage = Enumerable.Repeat(1f, DamageParts).ToArray();

    /// <summary>The AI class, as a script expression.</summary>
    [ScriptParam(ScriptParamType.VarString, "AI Type")]
    public string AiTypeName { get; set; } = string.Empty;

    /// <summary>Resolved AI class; 0 when left as a script expression.</summary>
    public int AiType { get; private set; }

    /// <summary>
    /// A new task gets the non-base defaults, and AiTypeName keeps its empty initializer because
    /// Reset never touches it.
    /// </summary>
    public Igi2HumanAiConfigItemTask() => Reset(isBaseData: false);

    /// <summary>
    /// Setting IsBaseData directly does not rerun Reset, so the stored values stay as they are.
    /// Only Reset(bool) swaps the whole default set.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "isBaseData")]
    public bool IsBaseData { get; set; }

    /// <summary>
    /// The bracketed ranges in these labels are text only: the auto-property setters do not clamp,
    /// so a value of 150 is stored as given.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "DangerTimeout[0..100]")]
    public float DangerTimeout { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InquireTimeout[0..100]")]
    public float InquireTimeout { get; set; }

    [ScriptParam(ScriptParamType.Real32, "DetectionTimeDistanceFactor[0..100]")]
    public float DetectionTimeDistanceFactor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "MinRangeAccuracy[0..100]")]
    public float MinRangeAccuracy { get; set; }

    [ScriptParam(ScriptParamType.Real32, "MedRangeAccuracy[0..100]")]
    public float MedRangeAccuracy { get; set; }

    [ScriptParam(ScriptParamType.Real32, "MaxRangeAccuracy[0..100]")]
    public float MaxRangeAccuracy { get; set; }

    /// <summary>
    /// The open range "[0..]" in the label gives no upper bound, unlike its neighbours.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "AccuracyMedRange[0..]")]
    public float AccuracyMedRange { get; set; }

    [ScriptParam(ScriptParamType.Real32, "AccuracyMaxRange[0..]")]
    public float AccuracyMaxRange { get; set; }

    /// <summary>
    /// Reset sets this to 1 in both modes, the top of its labelled range.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "AnimSpeed[0..1]")]
    public float AnimSpeedFactor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "CloseCombatDamage[0..10]")]
    public float CloseCombatDamage { get; set; }

    [ScriptParam(ScriptParamType.Real32, "CombatView1Alpha[0..180]")]
    public float CombatViewCone1Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "CombatView1Length[0..500]")]
    public float CombatViewCone1Length { get; set; }

    [ScriptParam(ScriptParamType.Real32, "CombatView2Alpha[0..180]")]
    public float CombatViewCone2Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "CombatView2Length[0..500]")]
    public float CombatViewCone2Length { get; set; }

    [ScriptParam(ScriptParamType.Real32, "EvasiveActionProb[0..100]")]
    public float EvasiveActionProb { get; set; }

    [ScriptParam(ScriptParamType.Real32, "GrenadeTimer[0..100]")]
    public float GrenadeDetonationTimer { get; set; }

    [ScriptParam(ScriptParamType.Real32, "GrenadeReactionProb[0..100]")]
    public float GrenadeLandingReactionProb { get; set; }

    [ScriptParam(ScriptParamType.Real32, "GrenadeThrowProb[0..100]")]
    public float GrenadeThrowProb { get; set; }

    [ScriptParam(ScriptParamType.Real32, "HitPoints[0..100]")]
    public float HitPoints { get; set; }

    [ScriptParam(ScriptParamType.Real32, "HitAnimThreshold[0..100]")]
    public float HitRecoilThreshold { get; set; }

    [ScriptParam(ScriptParamType.Real32, "IdleAnimFreq[0..100]")]
    public float IdleAnimationFrequency { get; set; }

    [ScriptParam(ScriptParamType.Real32, "IdleView1Alpha[0..180]")]
    public float IdleViewCone1Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "IdleView1Length[0..500]")]
    public float IdleViewCone1Length { get; set; }

    [ScriptParam(ScriptParamType.Real32, "IdleView2Alpha[0..180]")]
    public float IdleViewCone2Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "IdleView2Length[0..500]")]
    public float IdleViewCone2Length { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InvShoutFreq[0..100]")]
    public float InvestigateShoutFrequency { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InvView1Alpha[0..180]")]
    public float InvestigateViewCone1Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InvView1Length[0..500]")]
    public float InvestigateViewCone1Length { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InvView2Alpha[0..180]")]
    public float InvestigateViewCone2Alpha { get; set; }

    [ScriptParam(ScriptParamType.Real32, "InvView2Length[0..500]")]
    public float InvestigateViewCone2Length { get; set; }

    /// <summary>
    /// The labelled range is 0 to 1, and the base-data default is 0.3.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "MinFireInterval[0..1]")]
    public float MinDelayBetweenFiring { get; set; }

    [ScriptParam(ScriptParamType.Real32, "PercentFirecPerBurst[0..100]")]
    public float PercentageFiredPerBurst { get; set; }

    [ScriptParam(ScriptParamType.Real32, "MaxTrackingDist[0..500]")]
    public float TrackingMaxDistance { get; set; }

    [ScriptParam(ScriptParamType.Real32, "MaxTrackingTime[0..500]")]
    public float TrackingTimeout { get; set; }

    [ScriptParam(ScriptParamType.Real32, "DetectionToAttackTime[0..100]")]
    public float DetectionToAttackTime { get; set; }

    /// <summary>
    /// Each damage property reads and writes one fixed slot of _damage and has no storage of its
    /// own. A write here therefore also shows through DamageMultipliers.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Foot [0..100]")]
    public float DamageRightFoot { get => _damage[0]; set => _damage[0] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Lower Leg [0..100]")]
    public float DamageRightLowerLeg { get => _damage[1]; set => _damage[1] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Upper Leg [0..100]")]
    public float DamageRightUpperLeg { get => _damage[2]; set => _damage[2] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Hand [0..100]")]
    public float DamageRightHand { get => _damage[3]; set => _damage[3] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Lower Arm [0..100]")]
    public float DamageRightLowerArm { get => _damage[4]; set => _damage[4] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Right Upper Arm [0..100]")]
    public float DamageRightUpperArm { get => _damage[5]; set => _damage[5] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Foot [0..100]")]
    public float DamageLeftFoot { get => _damage[6]; set => _damage[6] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Lower Leg [0..100]")]
    public float DamageLeftLowerLeg { get => _damage[7]; set => _damage[7] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Upper Leg [0..100]")]
    public float DamageLeftUpperLeg { get => _damage[8]; set => _damage[8] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Hand [0..100]")]
    public float DamageLeftHand { get => _damage[9]; set => _damage[9] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Lower Arm [0..100]")]
    public float DamageLeftLowerArm { get => _damage[10]; set => _damage[10] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Left Upper Arm [0..100]")]
    public float DamageLeftUpperArm { get => _damage[11]; set => _damage[11] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Upper Body [0..100]")]
    public float DamageUpperBody { get => _damage[12]; set => _damage[12] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Chest [0..100]")]
    public float DamageChest { get => _damage[13]; set => _damage[13] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Back [0..100]")]
    public float DamageBack { get => _damage[14]; set => _damage[14] = value; }

    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Groin [0..100]")]
    public float DamageGroin { get => _damage[15]; set => _damage[15] = value; }

    /// <summary>
    /// Head uses the last slot, 16, which equals DamageParts minus one.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Damagemultiplier Head [0..100]")]
    public float DamageHead { get => _damage[16]; set => _damage[16] = value; }

    /// <summary>
    /// Returns the backing array itself, typed as IReadOnlyList, not a copy. Later setter calls or
    /// a Reset show up in any list a caller already holds.
    /// </summary>
    public IReadOnlyList<float> DamageMultipliers => _damage;

    /// <summary>
    /// Restore the full baseline. <paramref name="isBaseData"/> swaps in the
    /// (harsher) base-data defaults.
    /// </summary>
    public void Reset(bool isBaseData)
    {
        // Picks the base value in base-data mode and 1 otherwise. For example, DangerTimeout gets
        // Pick(5f), so it is 5 after Reset(true) and 1 after Reset(false).
        float Pick(float base_) => isBaseData ? base_ : 1f;

        // The flag is stored along with the values, so IsBaseData always matches the default set
        // just applied.
        IsBaseData = isBaseData;
        // Any earlier resolved type is dropped, but AiTypeName is left unchanged. ResolveType must
        // run again before AiType holds anything other than 0.
        AiType = 0;
        DangerTimeout = Pick(5f);
        InquireTimeout = Pick(5f);
        DetectionTimeDistanceFactor = Pick(0.1f);
        MinRangeAccuracy = Pick(50f);
        MedRangeAccuracy = Pick(10f);
        MaxRangeAccuracy = Pick(5f);
        AccuracyMedRange = Pick(50f);
        AccuracyMaxRange = Pick(100f);
        AnimSpeedFactor = 1f;                     // constant in both arms
        // Like AnimSpeedFactor, this ignores the mode and is 1 in both sets.
        CloseCombatDamage = 1f;
        // Each view cone has two alpha and length pairs, with alphas in 0 to 180 and lengths in 0
        // to 500. Base data gives the combat cones 30/100 and 90/10.
        CombatViewCone1Alpha = Pick(30f);
        CombatViewCone1Length = Pick(100f);
        CombatViewCone2Alpha = Pick(90f);
        CombatViewCone2Length = Pick(10f);
        EvasiveActionProb = Pick(30f);
        GrenadeDetonationTimer = Pick(4f);
        GrenadeLandingReactionProb = Pick(50f);
        GrenadeThrowProb = Pick(50f);
        // HitPoints is 100 in base data, the top of its labelled range, but only 1 otherwise.
        HitPoints = Pick(100f);
        HitRecoilThreshold = Pick(10f);
        IdleAnimationFrequency = Pick(30f);
        IdleViewCone1Alpha = Pick(20f);
        IdleViewCone1Length = Pick(40f);
        IdleViewCone2Alpha = Pick(90f);
        IdleViewCone2Length = Pick(5f);
        InvestigateShoutFrequency = Pick(10f);
        InvestigateViewCone1Alpha = Pick(40f);
        InvestigateViewCone1Length = Pick(60f);
        InvestigateViewCone2Alpha = Pick(90f);
        InvestigateViewCone2Length = Pick(10f);
        MinDelayBetweenFiring = Pick(0.3f);
        PercentageFiredPerBurst = Pick(10f);
        TrackingMaxDistance = Pick(100f);
        TrackingTimeout = Pick(30f);
        // This is the only value that differs from 1 in both modes, 2 for base data and 0.5
        // otherwise. That is why it is set without Pick.
        DetectionToAttackTime = isBaseData ? 2f : 0.5f;
        Array.Fill(_damage, 1f);                  // constant across both arms
    }

    /// <summary>
    /// The AI type is stored as an expression until the registry — which holds
    /// the real numbering — is available.
    /// </summary>
    internal void ResolveType(NativeRegistry natives, Igi2ScriptFunctions functions)
        => AiType = Igi2LineScript.Evaluate(AiTypeName, natives, functions);
}
