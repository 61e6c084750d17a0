using static FentaTec.Game.Ai.AiType;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Sorts creature classes into combat roles; anything unlisted, including unset classes, gets no
/// role.
/// </summary>
public static class AiCombatArms
{
    /// <summary>
    /// Animals, aircraft, ships and crews count as guards, while vehicles and fixed devices like
    /// gates, fuse boxes and keypads count as patrol.
    /// </summary>
    public static AiCombatArm For(FentaTec.Game.Ai.AiType type)
    {
        return type switch
        {
            Rpg_3D => AiCombatArm.Rpg,
            Gunner_3D => AiCombatArm.Gunner,
            J151i_3D or U237_3D => AiCombatArm.NamedCharacter,
            Unsetup_3D => AiCombatArm.None,

            Patrol_Process_3D or
                Guide_3D or
                Fox_3D or
                Helis_3D or
                Ship_3D or
                Crew_3D or
                Sentry_Veh_3D or
                Bird_0_15X15_3d or
                Bird_1_15X15_3d or
                Bird_2_15X15_3d or
                Rat_8X6_3D or
                Str_Dog_40X10_3D
                => AiCombatArm.Guard,

            Car_3D or
                Truck_3D or
                Tanker_3d or
                Cop_Car_3d or
                Main_Gate or
                Fuse_Box_3d or
                Barrel_3d or
                Control_Box_3d or
                Computer_3D or
                Other_Veh_3D or
                Wire_3D or
                Keypad_3d
                => AiCombatArm.Patrol,

            _ => AiCombatArm.None,
        };
    }
}
