using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
///     The IGI2 mission AI native constants as a registerable set.
/// </summary>
public static class Igi2AiConstants
{
    /// <summary>
    ///     The target AI type constants, slot-ascending.
    /// </summary>
    public static IReadOnlyList<string> AiTypes { get; } =
    [
        "HUMANAI_TYPE_C1_NORMAL_SOLDIER",
        "HUMANAI_TYPE_C1_TOUGH_SOLDIER",
        "HUMANAI_TYPE_C2_NORMAL_SOLDIER",
        "HUMANAI_TYPE_C2_TOUGH_SOLDIER",
        "HUMANAI_TYPE_C3_NORMAL_SOLDIER",
        "HUMANAI_TYPE_C3_TOUGH_SOLDIER"
    ];

    /// <summary>
    ///     The target animation-class constants, slot-ascending.
    /// </summary>
    public static IReadOnlyList<string> AnimTypes { get; } =
    [
        "HUMANAI_ANIMTYPE_CIVILIAN",
        "HUMANAI_ANIMTYPE_PRIBOY_RIFLE",
        "HUMANAI_ANIMTYPE_SOLDIER_RIFLE",
        "HUMANAI_ANIMTYPE_PRIBOY_PISTOL",
        "HUMANAI_ANIMTYPE_SOLDIER_PISTOL",
        "HUMANAI_ANIMTYPE_PRIBOI_SUBMACHINEGUN",
        "HUMANAI_ANIMTYPE_SOLDIER_SUBMACHINEGUN"
    ];

    /// <summary>
    ///     The squad AI routine constants, slot-ascending.
    /// </summary>
    public static IReadOnlyList<string> SquadTypes { get; } =
    [
        "AIType_Defensive",
        "AIType_Offensive",
        "AIType_OnVehicle"
    ];

    /// <summary>
    ///     Every mission AI native constant as (name, value):
    ///     the typed tables at slot ordinal, the standalone
    ///     constants at source values.
    /// </summary>
    public static IReadOnlyList<(string Name, int Value)> Values { get; } = Build();

    /// <summary>
    ///     Register every mission AI native constant on
    ///     <paramref name="natives" />.
    /// </summary>
    public static void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Registration follows the order of Values, which holds duplicate numbers under different
        // names, so every name is registered even when values repeat.
        foreach ((var name, var value) in Values)
        {
            natives.RegisterConstant(name, value);
        }
    }

    private static (string, int)[] Build()
    {
        List<(string Name, int Value)> v = [];

        // Each event's value is its index here, so this order defines the AIEVENT ordinals; the
        // Igi2AiEvent constants (AlarmOn 7, HandleWeapon 44, CameraAlarmUpdate 45) must stay in
        // step with it.
        string[] events =
        [
            "AIEVENT_CREATE", "AIEVENT_DELETE", "AIEVENT_DEAD", "AIEVENT_ANIMATION",
            "AIEVENT_IDLE", "AIEVENT_ALERT", "AIEVENT_ALERT_RESPONSE", "AIEVENT_ALARMON",
            "AIEVENT_ALARMOFF", "AIEVENT_WALK", "AIEVENT_GROUNDIMPACT", "AIEVENT_DOOR",
            "AIEVENT_FENCE", "AIEVENT_LADDER", "AIEVENT_TAKINGDAMAGE", "AIEVENT_GUNSHOT",
            "AIEVENT_GRENADETHROWN", "AIEVENT_GRENADELAND", "AIEVENT_FLASHBANG", "AIEVENT_GUNSHOTMISS",
            "AIEVENT_EXPLOSION", "AIEVENT_ENEMYDETECTION", "AIEVENT_FRIENDLYDETECTION", "AIEVENT_FRIENDLY_GUNSHOT",
            "AIEVENT_DEATH_CRY", "AIEVENT_BACKUP_REQUEST", "AIEVENT_SEENSOMETHING", "AIEVENT_LOSTSIGHTOFENEMY",
            "AIEVENT_SQUADCOMMAND", "AIEVENT_INQUIRETIMEOUT", "AIEVENT_SQUADCOMBATIDLE", "AIEVENT_WOUNDED_CRY",
            "AIEVENT_PATROLCOMMANDPROCESSED", "AIEVENT_ENEMYDETECTION_NO_LOF", "AIEVENT_FRIENDLY_DYING",
            "AIEVENT_DESTROYED_CAMERA", "AIEVENT_FRIENDLY_DAMAGE_SEEN", "AIEVENT_GRENADESHOUT",
            "AIEVENT_DANGERSTATETIMEOUT", "AIEVENT_VISUAL_GUNSHOT", "AIEVENT_DONELOOKING",
            "AIEVENT_DISTRESSCALL", "AIEVENT_BULLETIMPACT", "AIEVENT_SEARCHOVER", "AIEVENT_HANDLEWEAPON",
            "AIEVENT_CAMERAALARMUPDATE", "AIEVENT_REACTTOSUSPICION"
        ];

        for (var i = 0; i < events.Length; i++)
        {
            v.Add((events[i], i));
        }

        // These values are not ordinals: NODECRITERIA values are bit flags (1, 2, 4, 8), and the
        // ranges are distances, with the cannon range equal to the plain gunshot range.
        v.AddRange(
        [
            // Families the ordinal pattern breaks at
            ("NODECRITERIA_VEHICLE", 1),
            ("NODECRITERIA_DOOR", 2),
            ("NODECRITERIA_VIEW", 4),
            ("NODECRITERIA_STAIR", 8),

            ("AIACTIONFLAG_NONE", 0),
            ("AIACTIONFLAG_PUSHABLE", 1),

            ("HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE", 20480),
            ("HUMANAI_DETECTIONEVENT_GUNSHOT_PISTOL_RANGE", 204800),
            ("HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE", 409600),
            ("HUMANAI_DETECTIONEVENT_CANNON_RANGE", 409600)
        ]);

        // AI types, animation types and the lists below each restart numbering at 0, so values
        // overlap across families; only the name identifies the family.
        for (var i = 0; i < AiTypes.Count; i++)
        {
            v.Add((AiTypes[i], i));
        }

        for (var i = 0; i < AnimTypes.Count; i++)
        {
            v.Add((AnimTypes[i], i));
        }

        // PRIBOY and SOLDIER reuse the values of the rifle entries (1 and 2), and the look-around
        // pattern skips value 2.
        v.AddRange(
        [
            // The two ordinal exceptions
            ("HUMANAI_ANIMTYPE_PRIBOY", 1),
            ("HUMANAI_ANIMTYPE_SOLDIER", 2),
            ("AIALARMACCESS_BEFORECOMBAT", 0),
            ("AIALARMACCESS_AFTERCOMBAT", 1),
            ("AILOOKAROUND_PATTERN_180_CLOCKWISE", 0),
            ("AILOOKAROUND_PATTERN_90_CLOCKWISE_QUICK", 1),
            ("AILOOKAROUND_PATTERN_180_COUNTERCLOCKWISE", 3),
            ("AILOOKAROUND_PATTERN_360_SLOW", 4),
            ("AILOOKAROUND_PATTERN_360_FAST", 5)
        ]);

        string[] states =
        [
            "AISquadState_Idle", "AISquadState_HoldArea", "AISquadState_Inquire",
            "AISquadState_SearchArea", "AISquadState_Move", "AISquadState_Leapfrog",
            "AISquadState_Patrol", "AISquadState_MoveSearchInDirection",
            "AISquadState_LookSearchInDirection", "AISquadState_Danger"
        ];

        // Squad states are numbered by position from 0 to 9.
        for (var i = 0; i < states.Length; i++)
        {
            v.Add((states[i], i));
        }

        string[] voices =
        [
            "AIVoice_HurryUp", "AIVoice_Acknowledge", "AIVoice_HoldArea", "AIVoice_SearchArea",
            "AIVoice_RaiseAlarm", "AIVoice_ManStationaryGun", "AIVoice_EnemySpotted",
            "AIVoice_EnemyFound", "AIVoice_EnemyDetected", "AIVoice_GunShotHeard",
            "AIVoice_WhatsThat", "AIVoice_Engaging", "AIVoice_Grenade", "AIVoice_LostTarget",
            "AIVoice_TakeCover", "AIVoice_Stop", "AIVoice_BackToIdle", "AIVoice_FalseAlarm",
            "AIVoice_ManDown"
        ];

        // Voices are numbered by position from 0 to 18.
        for (var i = 0; i < voices.Length; i++)
        {
            v.Add((voices[i], i));
        }

        return [.. v];
    }
}

/// <summary>
///     One IGI2 AI event. <see cref="Event" /> is the ordinal in
///     the mission's <c>AIEVENT_*</c> numbering.
/// </summary>
public readonly record struct Igi2AiEvent(
    int Event,
    int Team,
    int Flags,
    float Radius,
    Vector3d? Position,
    Vector3f Direction,
    object? Originator,
    object? Reference = null,
    object? Specific = null)
{
    // ── IGI2 event ordinals ──────────────────────────────────

    /// <summary><c>AIEVENT_ALARMON</c> ordinal.</summary>
    public const int AlarmOn = 7;

    /// <summary><c>AIEVENT_ALARMOFF</c> ordinal.</summary>
    public const int AlarmOff = 8;

    /// <summary><c>AIEVENT_DESTROYED_CAMERA</c> ordinal.</summary>
    public const int DestroyedCamera = 35;

    /// <summary><c>AIEVENT_CAMERAALARMUPDATE</c> ordinal.</summary>
    public const int CameraAlarmUpdate = 45;

    /// <summary><c>AIEVENT_HANDLEWEAPON</c> ordinal.</summary>
    public const int HandleWeapon = 44;

    /// <summary><c>AIEVENT_DOOR</c> ordinal.</summary>
    public const int Door = 11;

    /// <summary><c>AIEVENT_FENCE</c> ordinal.</summary>
    public const int Fence = 12;

    /// <summary><c>AIEVENT_LADDER</c> ordinal.</summary>
    public const int Ladder = 13;

    /// <summary><c>AIEVENT_WALK</c> ordinal.</summary>
    public const int Walk = 9;

    /// <summary><c>AIEVENT_GROUNDIMPACT</c> ordinal.</summary>
    public const int GroundImpact = 10;

    /// <summary><c>AIEVENT_TAKINGDAMAGE</c> ordinal.</summary>
    public const int TakingDamage = 14;

    /// <summary><c>AIEVENT_GUNSHOTMISS</c> ordinal.</summary>
    public const int GunShotMiss = 19;

    /// <summary><c>AIEVENT_DEATH_CRY</c> ordinal.</summary>
    public const int DeathCry = 24;

    /// <summary><c>AIEVENT_WOUNDED_CRY</c> ordinal.</summary>
    public const int WoundedCry = 31;

    /// <summary><c>AIEVENT_FRIENDLY_DYING</c> ordinal.</summary>
    public const int FriendlyDying = 34;

    /// <summary><c>AIEVENT_FRIENDLY_DAMAGE_SEEN</c> ordinal.</summary>
    public const int FriendlyDamageSeen = 36;

    /// <summary><c>AIEVENT_GRENADESHOUT</c> ordinal.</summary>
    public const int GrenadeShout = 37;

    /// <summary>
    ///     Decode a shared human AI event into the IGI2 event;
    ///     <see langword="false" /> when its type maps to no IGI2
    ///     ordinal. Types 0–6 keep their value, 8–23 (but 20) move
    ///     one down; 7, 20, negative types and types above 23 are
    ///     dropped.
    /// </summary>
    public static bool TryFromShared(in HumanAiEvent shared, out Igi2AiEvent aiEvent)
    {
        aiEvent = default;
        // Shared type 7 has no counterpart and 20 is dropped; types 8–23 then shift down, so
        // shared 8 becomes ordinal 7 (AlarmOn) and shared 23 becomes 22.
        var ordinal = shared.Type switch
        {
            < 0 => -1,
            < 7 => shared.Type,
            7 or 20 => -1,
            <= 23 => shared.Type - 1,
            _ => -1
        };

        if (ordinal < 0)
        {
            return false;
        }

        // Source becomes the originator and Subject the reference; no specific object is carried.
        aiEvent = new Igi2AiEvent(
            ordinal,
            shared.Team,
            shared.Flags,
            shared.Radius,
            shared.Position,
            shared.Direction,
            shared.Source,
            shared.Subject);

        return true;
    }

    /// <summary>
    ///     Produce the IGI2 event(s) a shared human AI event emits.
    ///     A gunshot yields the gunshot event and its friendly-gunshot
    ///     sibling, led by a visual-gunshot event at radius 614400
    ///     when the radius exceeds the silenced range. A door event
    ///     with a direction yields a bullet-impact event facing the
    ///     other way. Anything else goes through
    ///     <see cref="TryFromShared" />.
    /// </summary>
    public static IReadOnlyList<Igi2AiEvent> FromShared(in HumanAiEvent shared)
    {
        // Copied once since both special cases and the reversal read it.
        var direction = shared.Direction;

        // Gunshot: branch A at flags 1090, branch B at flags 1314,
        // both at the same position/source/reference
        if (shared.Type == 16)
        {
            // Ordinal 15 is AIEVENT_GUNSHOT; the source fills both originator and reference.
            var branchA = new Igi2AiEvent(
                15,
                shared.Team,
                1090,
                shared.Radius,
                shared.Position,
                direction,
                shared.Source,
                shared.Source);

            // Ordinal 23 is AIEVENT_FRIENDLY_GUNSHOT; only event and flags differ from branch A.
            var branchB = branchA with
            {
                Event = 23,
                Flags = 1314
            };

            // Beyond HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE a
            // visual-gunshot event at the constant radius 614400 leads.
            if (shared.Radius > 20480f)
            {
                // Ordinal 39 is AIEVENT_VISUAL_GUNSHOT; it comes first in the list, ahead of the
                // two gunshot events.
                return
                [
                    branchA with { Event = 39, Flags = 706, Radius = 614400f },
                    branchA,
                    branchB
                ];
            }

            return [branchA, branchB];
        }

        // A door event with a direction becomes a bullet-impact
        // event whose direction is reversed
        if (shared.Type == Door + 1 &&
            (direction.X != 0f ||
             direction.Y != 0f ||
             direction.Z != 0f))
        {
            // Ordinal 42 is AIEVENT_BULLETIMPACT, with a fixed radius of 40960 regardless of the
            // shared radius. The check compares shared.Type with shared type 12, one above the IGI2 Door ordinal 11. A zero
            // direction skips this case and falls through to TryFromShared.
            return
            [
                new Igi2AiEvent(
                    42,
                    shared.Team,
                    1026,
                    40960f,
                    shared.Position,
                    new Vector3f(
                        -direction.X,
                        -direction.Y,
                        -direction.Z),
                    shared.Source)
            ];
        }

        return TryFromShared(shared, out var ai) ? [ai] : [];
    }

    /// <summary>
    ///     Encode this IGI2 event back into the shared event for
    ///     re-dispatch: ordinals 0–6 keep their value, 7–22 move one
    ///     up. Events that map to no shared type, or to type 20,
    ///     are not encoded.
    /// </summary>
    public bool TryToShared(out HumanAiEvent shared)
    {
        shared = default;
        // The inverse of TryFromShared: ordinal 7 (AlarmOn) encodes to shared 8 and 22 to 23;
        // ordinals 23 and above, such as the gunshot and camera events, have no shared type.
        var ordinal = Event switch
        {
            >= 0 and < 7 => Event,
            >= 7 and < 23 => Event + 1,
            _ => -1
        };
        // Ordinal 19 would encode to shared 20, which TryFromShared drops, so it is refused here
        // to keep the round trip consistent.
        if (ordinal < 0 ||
            ordinal == 20)
        {
            return false;
        }

        // Originator and reference pass through only when they are GameTask instances, otherwise
        // they become null; this event rides along as the payload.
        shared = new HumanAiEvent(
            ordinal,
            Team,
            Flags,
            Radius,
            Position,
            Originator as GameTask,
            Reference as GameTask,
            this,
            Direction);

        return true;
    }
}
