/*
 * Publishes the weapon-related constants that scripts can read, through one Register call. A fixed
 * table of name and value pairs is registered as it stands. A second table binds each TASKTYPE_*
 * name to the id of a task type looked up by name, so those values come from the task-type
 * registry rather than being fixed. The public numeric fields are shared with Igi2WeaponFiring,
 * which compares weapon types and fire-task types against them.
 */
namespace FentaTec.Game.Igi2.Weapons;

using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

/// <summary>
/// igi2.exe 3.2.1.673 IGI2Weapon, ScriptInterface, LaserDesignator, binoculars
/// and weapon-menu constants for scripts.  The TASKTYPE_* constants are bound
/// to the declared task types by NAME, so a weapon's fire-type task can be
/// compared with them.
/// </summary>
public static class Igi2WeaponConstants
{
    /// <summary>
    /// Registered as TASKTYPE_NONE; Igi2WeaponFiring skips any fire type whose FireTaskType equals
    /// this value.
    /// </summary>
    public const int NoTaskType = 512;
    /// <summary>
    /// Shared by AMMO_ID_UNDEFINED and WEAPON_ID_UNDEFINED, so both script names hold the same
    /// value.
    /// </summary>
    public const int Undefined = -1;
    /// <summary>
    /// Also the upper bound of the weapon types whose shots Igi2WeaponFiring.CountShots counts,
    /// which are types 0 through 2.
    /// </summary>
    public const int WeaponTypeShotgun = 2;
    /// <summary>
    /// Igi2WeaponFiring.Fire uses this to charge a player's pulled pin from the grenade's held
    /// time.
    /// </summary>
    public const int WeaponTypeGrenade = 4;

    /// <summary>
    /// Several names share a value. For example, WEAPONCATEGORY_EXPLOSIVE, _RPG and _OTHER all
    /// equal WEAPONCATEGORY_NONE at 0, and the GUNSHOT and CANNON detection ranges are both 409600.
    /// </summary>
    private static readonly (string Name, int Value)[] Values =
    [
        ("WEAPONCATEGORY_NONE", 0),
        ("WEAPONCATEGORY_KNIFE", 1),
        ("WEAPONCATEGORY_SIDEARM", 2),
        ("WEAPONCATEGORY_PRIMARY", 3),
        ("WEAPONCATEGORY_GRENADE", 4),
        ("WEAPONCATEGORY_PROXIMITYMINE", 5),
        ("WEAPONCATEGORY_FLASHBANG", 6),
        ("WEAPONCATEGORY_SMOKEGRENADE", 7),
        ("WEAPONCATEGORY_MEDIPACK", 8),
        ("WEAPONCATEGORY_C4", 9),
        ("WEAPONCATEGORY_LASERDESIGNATOR", 10),
        ("WEAPONCATEGORY_THERMOCHEMICAL", 11),
        ("WEAPONCATEGORY_BINOCULARS", 12),
        ("WEAPONCATEGORY_EXPLOSIVE", 0),
        ("WEAPONCATEGORY_RPG", 0),
        ("WEAPONCATEGORY_OTHER", 0),
        ("WEAPONTYPE_GUN", 0),
        ("WEAPONTYPE_PISTOL", 1),
        ("WEAPONTYPE_SHOTGUN", WeaponTypeShotgun),
        ("WEAPONTYPE_KNIFE", 3),
        ("WEAPONTYPE_GRENADE", WeaponTypeGrenade),
        ("WEAPONTYPE_BINOCULAR", 5),
        ("WEAPONTYPE_MEDIPACK", 6),
        ("WEAPONTYPE_PROXIMITYMINE", 7),
        ("WEAPONTYPE_C4BOMB", 8),
        ("WEAPONTYPE_SPECIAL", 9),
        ("SIGHTDISPLAYTYPE_NONE", 0),
        ("SIGHTDISPLAYTYPE_PISTOL", 1),
        ("SIGHTDISPLAYTYPE_SHOTGUN", 2),
        ("SIGHTDISPLAYTYPE_SMG", 3),
        ("SIGHTDISPLAYTYPE_ASSAULTRIFLE", 4),
        ("SIGHTDISPLAYTYPE_MINIMI", 5),
        ("SIGHTDISPLAYTYPE_RPG", 6),
        ("SIGHTDISPLAYTYPE_GRENADE", 7),
        ("SIGHTDISPLAYTYPE_SNIPERRIFLE", 8),
        ("SIGHTDISPLAYTYPE_CROSSHAIR", 0),
        ("SIGHTDISPLAYTYPE_CIRCLE", 0),
        ("AMMODISPLAYTYPE_NONE", 0),
        ("AMMODISPLAYTYPE_NORMAL", 1),
        ("AMMODISPLAYTYPE_CLIP", 2),
        ("AMMODISPLAYTYPE_BARREL", 3),
        ("AMMODISPLAYTYPE_SHELL", 4),
        ("AMMODISPLAYTYPE_GRENADE", 5),
        ("AMMO_ID_UNDEFINED", Undefined),
        ("WEAPON_ID_UNDEFINED", Undefined),
        ("TASKTYPE_NONE", NoTaskType),
        ("HUMANAI_DETECTIONEVENT_GUNSHOT_SILENCED_RANGE", 20480),
        ("HUMANAI_DETECTIONEVENT_GUNSHOT_PISTOL_RANGE", 204800),
        ("HUMANAI_DETECTIONEVENT_GUNSHOT_RANGE", 409600),
        ("HUMANAI_DETECTIONEVENT_CANNON_RANGE", 409600)
    ];

    /// <summary>
    /// Pairs a script constant name with a task-type name. The numeric value is only known once
    /// Register resolves the name against the TaskTypeRegistry.
    /// </summary>
    internal static readonly (string Name, string TaskType)[] TaskTypes =
    [
        ("TASKTYPE_GUN", "Gun"),
        ("TASKTYPE_KNIFE", "Knife"),
        ("TASKTYPE_ZOOM", "Zoom"),
        ("TASKTYPE_FIREMODE", "FireMode"),
        ("TASKTYPE_PULLPIN", "PullPin"),
        ("TASKTYPE_PROJECTILELAUNCHER", "ProjectileLauncher"),
        ("TASKTYPE_C4BOMB", "C4Bomb"),
        ("TASKTYPE_PROXIMITYMINE", "ProximityMine"),
        ("TASKTYPE_REMOTEMINE", "RemoteMine"),
        ("TASKTYPE_MEDIPACK", "Medipack"),
        ("TASKTYPE_LASERDESIGNATOR", "LaserDesignator"),
        ("TASKTYPE_LASERDOTSWITCH", "LaserDotSwitch"),
        ("TASKTYPE_GUNSHOT", "GunShot"),
        ("TASKTYPE_GRENADE", "Grenade"),
        ("TASKTYPE_IMPACTGRENADE", "ImpactGrenade"),
        ("TASKTYPE_MISSILE", "Missile"),
        ("TASKTYPE_ZOOMOVERLAY", "ZoomOverlay"),
        ("TASKTYPE_SNIPEROVERLAY", "SniperOverlay"),
        ("TASKTYPE_AUGSNIPEROVERLAY", "AugSniperOverlay"),
        ("TASKTYPE_DRAGUNOVSNIPEROVERLAY", "DragunovSniperOverlay"),
        ("TASKTYPE_G11SNIPEROVERLAY", "G11SniperOverlay"),
        ("TASKTYPE_G36SNIPEROVERLAY", "G36SniperOverlay"),
        ("TASKTYPE_PSG1SNIPEROVERLAY", "Psg1SniperOverlay"),
        ("TASKTYPE_BINOCULAROVERLAY", "BinocularOverlay"),
        ("TASKTYPE_LASERDESIGNATOROVERLAY", "LaserDesignatorOverlay")
    ];

    public static void Register(NativeRegistry natives, TaskTypeRegistry types)
    {
        // Both null checks run before anything is registered, so a null argument leaves the
        // natives untouched.
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(types);
        foreach (var (name, value) in Values)
        {
            natives.RegisterConstant(name, value);
        }

        // A named slot the @typestable did NOT declare must come out declared:
        // natively hosted but dispatching to nothing would read every
        // Igi2WeaponTypeTask.TaskType(...) comparison as a mismatch.
        foreach (var (name, taskType) in TaskTypes)
        {
            // An existing declaration keeps its id. If "Gun" is already declared with some id,
            // TASKTYPE_GUN receives that same id, and a new empty declaration is made only when
            // the lookup fails.
            var type = types.TryGet(taskType, out var known) ? known : types.Declare(taskType, []);
            natives.RegisterConstant(name, type.Id);
        }
    }
}
