using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Ai;

/// <summary>
/// The scripting description of the AI functions, described the way the scripting library wants it. A view over
/// the single table in <see cref="AiScriptApi"/>: what each function takes, what it gives back, and whether it
/// changes anything or only asks.
/// </summary>
public static class AiScriptVocabulary
{
    /// <summary>
    /// Functions that change game state are filed under this category; EffectOf decides mutation
    /// separately, so the two can disagree.
    /// </summary>
    private const string ActionsCategory = "AI|Actions";

    private const string FunctionsCategory = "AI|Functions";

    /// <summary>
    /// The signatures of every AI native, in table order.
    /// </summary>
    public static IReadOnlyList<NativeSignature> Signatures { get; }

    private static NativeSignature ToSignature(AiNative native) => new(
        native.Name,
        native.Parameters,
        ReturnOf(native),
        EffectOf(native),
        ScriptContexts.Ai)
    {
        Category = native.IsAction ? ActionsCategory : FunctionsCategory,
    };

    /// <summary>
    /// Null means the function returns nothing to the script. Named overrides are tested before the
    /// table's own return kind, so they win over it.
    /// </summary>
    private static ScriptType? ReturnOf(AiNative native) => native.Name switch
    {
        // These return the enumeration, not the number under it.
        "AIFunction_GetCurrentEventType" => ScriptType.EnumOf("AiEvent"),
        "AIFunction_GetAlarmAccess" => ScriptType.EnumOf("AiAlarmAccess"),
        // A return that addresses a task by id.
        var _ when native.Name is "AIFunction_GetAlarmTriggerID"
                               or "AIFunction_GetAlarmControlID"
                               or "AIFunction_GetGunnerID" => ScriptType.TaskRef,
        // Status and event tests are booleans wearing the integer return slot.
        var _ when native.Name is "AIFunction_GetAlarmControlStatus"
                               or "AIFunction_GetGunnerStatus"
                               or "AIFunction_IsEventBehind" => ScriptType.Bool,
        _ => native.Return switch
        {
            AiNativeReturn.Int => ScriptType.Int,
            AiNativeReturn.Real => ScriptType.Real,
            AiNativeReturn.Actor => ScriptType.TaskRef,
            _ => null,
        },
    };

    /// <summary>
    /// Any void native counts as mutating. The two named getters return a value yet are marked
    /// mutating, since each call can give a different answer.
    /// </summary>
    private static NativeEffect EffectOf(AiNative native) =>
        native.Return == AiNativeReturn.Void
        || native.Name is "AIFunction_GetRandomValue" or "AIFunction_GetAnimationToPlay"
        ? NativeEffect.Action
        : NativeEffect.Pure;

    /// <summary>
    /// The named constants grouped by family, each family ordered by value.
    /// </summary>
    public static IReadOnlyList<ConstantFamily> Families { get; }

    /// <summary>
    /// The family a named constant belongs to, judged by its prefix.
    /// </summary>
    public static string FamilyOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Any name matching none of the listed prefixes falls into AiRange, so a misspelt prefix
        // lands there without error.
        return name.StartsWith("AIEVENT_", StringComparison.Ordinal) ? "AiEvent"
            : name.StartsWith("AITYPE_", StringComparison.Ordinal) ? "AiType"
            : name.StartsWith("AIACTIONFLAG_", StringComparison.Ordinal) ? "AiActionFlag"
            : name.StartsWith("AIALARMACCESS_", StringComparison.Ordinal) ? "AiAlarmAccess"
            : "AiRange";
    }

    private static ConstantFamily[] BuildFamilies()
    {
        // Every family in this list is always emitted, even an empty one. A family missing from
        // this list would drop its constants silently.
        string[] order = ["AiEvent", "AiActionFlag", "AiType", "AiAlarmAccess", "AiRange"];
        var grouped = AiScriptApi.Constants.ToLookup(c => FamilyOf(c.Key));

        return order.Select(family => new ConstantFamily(
                family,
                [.. grouped[family].OrderBy(c => c.Value)])).ToArray();
    }

    /// <summary>
    /// Signatures must be assigned before Families, and both depend on AiScriptApi having been
    /// initialised first.
    /// </summary>
    static AiScriptVocabulary()
    {
        Signatures = [.. AiScriptApi.Natives.Select(ToSignature)];
        Families = BuildFamilies();
    }
}
