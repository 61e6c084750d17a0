/*
 * Builds the IGI 2 AI script vocabulary: a list of native signatures and a set of constant
 * families. Signatures come from stock entries looked up by name, followed by tuning setters and
 * IGI 2 actions, functions and squad entries made by the Action, Pure and Squad factories.
 * Families are formed by grouping the IGI 2 constants and squad types by FamilyOf, which matches
 * ordinal prefixes and falls back to the stock table. Both lists are built once, by static
 * initializers that read the static arrays declared before them.
 */
using FentaTec.Game.Ai;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// The AI script vocabulary for IGI 2: the stock signatures whose shapes
/// match, plus the IGI 2 actions, functions, tuning values and squad
/// family, and the IGI 2 constant families.
/// </summary>
public static class Igi2AiScriptApi
{
    /// <summary>The family of the <c>NODECRITERIA_…</c> constants.</summary>
    public const string NodeCriteriaFamily = "NodeCriteria";

    /// <summary>The soldier classes (<c>HUMANAI_TYPE_…</c>).</summary>
    public const string SoldierTypeFamily = "AiSoldierType";

    /// <summary>The family of the <c>HUMANAI_ANIMTYPE_…</c> constants.</summary>
    public const string AnimTypeFamily = "AiAnimType";

    /// <summary>The family of the <c>AILOOKAROUND_…</c> constants.</summary>
    public const string LookAroundFamily = "AiLookAround";

    /// <summary>The family of the <c>AISquadState_…</c> constants.</summary>
    public const string SquadStateFamily = "AiSquadState";

    /// <summary>The family of the <c>AIVoice_…</c> constants.</summary>
    public const string VoiceFamily = "AiVoice";

    /// <summary>The family of the <c>AIType_…</c> constants.</summary>
    public const string SquadTypeFamily = "AiSquadType";

    /// <summary>
    /// Categories are plain strings applied through the signatures' Category property; the tuning
    /// and squad entries overwrite whatever category their factory set first.
    /// </summary>
    private const string ActionsCategory = "AI|Actions";
    private const string FunctionsCategory = "AI|Functions";
    private const string TuningCategory = "AI|Tuning";
    private const string SquadCategory = "AI|Squad";

    /// <summary>Maps an IGI 2 constant name to its family, else defers to the stock table.</summary>
    public static string FamilyOf(string name)
    {
        // A null name throws here, before any prefix test, rather than failing inside StartsWith.
        ArgumentNullException.ThrowIfNull(name);

        // The first matching prefix wins. No prefix here is a leading part of another, so
        // reordering the list does not change any result today.
        var igi2Prefixes = new[]
        {
            ("NODECRITERIA_", NodeCriteriaFamily),
            ("HUMANAI_TYPE_", SoldierTypeFamily),
            ("HUMANAI_ANIMTYPE_", AnimTypeFamily),
            ("AILOOKAROUND_", LookAroundFamily),
            ("AISquadState_", SquadStateFamily),
            ("AIVoice_", VoiceFamily),
            ("AIType_", SquadTypeFamily),
        };
        // For example, "AIVoice_Alert" matches "AIVoice_" and returns VoiceFamily.
        // "HUMANAI_ANIMTYPE_X" fails the "HUMANAI_TYPE_" test and matches the next prefix.
        foreach ((string prefix, string family) in igi2Prefixes)
        {
            // The comparison is ordinal, so case counts: "AITYPE_X" does not match "AIType_" and
            // is passed on to the stock table.
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return family;
            }
        }

        // A name with no IGI 2 prefix gets whatever family the stock vocabulary assigns, so the
        // result is never null for a non-null name unless the stock table returns null.
        return AiScriptVocabulary.FamilyOf(name);
    }

    /// <summary>
    /// Fixes the output order: shared stock entries first, then the tuning setters, then the IGI 2
    /// block. Each step appends to one list, which becomes the array.
    /// </summary>
    private static NativeSignature[] Build()
    {
        // The stock signatures, by name.
        var stock = AiScriptVocabulary.Signatures.ToDictionary(s => s.Name, StringComparer.Ordinal);

        // Building the stock dictionary throws if the stock vocabulary holds two signatures with
        // the same name.
        var result = new List<NativeSignature>();
        // The signatures whose cell shapes match the stock's: reused
        // wholesale.
        foreach (string name in Shared)
        {
            // An indexer miss throws KeyNotFoundException during type initialisation, so each name
            // in Shared must exist in the stock vocabulary.
            result.Add(stock[name]);
        }

        // The per-soldier tuning values: one REAL -> void each, in the
        // block's order, all in the AI|Tuning category.
        result.AddRange(Tunings.Select(tuning => Action(
                $"AIFunction_{tuning}",
                FunctionsCategory,
                new NativeParameter("Value", ScriptType.Real, null)) with
        { Category = TuningCategory }));

        // Squad entries go through Squad, so their context becomes Squad and their category
        // SquadCategory, whatever Action or Pure set. AISquad_SwitchState also gets OptionalCount
        // 1, applied before Squad wraps it.
        result.AddRange(
        [
            // The IGI 2 action and function block.
            Action("AIFunction_SetSideKick", FunctionsCategory,
                new NativeParameter("On", ScriptType.Bool, null)),
            Action("AIFunction_UseCombatView", FunctionsCategory),
            Action("AIFunction_UseIdleView", FunctionsCategory),
            Pure("AIFunction_HasSeenDeadFriendlyBefore", ScriptType.Bool),
            Action("AIFunction_SetStandActionAnimation", FunctionsCategory,
                new NativeParameter("Animation", ScriptType.Text,
                    "The animation's name, up to 31 characters.")),
            Pure("AIFunction_HasTarget", ScriptType.Bool),
            Action("AIFunction_LimitViewRange", FunctionsCategory,
                new NativeParameter("On", ScriptType.Bool, null)),
            Action("AIFunction_PassEventOnToSquad", FunctionsCategory),
            Action("AIAction_DelayedEventPassOn", ActionsCategory, Flags),
            Action("AIAction_LookInApproximateEventDirection", ActionsCategory,
                new NativeParameter("Seconds", ScriptType.Real, null),
                new NativeParameter("Sectors", ScriptType.Int, "How finely the guess is made, at least one."),
                Flags),
            Action("AIAction_CombatIdle", ActionsCategory, Flags),
            Action("AIAction_LookAround", ActionsCategory,
                new NativeParameter("Pattern", ScriptType.EnumOf(LookAroundFamily),
                    "Read and discarded: the sweep cycles through the patterns itself."),
                Flags),
            Action("AIAction_CallForBackup", ActionsCategory,
                new NativeParameter("Metres", ScriptType.Real, "How far the call carries.")),
            Action("AIAction_EnemyDetection", ActionsCategory, Flags),
            Action("AIAction_LookAtNode", ActionsCategory,
                new NativeParameter("Node", ScriptType.NodeRef, null),
                Flags),
            Action("AIAction_FriendlyDetection", ActionsCategory, Flags),
            Action("AIAction_RunToCover", ActionsCategory,
                new NativeParameter("Node", ScriptType.NodeRef, "The cover node."),
                Flags),
            Action("AIAction_Wait", ActionsCategory,
                new NativeParameter("Seconds", ScriptType.Real, null),
                Flags),
            Action("AIAction_OffensiveCombat", ActionsCategory, Flags),
            Action("AIAction_DefensiveCombat", ActionsCategory, Flags),
            // The squad family.
            Squad(Pure("AISquad_GetState", ScriptType.EnumOf(SquadStateFamily))),
            Squad(Pure("AISquad_GetEvent", ScriptType.EnumOf("AiEvent"))),
            Squad(Action("AISquad_SwitchState", SquadCategory,
                new NativeParameter("State", ScriptType.EnumOf(SquadStateFamily), null),
                new NativeParameter("Voice", ScriptType.EnumOf(VoiceFamily),
                    "Optional: the line the leader says.")) with { OptionalCount = 1 }),
            Squad(Pure("AISquad_GetSquadType", ScriptType.EnumOf(SquadTypeFamily))),
            Squad(Pure("AISquad_HasTarget", ScriptType.Bool)),
            Squad(Action("AISquad_ReceiverLookAtEvent", SquadCategory)),
            Squad(Action("AISquad_ReceiverLookInApproxEventDirection", SquadCategory)),
            Squad(Action("AISquad_TriggerAlarm", SquadCategory)),
            Squad(Action("AISquad_ManStationaryGun", SquadCategory)),
            Squad(Action("AISquad_MoveToNode", SquadCategory,
                new NativeParameter("Node", ScriptType.NodeRef, null))),
            Squad(Action("AISquad_Patrol", SquadCategory,
                new NativeParameter("Path", ScriptType.PathRef, null))),
            Squad(Action("AISquad_ThrowGrenade", SquadCategory)),
            Squad(Pure("AISquad_GetCurrentPatrolID", ScriptType.PathRef)),
            Squad(Pure("AISquad_GetEventSpecificInt32", ScriptType.Int)),
            Squad(Pure("AISquad_GetDistanceToEvent", ScriptType.Real)),
            Squad(Action("AISquad_DefaultHandler", SquadCategory)),
            Squad(Pure("AISquad_ReceiverHasTarget", ScriptType.Bool)),
            Squad(Action("AISquad_PlaySoundAtReceiversPos", SquadCategory,
                new NativeParameter("Voice", ScriptType.EnumOf(VoiceFamily), null))),
            Squad(Action("AISquad_TriggerEvent", SquadCategory,
                new NativeParameter("Event", ScriptType.EnumOf("AiEvent"), null),
                new NativeParameter("Metres", ScriptType.Real, "Who hears it."))),
        ]);

        // The spread copies the list into a fresh array, which the static property then exposes
        // read-only.
        return [.. result];
    }

    /// <summary>
    /// Every entry built here returns nothing, is marked as an action, and is valid in the AI
    /// context. The caller chooses the category and passes parameters in order.
    /// </summary>
    private static NativeSignature Action(
        string name, string category, params NativeParameter[] parameters)
    {
        // The with expression copies the record and sets Category, so the constructor never
        // receives it directly.
        return new NativeSignature(
            name, parameters, null, NativeEffect.Action, ScriptContexts.Ai) with
        { Category = category };
    }

    /// <summary>
    /// Pure entries take no parameters, have the given return type and always use
    /// FunctionsCategory. Squad later replaces that category for squad queries.
    /// </summary>
    private static NativeSignature Pure(string name, ScriptType returns)
    {
        // Pure entries are valid only in the AI context until Squad overrides that.
        return new NativeSignature(
            name, [], returns, NativeEffect.Pure, ScriptContexts.Ai) with
        { Category = FunctionsCategory };
    }

    /// <summary>
    /// Only Contexts and Category change. Name, parameters, return type and effect come from the
    /// wrapped signature unchanged.
    /// </summary>
    private static NativeSignature Squad(NativeSignature signature)
    {
        // The squad context replaces the AI context outright rather than being added to it.
        return signature with { Contexts = ScriptContexts.Squad, Category = SquadCategory };
    }

    // The cell shapes that match the stock's exactly, shared wholesale.
    private static readonly string[] Shared =
    [
        "AIAction_Patrol",
        "AIAction_Dead",
        "AIAction_FallFlat",
        "AIAction_Activate",
        "AIAction_WalkToNode",
        "AIAction_RunToNode",
        "AIAction_FireAtNode",
        "AIAction_FireAtTask",
        "AIAction_PlayAnimation",
        "AIAction_PlaySound",
        "AIAction_MoveToEvent",
        "AIAction_LookAtEvent",
        "AIAction_Stunned",
        "AIAction_KickGrenade",
        "AIAction_RunPanicking",
        "AIAction_Idle",
        "AIFunction_DefaultHandler",
        "AIFunction_RemoveAlarmActions",
        "AIFunction_SetViewLength",
        "AIFunction_SetViewAlpha",
        "AIFunction_SetViewGamma",
        "AIFunction_SetSecondaryViewLength",
        "AIFunction_SetSecondaryViewAlpha",
        "AIFunction_SetSecondaryViewGamma",
        "AIFunction_SetEventPriority",
        "AIFunction_SetInvulnerability",
        "AIFunction_SetInstantDeath",
        "AIFunction_SetDeathAnimation",
        "AIFunction_SetAlarmAccess",
        "AIFunction_SetGunnerID",
        "AIFunction_SetScriptIntegerValue",
        "AIFunction_SetScriptRealValue",
        "AIFunction_GetGunnerID",
        "AIFunction_GetGunnerStatus",
        "AIFunction_GetScriptIntegerValue",
        "AIFunction_GetCurrentEventType",
        "AIFunction_IsEventBehind",
        "AIFunction_GetScriptRealValue",
        "AIFunction_GetRandomValue",
        "AIFunction_GetEventDistance",
        "AIFunction_SetAnimationInterval",
        "AIFunction_AddAnimationEntry",
        "AIFunction_GetAnimationToPlay",
        "AIFunction_SendResponse",
    ];

    /// <summary>
    /// Each name becomes "AIFunction_" plus the name, with one Real "Value" parameter, in this
    /// order. For example, "SetHitPoints" becomes AIFunction_SetHitPoints(Value: Real) in
    /// AI|Tuning.
    /// </summary>
    private static readonly string[] Tunings =
    [
        "SetMinRangeAccuracy",
        "SetMedRangeAccuracy",
        "SetMaxRangeAccuracy",
        "SetAccuracyMedRange",
        "SetAccuracyMaxRange",
        "SetPercentageFiredPerBurst",
        "SetEvasiveActionProb",
        "SetMinDelayBetweenFiring",
        "SetTrackingTimeout",
        "SetTrackingMaxDistance",
        "SetGrenadeThrowProb",
        "SetGrenadeDetonationTimer",
        "SetGrenadeLandingReactionProb",
        "SetCloseCombatDamage",
        "SetHitPoints",
        "SetHitRecoilThreshold",
        "SetCombatViewCone1Alpha",
        "SetCombatViewCone1Length",
        "SetCombatViewCone2Alpha",
        "SetCombatViewCone2Length",
        "SetIdleViewCone1Alpha",
        "SetIdleViewCone1Length",
        "SetIdleViewCone2Alpha",
        "SetIdleViewCone2Length",
        "SetIdleAnimationFrequency",
        "SetInvestigateViewCone1Alpha",
        "SetInvestigateViewCone1Length",
        "SetInvestigateViewCone2Alpha",
        "SetInvestigateViewCone2Length",
        "SetInvestigateShoutFrequency",
        "SetAnimSpeedFactor",
        "SetHearingRangeFactor",
    ];

    /// <summary>
    /// One parameter instance is shared by every action that takes flags. It must be initialised
    /// before Signatures calls Build, which holds because static initializers run in textual order.
    /// </summary>
    private static readonly NativeParameter Flags =
        new("Flags", ScriptType.EnumOf("AiActionFlag"), "AIACTIONFLAG_PUSHABLE lets a later action push over this one.");

    /// <summary>The matching stock signatures plus the IGI 2 additions.</summary>
    public static IReadOnlyList<NativeSignature> Signatures { get; } = Build();

    /// <summary>The IGI 2 constant values and squad types, grouped by family.</summary>
    public static IReadOnlyList<ConstantFamily> Families { get; } = BuildFamilies();

    /// <summary>
    /// Each family's members keep source order. Families appear in the order their first member is
    /// met, since GroupBy keeps first-key order.
    /// </summary>
    private static ConstantFamily[] BuildFamilies()
    {
        // A squad type's value is its zero-based position in SquadTypes, so the third name gets 2.
        // Reordering that list changes the values.
        return (Igi2AiConstants.Values.Concat(Igi2AiConstants.SquadTypes.Select((name, index) => (name, index))))
            .GroupBy(c => FamilyOf(c.Item1), StringComparer.Ordinal)
            .Select(g =>
            {
                // The key is the FamilyOf result, so any constant without an IGI 2 prefix is
                // grouped under a stock family name.
                string family = g.Key;
                // Member names are not de-duplicated; a name listed twice in the sources appears
                // twice in its family.
                var members = new List<KeyValuePair<string, int>>();
                // Item1 is the constant name and Item2 its value, for both the value table and the
                // indexed squad types.
                members.AddRange(g.Select(c => new KeyValuePair<string, int>(c.Item1, c.Item2)));
                // The spread copies the members into an array owned by the new family.
                return new ConstantFamily(family, [.. members]);
            })
            .ToArray();
    }
}
