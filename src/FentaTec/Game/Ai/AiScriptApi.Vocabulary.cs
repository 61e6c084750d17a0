/*
 * Builds the AI script vocabulary once, when the class is first used. NativeTable lists each
 * callable native with its parameters, return kind and a number, and BuildNatives indexes that
 * table by name. BuildConstants gathers named integers from fixed entries, the gunshot ranges and
 * every AiEvent and AiType member. Callers resolve identifiers through TryGetNative and
 * TryGetConstant, or read the whole Natives list and Constants map. ScriptPath, ArchetypeOf and
 * MissionScriptPath turn a soldier's AI type or task id into the script source it loads, and
 * ArchetypeTable lets many types share one archetype script.
 */
using System.Globalization;
using System.Text;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Ai;

/// <summary>
/// The AI script's native vocabulary: the functions a soldier's script may call and the constants it may name.
/// </summary>
public static class AiScriptApi
{
    /// <summary>
    /// Both ranges are 1024 times the metres in their comments (120 × 1024 = 122880, 4 × 1024 =
    /// 4096); BuildConstants exposes them to scripts under the HUMANAI_DETECTIONEVENT names.
    /// </summary>
    public const int GunshotRange = 122880;             // 120m.
    public const int SilencedGunshotRange = 4096;       // 4m.

    /// <summary>
    /// Family names passed to ScriptType.EnumOf to tag enum-typed parameters; Flags takes
    /// ActionFlagFamily, SetEventPriority takes EventFamily and SetAlarmAccess takes
    /// AlarmAccessFamily.
    /// </summary>
    public const string EventFamily = "AiEvent";
    public const string ActionFlagFamily = "AiActionFlag";
    public const string TypeFamily = "AiType";
    public const string AlarmAccessFamily = "AiAlarmAccess";
    public const string RangeFamily = "AiRange";

    /// <summary>
    /// One shared Flags parameter closes the argument list of every AIAction native, and it is also
    /// the last entry of FireArguments.
    /// </summary>
    private static readonly NativeParameter Flags = new("Flags", ScriptType.EnumOf(ActionFlagFamily),
        "AIACTIONFLAG_PUSHABLE lets a later action push over this one.");

    /// <summary>
    /// Metres and Degrees are shared by the eight view setters: the lengths take Metres, and alpha
    /// and gamma take Degrees.
    /// </summary>
    private static readonly NativeParameter Metres = new("Metres", ScriptType.Real);
    private static readonly NativeParameter Degrees = new("Degrees", ScriptType.Real);
    /// <summary>
    /// The four trailing arguments shared by FireAtNode and FireAtTask, spread in after each
    /// native's own target argument.
    /// </summary>
    private static readonly NativeParameter[] FireArguments =
    [
        new NativeParameter("Seconds", ScriptType.Real, "How long to keep firing."),
        new NativeParameter("Burst delay", ScriptType.Real, "Seconds between bursts."),
        new NativeParameter("Show reload", ScriptType.Bool),
        Flags
    ];
    /// <summary>
    /// An empty parameter array for natives that take no arguments.
    /// </summary>
    private static readonly NativeParameter[] None = [];

    /// <summary>
    /// Static field initializers run in textual order. Flags, Metres, Degrees, FireArguments and
    /// None must therefore be declared above this table, or their slots would hold null. This table
    /// must also stay above NativesByName, whose builder reads it. Names must be unique under
    /// ordinal comparison, or BuildNatives throws while the class initializes.
    /// </summary>
    private static readonly AiNative[] NativeTable =
    [
        new("AIAction_Patrol",
            [Arg("Path", ScriptType.PathRef, "The PatrolPath task whose commands are walked."),
             Arg("Start", ScriptType.Int, "The command to start at."), Flags],
            AiNativeReturn.Void, 0x44D0E0),

        new("AIAction_Combat", [Flags], AiNativeReturn.Void, 0x44D160),
        new("AIAction_Dead", [Flags], AiNativeReturn.Void, 0x44D260),

        new("AIAction_FallFlat",
            [Arg("Seconds", ScriptType.Real, "How long to stay down."), Flags],
            AiNativeReturn.Void, 0x44D2C0),

        new("AIAction_Activate",
            [Arg("Task", ScriptType.TaskRef, "The switch, terminal or alarm to press."),
             Arg("Run", ScriptType.Bool, "Run there rather than walk."), Flags],
            AiNativeReturn.Void, 0x44D420),

        new("AIAction_WalkToNode",
            [Arg("Node", ScriptType.NodeRef, "The AI graph node to walk to."), Flags],
            AiNativeReturn.Void, 0x44D4A0),
        new("AIAction_RunToNode",
            [Arg("Node", ScriptType.NodeRef, "The AI graph node to run to."), Flags],
            AiNativeReturn.Void, 0x44D510),
        new("AIAction_FireAtNode",
            [Arg("Node", ScriptType.NodeRef, "The AI graph node to fire at."), .. FireArguments],
            AiNativeReturn.Void, 0x44D580),
        new("AIAction_FireAtTask",
            [Arg("Task", ScriptType.TaskRef, "The task to fire at."), .. FireArguments],
            AiNativeReturn.Void, 0x44D630),
        new("AIAction_PlayAnimation", [Arg("Animation", ScriptType.Int, "The animation id."), Flags],
            AiNativeReturn.Void, 0x44D6E0),
        new("AIAction_PlaySound",
            [Arg("Sound", ScriptType.Text, "The sound definition's name."),
             Arg("Attached", ScriptType.Bool, "Play it on the soldier rather than where he stands."), Flags],
            AiNativeReturn.Void, 0x44D750),

        new("AIAction_MoveToEvent",
            [Arg("Run", ScriptType.Bool, "Stored as a byte beside the event's position; the runner sets the gait from it."), Flags],
            AiNativeReturn.Void, 0x44D7D0),

        new("AIAction_LookAtEvent",
            [Arg("Seconds", ScriptType.Real, "How long to keep looking."), Flags],
            AiNativeReturn.Void, 0x44D870),
        new("AIAction_Stunned",
            [Arg("Seconds", ScriptType.Real, "How long the stun lasts."), Flags],
            AiNativeReturn.Void, 0x44D8F0),
        new("AIAction_KickGrenade", [Flags], AiNativeReturn.Void, 0x44D960),
        new("AIAction_RunPanicking",
            [Arg("Seconds", ScriptType.Real, "How long to run."), Flags],
            AiNativeReturn.Void, 0x44DA00),
        new("AIAction_Idle", [Flags], AiNativeReturn.Void, 0x44DA80),
        new("AIAction_SetCombat", [Flags], AiNativeReturn.Void, 0x44DAE0),

        new("AIFunction_DefaultHandler", None, AiNativeReturn.Void, 0x44E060),
        new("AIFunction_RemoveAlarmActions", None, AiNativeReturn.Void, 0x44DBC0),
        new("AIFunction_SetViewLength", [Metres], AiNativeReturn.Void, 0x44DC40),
        new("AIFunction_SetAlarmViewLength", [Metres], AiNativeReturn.Void, 0x44DCD0),
        new("AIFunction_SetViewAlpha", [Degrees], AiNativeReturn.Void, 0x44DD30),
        new("AIFunction_SetViewGamma", [Degrees], AiNativeReturn.Void, 0x44DD90),
        new("AIFunction_SetSecondaryViewLength", [Metres], AiNativeReturn.Void, 0x44DDF0),
        new("AIFunction_SetSecondaryAlarmViewLength", [Metres], AiNativeReturn.Void, 0x44DE80),
        new("AIFunction_SetSecondaryViewAlpha", [Degrees], AiNativeReturn.Void, 0x44DEE0),
        new("AIFunction_SetSecondaryViewGamma", [Degrees], AiNativeReturn.Void, 0x44DF40),
        new("AIFunction_SetEventPriority",
            [Arg("Event", ScriptType.EnumOf(EventFamily), "The next event in the soldier's priority order.")],
            AiNativeReturn.Void, 0x44E0C0),
        new("AIFunction_SetInvulnerability", [Arg("On", ScriptType.Bool)], AiNativeReturn.Void, 0x44E150),
        new("AIFunction_SetInstantDeath", [Arg("On", ScriptType.Bool, "FALSE turns the head and neck one-shot off.")],
            AiNativeReturn.Void, 0x44E1B0),
        new("AIFunction_SetDeathAnimation", [Arg("Animation", ScriptType.Int, "The animation id.")], AiNativeReturn.Void, 0x44E210),
        new("AIFunction_SetAlarmTriggerID",
            [Arg("Task", ScriptType.TaskRef, "The switch that raises the alarm.")],
            AiNativeReturn.Void, 0x44E270),
        new("AIFunction_SetAlarmControlID",
            [Arg("Task", ScriptType.TaskRef, "The AlarmControl task.")],
            AiNativeReturn.Void, 0x44E2D0),
        new("AIFunction_SetAlarmAccess", [Arg("Access", ScriptType.EnumOf(AlarmAccessFamily))],
            AiNativeReturn.Void, 0x44E330),
        new("AIFunction_SetGunnerID",
            [Arg("Task", ScriptType.TaskRef, "The stationary gun to man.")],
            AiNativeReturn.Void, 0x44E390),
        new("AIFunction_SetScriptIntegerValue", [Arg("Slot", ScriptType.Int), Arg("Value", ScriptType.Int)],
            AiNativeReturn.Void, 0x44E6D0),
        new("AIFunction_SetScriptRealValue", [Arg("Slot", ScriptType.Int), Arg("Value", ScriptType.Real)],
            AiNativeReturn.Void, 0x44E790),

        new("AIFunction_GetAlarmTriggerID", None, AiNativeReturn.Int, 0x44E3F0),
        new("AIFunction_GetAlarmControlID", None, AiNativeReturn.Int, 0x44E430),
        new("AIFunction_GetAlarmAccess", None, AiNativeReturn.Int, 0x44E470),
        new("AIFunction_GetGunnerID", None, AiNativeReturn.Int, 0x44E4B0),
        new("AIFunction_GetAlarmControlStatus", None, AiNativeReturn.Int, 0x44E4F0),
        new("AIFunction_GetGunnerStatus", None, AiNativeReturn.Int, 0x44E5E0),
        new("AIFunction_GetScriptIntegerValue", [Arg("Slot", ScriptType.Int)],
            AiNativeReturn.Int, 0x44E740),
        new("AIFunction_GetCurrentEventType", None, AiNativeReturn.Int, 0x44DFA0),
        new("AIFunction_IsEventBehind", None, AiNativeReturn.Int, 0x44E860),
        new("AIFunction_GetScriptRealValue", [Arg("Slot", ScriptType.Int)],
            AiNativeReturn.Real, 0x44E800),
        new("AIFunction_GetRandomValue", [Arg("Maximum", ScriptType.Real)],
            AiNativeReturn.Real, 0x44E000),
        new("AIFunction_GetEventDistance", None, AiNativeReturn.Real, 0x44E930),
        new("AIFunction_GetAlarmTriggerDistance", None, AiNativeReturn.Real, 0x44E9B0),

        new("AIFunction_SetAnimationInterval",
            [Arg("Minimum seconds", ScriptType.Real), Arg("Random seconds", ScriptType.Real)],
            AiNativeReturn.Void, 0x44EAF0),
        new("AIFunction_AddAnimationEntry",
            [Arg("Animation", ScriptType.Int), Arg("Weight", ScriptType.Real)],
            AiNativeReturn.Void, 0x44EBB0),
        new("AIFunction_GetAnimationToPlay", None, AiNativeReturn.Int, 0x44ECB0),
        new("AIFunction_SendResponse", None, AiNativeReturn.Void, 0x44EE40)
    ];

    /// <summary>
    /// Returns the table itself, in declaration order, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<AiNative> Natives => NativeTable;

    /// <summary>
    /// Indexed by the integer value of an AiType, so entry i is the archetype for the type whose
    /// value is i. The 29 entries cover values 0 to 28; for example, value 7 gives Patrol and value
    /// 11 gives Guard. A new AiType member needs an entry at its position here.
    /// </summary>
    private static readonly AiArchetype[] ArchetypeTable =
    [
        AiArchetype.Rpg, AiArchetype.Gunner, AiArchetype.Sniper, AiArchetype.Anya,
        AiArchetype.Ekk, AiArchetype.Priboi, AiArchetype.Civilian,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard
    ];

    /// <summary>
    /// Both maps are built during type initialization. A duplicate native name or a clashing
    /// constant name throws there, and the first use of AiScriptApi then fails with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, AiNative> NativesByName = BuildNatives();
    private static readonly Dictionary<string, int> ConstantsByName = BuildConstants();

    /// <summary>
    /// Exposes the constant map as a read-only view with case-sensitive keys.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Constants => ConstantsByName;

    /// <summary>
    /// Path of the settings script, kept apart from the per-archetype scripts that ScriptPath
    /// names.
    /// </summary>
    public const string SettingsScriptPath = "LOCAL:common/ai/settings.qsc";

    /// <summary>
    /// Only the nine listed archetypes have a script. Any other value, including one cast from an
    /// out-of-range integer, throws instead of producing a path.
    /// </summary>
    public static string ScriptPath(AiArchetype archetype) => archetype switch
    {
        AiArchetype.Rpg => "LOCAL:common/ai/rpg.qsc",
        AiArchetype.Gunner => "LOCAL:common/ai/gunner.qsc",
        AiArchetype.Sniper => "LOCAL:common/ai/sniper.qsc",
        AiArchetype.Anya => "LOCAL:common/ai/anya.qsc",
        AiArchetype.Ekk => "LOCAL:common/ai/ekk.qsc",
        AiArchetype.Priboi => "LOCAL:common/ai/priboi.qsc",
        AiArchetype.Civilian => "LOCAL:common/ai/civilian.qsc",
        AiArchetype.Patrol => "LOCAL:common/ai/patrol.qsc",
        AiArchetype.Guard => "LOCAL:common/ai/guard.qsc",
        _ => throw new ArgumentOutOfRangeException(nameof(archetype), archetype, "Not a shipped archetype.")
    };

    /// <summary>
    /// Formats with the invariant culture so the id has no culture-dependent digits or sign; taskId
    /// 42 gives MISSION:AI/42.qsc.
    /// </summary>
    public static string MissionScriptPath(int taskId)
        => string.Create(CultureInfo.InvariantCulture, $"MISSION:AI/{taskId}.qsc");

    public static AiArchetype ArchetypeOf(AiType type)
    {
        // The enum is cast to its integer and bounds-checked by hand, because an AiType cast from
        // any int can fall outside the table. Negative values and values of 29 or more throw.
        int index = (int)type;
        if (index < 0 || index >= ArchetypeTable.Length)
            throw new ArgumentOutOfRangeException(nameof(type), type, "Not a registered AI type.");
        return ArchetypeTable[index];
    }

    /// <summary>
    /// Lookup is ordinal and case-sensitive. On a miss, native is null despite its non-nullable
    /// type, so callers must check the return value before using it.
    /// </summary>
    public static bool TryGetNative(string name, out AiNative native)
        => NativesByName.TryGetValue(name, out native!);

    /// <summary>
    /// On a miss, value is 0, which cannot be told apart from a constant whose value is 0, so only
    /// the return value signals success.
    /// </summary>
    public static bool TryGetConstant(string name, out int value)
        => ConstantsByName.TryGetValue(name, out value);

    /// <summary>
    /// Shortens the table entries; doc defaults to null for parameters listed without a
    /// description.
    /// </summary>
    private static NativeParameter Arg(string name, ScriptType type, string? doc = null)
        => new(name, type, doc);

    private static Dictionary<string, AiNative> BuildNatives()
    {
        // Ordinal comparison makes name matching exact and culture-independent, so aiaction_idle
        // does not find AIAction_Idle.
        var dictionary = new Dictionary<string, AiNative>(StringComparer.Ordinal);
        foreach (AiNative native in NativeTable)
            if (!dictionary.TryAdd(native.Name, native))
                throw new InvalidOperationException($"'{native.Name}' is registered twice.");
        return dictionary;
    }

    private static Dictionary<string, int> BuildConstants()
    {
        // Fixed entries go in first. The loops below use Add, which throws ArgumentException if a
        // generated name repeats one already present.
        var dictionary = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["AIACTIONFLAG_NONE"] = (int)AiActionFlagWord.None,
            ["AIACTIONFLAG_PUSHABLE"] = (int)AiActionFlagWord.Pushable,
            ["AIALARMACCESS_BEFORECOMBAT"] = (int)AiAlarmAccess.BeforeCombat,
            ["AIALARMACCESS_AFTERCOMBAT"] = (int)AiAlarmAccess.AfterCombat,
            ["HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE"] = GunshotRange,
            ["HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE"] = SilencedGunshotRange
        };
        // Every AiEvent member gets an AIEVENT_ constant, so new members reach scripts without any
        // change to this method.
        foreach (AiEvent value in Enum.GetValues<AiEvent>())
            dictionary.Add(EventName(value), (int)value);
        // Likewise, each AiType member becomes an AITYPE_ constant whose value is the same integer
        // that ArchetypeOf indexes with.
        foreach (AiType value in Enum.GetValues<AiType>())
            dictionary.Add(TypeName(value), (int)value);
        return dictionary;
    }

    /// <summary>The enum's name upper-cased behind AIEVENT_; only AlertResponse keeps a separator.</summary>
    public static string EventName(AiEvent value)
        => value == AiEvent.AlertResponse ? "AIEVENT_ALERT_RESPONSE" : "AIEVENT_" + value.ToString().ToUpperInvariant();

    public static string TypeName(AiType value)
    {
        // Splits the Pascal-case member name at each capital after the first and upper-cases it,
        // so a name such as AbcDef becomes AITYPE_ABC_DEF. Runs of capitals split at every letter,
        // so ABc becomes AITYPE_A_BC. Digits are not upper-case and get no separator.
        string pascal = value.ToString();
        // The capacity covers the seven-character prefix plus room for five underscores; longer
        // results simply grow the builder.
        var builder = new StringBuilder("AITYPE_", pascal.Length + 12);
        for (int i = 0; i < pascal.Length; i++)
        {
            // i > 0 stops the first capital from adding an underscore straight after the prefix's
            // own.
            if (i > 0 && char.IsUpper(pascal[i]))
                builder.Append('_');
            builder.Append(char.ToUpperInvariant(pascal[i]));
        }
        return builder.ToString();
    }
}
