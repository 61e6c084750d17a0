namespace GarnoVik.Game.Ai;

/// <summary>
/// The scripted AI's published surface: the engine's AIFunctions and AIActions, and the constants and
/// per-archetype script sources their script text names (SCRIPTED_AI.md §7 for the tables). This
/// is the API, not its state: how an instance reacts to anything is <see cref="Model.AiBehavior"/>'s to do.
/// </summary>
public static class AiScriptApi
{
    /// <summary>A gunshot's hearing range, in world units.</summary>
    public const int GunshotRange = 30 << 12;

    /// <summary>A silenced shot's, in world units.</summary>
    public const int SilencedGunshotRange = 1 << 12;

    /// <summary>The settings script every archetype opens with.</summary>
    public const string SettingsScriptPath = "LOCAL:common/ai/settings.qsc";

    // The natives dispatcher's whole surface, in its own order: 18 AIActions and 37 AIFunctions.
    // The level library's scripts call anything else (AIFunction_SetFighterID, AIFunction_SetPilotID,
    // AIAction_Look, ...), but only ever in paths the game never reaches for an AI task; see §7.4.
    private static readonly AiNative[] NativeTable =
    [
        new("AIAction_Patrol", 3, AiNativeReturn.Void, 0x44D0E0),
        new("AIAction_Combat", 1, AiNativeReturn.Void, 0x44D160),
        new("AIAction_Dead", 1, AiNativeReturn.Void, 0x44D260),
        new("AIAction_FallFlat", 2, AiNativeReturn.Void, 0x44D2C0),
        new("AIAction_Activate", 3, AiNativeReturn.Void, 0x44D420),
        new("AIAction_WalkToNode", 2, AiNativeReturn.Void, 0x44D4A0),
        new("AIAction_RunToNode", 2, AiNativeReturn.Void, 0x44D510),
        new("AIAction_FireAtNode", 5, AiNativeReturn.Void, 0x44D580),
        new("AIAction_FireAtTask", 5, AiNativeReturn.Void, 0x44D630),
        new("AIAction_PlayAnimation", 2, AiNativeReturn.Void, 0x44D6E0),
        new("AIAction_PlaySound", 3, AiNativeReturn.Void, 0x44D750),
        new("AIAction_MoveToEvent", 2, AiNativeReturn.Void, 0x44D7D0),
        new("AIAction_LookAtEvent", 2, AiNativeReturn.Void, 0x44D870),
        new("AIAction_Stunned", 2, AiNativeReturn.Void, 0x44D8F0),
        new("AIAction_KickGrenade", 1, AiNativeReturn.Void, 0x44D960),
        new("AIAction_RunPanicking", 2, AiNativeReturn.Void, 0x44DA00),
        new("AIAction_Idle", 1, AiNativeReturn.Void, 0x44DA80),
        new("AIAction_SetCombat", 1, AiNativeReturn.Void, 0x44DAE0),
        new("AIFunction_DefaultHandler", 0, AiNativeReturn.Void, 0x44E060),
        new("AIFunction_RemoveAlarmActions", 0, AiNativeReturn.Void, 0x44DBC0),
        new("AIFunction_SetViewLength", 1, AiNativeReturn.Void, 0x44DC40),
        new("AIFunction_SetAlarmViewLength", 1, AiNativeReturn.Void, 0x44DCD0),
        new("AIFunction_SetViewAlpha", 1, AiNativeReturn.Void, 0x44DD30),
        new("AIFunction_SetViewGamma", 1, AiNativeReturn.Void, 0x44DD90),
        new("AIFunction_SetSecondaryViewLength", 1, AiNativeReturn.Void, 0x44DDF0),
        new("AIFunction_SetSecondaryAlarmViewLength", 1, AiNativeReturn.Void, 0x44DE80),
        new("AIFunction_SetSecondaryViewAlpha", 1, AiNativeReturn.Void, 0x44DEE0),
        new("AIFunction_SetSecondaryViewGamma", 1, AiNativeReturn.Void, 0x44DF40),
        new("AIFunction_SetEventPriority", 1, AiNativeReturn.Void, 0x44E0C0),
        new("AIFunction_SetInvulnerability", 1, AiNativeReturn.Void, 0x44E150),
        new("AIFunction_SetInstantDeath", 1, AiNativeReturn.Void, 0x44E1B0),
        new("AIFunction_SetDeathAnimation", 1, AiNativeReturn.Void, 0x44E210),
        new("AIFunction_SetAlarmTriggerID", 1, AiNativeReturn.Void, 0x44E270),
        new("AIFunction_SetAlarmControlID", 1, AiNativeReturn.Void, 0x44E2D0),
        new("AIFunction_SetAlarmAccess", 1, AiNativeReturn.Void, 0x44E330),
        new("AIFunction_SetGunnerID", 1, AiNativeReturn.Void, 0x44E390),
        new("AIFunction_SetScriptIntegerValue", 2, AiNativeReturn.Void, 0x44E6D0),
        new("AIFunction_SetScriptRealValue", 2, AiNativeReturn.Void, 0x44E790),
        new("AIFunction_GetAlarmTriggerID", 0, AiNativeReturn.Int, 0x44E3F0),
        new("AIFunction_GetAlarmControlID", 0, AiNativeReturn.Int, 0x44E430),
        new("AIFunction_GetAlarmAccess", 0, AiNativeReturn.Int, 0x44E470),
        new("AIFunction_GetGunnerID", 0, AiNativeReturn.Int, 0x44E4B0),
        new("AIFunction_GetAlarmControlStatus", 0, AiNativeReturn.Int, 0x44E4F0),
        new("AIFunction_GetGunnerStatus", 0, AiNativeReturn.Int, 0x44E5E0),
        new("AIFunction_GetScriptIntegerValue", 1, AiNativeReturn.Int, 0x44E740),
        new("AIFunction_GetCurrentEventType", 0, AiNativeReturn.Int, 0x44DFA0),
        new("AIFunction_IsEventBehind", 0, AiNativeReturn.Int, 0x44E860),
        new("AIFunction_GetScriptRealValue", 1, AiNativeReturn.Real, 0x44E800),
        new("AIFunction_GetRandomValue", 1, AiNativeReturn.Real, 0x44E000),
        new("AIFunction_GetEventDistance", 0, AiNativeReturn.Real, 0x44E930),
        new("AIFunction_GetAlarmTriggerDistance", 0, AiNativeReturn.Real, 0x44E9B0),
        new("AIFunction_SetAnimationInterval", 2, AiNativeReturn.Void, 0x44EAF0),
        new("AIFunction_AddAnimationEntry", 2, AiNativeReturn.Void, 0x44EBB0),
        new("AIFunction_GetAnimationToPlay", 0, AiNativeReturn.Int, 0x44ECB0),
        new("AIFunction_SendResponse", 0, AiNativeReturn.Void, 0x44EE40),
    ];

    // Indexed by (int)AiType.
    private static readonly AiArchetype[] ArchetypeTable =
    [
        AiArchetype.Rpg, AiArchetype.Gunner, AiArchetype.Sniper, AiArchetype.Anya, AiArchetype.Ekk,
        AiArchetype.Priboi, AiArchetype.Civilian,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard,
        AiArchetype.Patrol, AiArchetype.Patrol, AiArchetype.Patrol,
        AiArchetype.Guard, AiArchetype.Guard, AiArchetype.Guard,
    ];

    /// <summary>
    /// Built when the class is first used, and it throws if the table holds a name twice, so a
    /// duplicate row stops the whole API from loading.
    /// </summary>
    private static readonly Dictionary<string, AiNative> NativesByName = BuildNatives();

    /// <summary>
    /// This is built after NativesByName in textual order, and it has no link to the native table.
    /// </summary>
    private static readonly Dictionary<string, int> ConstantsByName = BuildConstants();

    /// <summary>Every native call the dispatcher accepts.</summary>
    public static IReadOnlyList<AiNative> Natives => NativeTable;

    /// <summary>
    /// The constants the script sources spell by name, with the values their Constants Table entries
    /// carry: the four flag and alarm access constants and the two range constants.
    /// <c>AITYPE_*</c> and <c>AIEVENT_*</c> are registered here too.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Constants => ConstantsByName;

    /// <summary>
    /// The archetype script an instance of the given type gets its behavior from: both the script a free
    /// task runs and the one its <see cref="AiInstanceData"/>'s <c>SetAIType</c> names (SCRIPTED_AI.md §12.2).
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
        _ => throw new ArgumentOutOfRangeException(nameof(archetype), archetype, "Not a shipped archetype."),
    };

    /// <summary>
    /// A mission's own script for an instance: the script a type filed under the <c>AI/</c> directory
    /// overrides its archetype's with, keyed by the instance's <see cref="AiInstanceData"/> task id.
    /// </summary>
    public static string MissionScriptPath(int taskId) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"MISSION:AI/{taskId}.qsc");

    /// <summary>
    /// Maps an <c>AITYPE_*</c> value to the archetype whose script decides its behavior: the per-type
    /// source switch's own selection.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> has no entry in the table.</exception>
    public static AiArchetype ArchetypeOf(AiType type)
    {
        var index = (int)type;
        // The bounds are checked by hand because an undefined enum value cast to int can fall
        // outside the table. The order of the table must follow the order of the AiType values.
        if (index < 0 || index >= ArchetypeTable.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(type), type, "Not a registered AI type.");
        }

        return ArchetypeTable[index];
    }

    /// <summary>Looks a native up by its script name; its probe is case-sensitive.</summary>
    public static bool TryGetNative(string name, out AiNative native) => NativesByName.TryGetValue(name, out native);

    /// <summary>Resolves a constant's value; its probe is case-sensitive.</summary>
    public static bool TryGetConstant(string name, out int value) => ConstantsByName.TryGetValue(name, out value);

    private static Dictionary<string, AiNative> BuildNatives()
    {
        var result = new Dictionary<string, AiNative>(StringComparer.Ordinal);
        foreach (var native in NativeTable)
        {
            if (!result.TryAdd(native.Name, native))
            {
                throw new InvalidOperationException($"'{native.Name}' is registered twice.");
            }
        }

        return result;
    }

    private static Dictionary<string, int> BuildConstants()
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["AIACTIONFLAG_NONE"] = 0,
            ["AIACTIONFLAG_PUSHABLE"] = 1,
            ["AIALARMACCESS_BEFORECOMBAT"] = 0,
            ["AIALARMACCESS_AFTERCOMBAT"] = 1,
            ["HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE"] = GunshotRange,
            ["HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE"] = SilencedGunshotRange,
        };

        foreach (var value in Enum.GetValues<AiEvent>())
        {
            // Add throws when two names clash, so if an event or type name produced the same text
            // as one of the fixed constants, the table would fail to build.
            result.Add(EventName(value), (int)value);
        }

        foreach (var value in Enum.GetValues<AiType>())
        {
            result.Add(TypeName(value), (int)value);
        }

        return result;
    }

    /// <summary>The script name an <c>AIEVENT_*</c> constant goes by (SCRIPTED_AI.md §12.3).</summary>
    public static string EventName(AiEvent value)
    {
        // AlertResponse is named by hand because upper-casing alone would give
        // AIEVENT_ALERTRESPONSE, with no underscore.
        return value == AiEvent.AlertResponse ? "AIEVENT_ALERT_RESPONSE" : "AIEVENT_" + value.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// The script name an <c>AITYPE_*</c> constant goes by: the enum member's, upper-cased, with an
    /// underscore between the words of a multiword name (<c>doc/analysis/SCRIPTED_AI.md</c> §12).
    /// </summary>
    public static string TypeName(AiType value)
    {
        var name = value.ToString();
        // The capacity is only a hint: 7 for the prefix plus room for the underscores. A longer
        // name just makes the builder grow.
        var builder = new System.Text.StringBuilder("AITYPE_", name.Length + 12);

        for (var i = 0; i < name.Length; i++)
        {
            // Example: a member named HeavyGuard comes out as AITYPE_HEAVY_GUARD. A run of
            // capitals such as RPG gets an underscore before each one after the first.
            if (i > 0 && char.IsUpper(name[i]))
            {
                _ = builder.Append('_');
            }

            _ = builder.Append(char.ToUpperInvariant(name[i]));
        }

        return builder.ToString();
    }
}
