/*
 * Builds a fixed 239-slot table of animation clips for one weapon. Each slot's base clip name is
 * looked up in the library against the rig using progressively less specific names. A
 * weapon-specific clip overrides a family clip, which overrides the plain base clip, and
 * stand_lowerbody is the final candidate. The base names live in a static array whose position is
 * the slot number, so it must hold exactly Count entries, and its order is what slot constants
 * such as LowerWeapon and LowerWeaponLyingFlat depend on. Several names repeat across slots, so
 * distinct slots can resolve to the same clip.
 */
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
///     The 239-slot weapon-type animation table.
///     Each slot holds one <see cref="Igi2AnimationClip" /> after
///     the per-weapon rebind.
/// </summary>
public static class Igi2WeaponTypeAnims
{
    /// <summary>Table size.</summary>
    public const int Count = 239;

    /// <summary>Slot of the first <c>weaponraise</c> clip.</summary>
    public const int LowerWeapon = 233;

    /// <summary>Slot of the first <c>lieflat_weaponraise</c> clip.</summary>
    public const int LowerWeaponLyingFlat = 235;

    /// <summary>Whole-catalogue literal fallback.</summary>
    public const string LastResort = "stand_lowerbody";

    /// <summary>The 239 base clip names, slot-ascending.</summary>
    public static IReadOnlyList<string> BaseNames => Names;

    /// <summary>
    ///     Build the 239-slot per-weapon rebind; for each base
    ///     <c>N</c> the winner is the first of
    ///     <c>N_&lt;weapon&gt;</c> → <c>N_&lt;family&gt;</c> →
    ///     <c>N</c> → <see cref="LastResort" />.
    /// </summary>
    public static Igi2AnimationClip[] BuildTable(
        Igi2AnimationLibrary library,
        Igi2BoneHierarchy rig,
        string weaponAnimName,
        Igi2WeaponAnimFamily family)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(rig);
        // The weapon name is required because it forms the first and most specific lookup
        // candidate for every slot.
        ArgumentNullException.ThrowIfNull(weaponAnimName);

        // The family value is cast and used directly as an index into Families, so its numeric
        // value must lie in 0–9. Any other value throws IndexOutOfRangeException before any lookup
        // runs.
        var familyName = Families[(int)family];
        // A new array is allocated on every call, so each caller owns its table and can change it
        // without affecting tables built for other weapons.
        var table = new Igi2AnimationClip[Count];

        // Each slot resolves independently. Slots whose base names repeat repeat the same four
        // lookups: 0 and 56 are both stand, and 233 and 234 are both weaponraise.
        for (var i = 0; i < Count; i++)
        {
            // The base name for slot i; the numbered markers in BuildNames give the slot of the
            // first name on each row.
            var baseName = Names[i];
            // Only the weapon candidate is lower-cased, so a weapon name given as MyGun still
            // matches fire_mygun; the family and base names are already lower case. For slot 78
            // (fire) with family value 0, the candidates are fire_mygun, fire_rifle, fire, then
            // stand_lowerbody, and the first non-null result wins. If every earlier candidate
            // misses, the slot holds whatever the LastResort lookup returns.
            table[i]
                = library.Find(rig, $"{baseName}_{weaponAnimName}".ToLowerInvariant())
                  ?? library.Find(rig, $"{baseName}_{familyName}")
                  ?? library.Find(rig, baseName)
                  ?? library.Find(rig, LastResort);
        }

        return table;
    }

    /// <summary>
    /// Suffixes are indexed by the family's integer value, so their order must match that type's
    /// numbering; BuildTable relies on position alone.
    /// </summary>
    private static readonly string[] Families =
    [
        "rifle", "pistol", "shotgun", "knife", "grenade",
        "binocular", "medipack", "mine", "bomb", "special"
    ];

    /// <summary>
    /// Built once during static initialisation. Its length must equal Count, because BuildTable
    /// indexes it for every slot from 0 to Count − 1 and a shorter array would throw there. Since
    /// BaseNames returns this same array, it is shared rather than copied.
    /// </summary>
    private static readonly string[] Names = BuildNames();

    /// <summary>Slot-ascending base clip names.</summary>
    private static string[] BuildNames()
        =>
        [
            // 000
            "stand", "stand_turn_mp_shuffle", "stand_lowerbody", "civilian_walk", "stand_run_fwd_full",
            // 005
            "stand_run_forward", "stand_run_left", "stand_run_right", "stand_run_forward_left", "stand_run_forward_right",
            // 010
            "stand_run_backward", "stand_run_backward_left", "stand_run_backward_right", "stand_walk_forward", "stand_walk_left",
            // 015
            "stand_walk_right", "stand_walk_forward_left", "stand_walk_forward_right", "stand_walk_backward", "stand_walk_backward_left",
            // 020
            "stand_walk_backward_right", "stand_fire_stationarygun", "stand_roll_left_to_kneel", "stand_roll_right_to_kneel", "stand_to_kneel",
            // 025
            "stand_to_flat", "stand_run_panick", "stand_kick_grenade", "stand_alert", "stand_look_about_stunned",
            // 030
            "stand_flashbang_stunned", "stand_salute", "stand_talk1", "stand_talk2", "stand_bugged_by_fly",
            // 035
            "stand_clean_weapon", "stand_sneze", "stand_wipe_nose", "stand_streatch_neck", "stand_scratch_ass",
            // 040
            "stand_clean_weapon", "stand_brush_pants", "stand_loose", "stand_inspect_weapon", "stand_study_ground",
            // 045
            "stand_walk_look_about", "stand_throw_grenade", "stand_lowthrow_grenade", "stand_close_combat", "stand_walk_unarmed",
            // 050
            "stand_run_unarmed", "stand_unarmed", "running_jump", "stand_jump_land", "pick_lock",
            // 055
            "tba_filing_search", "stand", "none", "hack_computer", "press_alarm",

            // 060
            "tense", "tense_lowerbody", "stand_run_forward", "stand_run_left", "stand_run_right",
            // 065
            "stand_run_forward_left", "stand_run_forward_right", "stand_run_backward", "stand_run_backward_left", "stand_run_backward_right",
            // 070
            "tense_walk_forward", "tense_walk_left", "tense_walk_right", "tense_walk_forward_left", "tense_walk_forward_right",
            // 075
            "tense_walk_backward", "tense_walk_backward_left", "tense_walk_backward_right", "fire", "reload",
            // 080
            "reload_loop", "reload_finish", "tense_look_forward", "tense_look_left", "tense_look_right",
            // 085
            "tense_look_forward_left", "tense_look_forward_right", "tense_look_backward", "tense_look_backward_left", "tense_look_backward_right",
            // 090
            "tense_turn_left", "tense_turn_right", "tense_turn_forward_left", "tense_turn_forward_right", "tense_turn_backward",
            // 095
            "tense_turn_backward_left", "tense_turn_backward_right", "tense_to_stand", "tense_to_kneel", "tense_to_flat",

            // 100
            "kneel", "kneel_lowerbody", "kneel_run_forward", "kneel_run_left", "kneel_run_right",
            // 105
            "kneel_run_forward_left", "kneel_run_forward_right", "kneel_run_backward", "kneel_run_backward_left", "kneel_run_backward_right",
            // 110
            "kneel_fire", "kneel_reload", "kneel_roll_right_to_kneel", "kneel_roll_left_to_kneel", "kneel_to_stand",
            // 115
            "kneel_to_flat", "kneel_to_tense", "crouch_jump", "crouch_jump_land", "crouch_turn",

            // 120
            "lieflat", "lieflat_fire", "lieflat_reload", "lieflat_reload_loop", "lieflat_reload_finish",
            // 125
            "lieflat_die_headshot", "lieflat_hit", "lieflat_to_stand", "crawl", "crawl",
            // 130
            "crawl", "crawl",
            // 132
            "fly", "sit_drive", "sit_type",
            // 135
            "sit_die", "climb_ladder", "get_off_ladder_top", "get_off_ladder_top", "slide_ladder",
            // 140
            "climb_fence", "climb_wire", "slide_wire",

            // 143
            "tense_hit_stomach", "tense_hit_torso", "tense_hit_torso1", "tense_hit_torso2", "tense_hit_left_leg",
            // 148
            "tense_hit_left_leg1", "tense_hit_left_leg2", "tense_hit_left_leg2", "tense_hit_right_leg", "tense_hit_right_leg1",
            // 153
            "tense_hit_right_leg2", "tense_hit_right_leg3", "tense_hit_left_arm", "tense_hit_left_arm1", "tense_hit_left_arm2",
            // 158
            "tense_hit_left_arm3", "tense_hit_right_arm", "tense_hit_right_arm1", "tense_hit_right_arm2", "tense_hit_right_arm3",
            // 163
            "tense_hit_stomach", "tense_hit_torso", "tense_hit_torso1", "tense_hit_torso2", "tense_hit_left_leg1",
            // 168
            "tense_hit_left_leg2", "tense_hit_left_leg2", "tense_hit_right_leg1", "tense_hit_right_leg2", "tense_hit_right_leg3",
            // 173
            "tense_hit_left_arm1", "tense_hit_left_arm2", "tense_hit_left_arm3", "tense_hit_right_arm1", "tense_hit_right_arm2",
            // 178
            "tense_hit_right_arm3", "kneel_hit_right_leg", "kneel_hit_right_leg1", "kneel_hit_right_leg2", "kneel_hit_right_leg3",
            // 183
            "kneel_hit_left_leg", "kneel_hit_left_leg1", "kneel_hit_left_leg2", "kneel_hit_left_leg3", "lieflat_die_headshot",

            // 188
            "lieflat_die_headshot", "lieflat_die_normal", "lieflat_die_normal", "lieflat_die_front_explosion",
            // 192
            "lieflat_die_back_explosion", "kneel_die_headshot", "kneel_die_normal1", "kneel_die_normal2", "kneel_die_normal3",
            // 197
            "kneel_die_normal4", "kneel_die_normal1", "kneel_die_normal2", "kneel_die_normal1", "kneel_die_normal2",
            // 202
            "kneel_die_normal3", "kneel_die_normal4", "kneel_die_normal1", "kneel_die_normal2", "kneel_die_front_explosion",
            // 207
            "kneel_die_front_explosion", "stand_die_flying", "stand_die_headshot", "stand_die_headshot1", "stand_die_headshot2",
            // 212
            "stand_die_backshot", "stand_die_backshot1", "stand_die_backshot2", "stand_die_normal", "stand_die_normal1",
            // 217
            "stand_die_normal2", "stand_die_normal3", "stand_die_normal4", "stand_die_normal5", "stand_die_normal7",
            // 222
            "stand_die_normal8", "stand_die_normal6", "stand_die_front_explosion", "stand_die_front_explosion", "stand_die_back_explosion",

            // 227
            "stand_die_back_explosion", "death_falling", "swim", "swim_backward", "swim_tread_water",
            // 232
            "swim_death", "weaponraise", "weaponraise", "lieflat_weaponraise", "lieflat_weaponraise",
            // 237
            "defusing_bomb", "tba_silent_kill_guard"
        ];
}
