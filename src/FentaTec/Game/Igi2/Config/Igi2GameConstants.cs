using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Config;

/// <summary>
/// IGI 2's native-namespace script constants. Each group mirrors a C <c>enum</c> (menu
/// destinations, game modes, graphics settings).
/// </summary>
public static class Igi2GameConstants
{
    /// <summary>
    /// Registers every entry of All. A null registry throws before any constant is registered.
    /// </summary>
    public static void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // Constants are registered in table order. Values repeat across groups (several are 0), so
        // only the name tells them apart. The table alone does not prevent a duplicate name.
        foreach (var (name, value) in All)
        {
            natives.RegisterConstant(name, value);
        }
    }

    /// <summary>
    /// Binds the task-type constants. A type that is not yet known is declared without
    /// parameters, and the constant gets its id.
    /// </summary>
    public static void RegisterTaskTypes(NativeRegistry natives, TaskTypeRegistry types)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(types);

        foreach (var (constant, typeName) in TaskTypes)
        {
            // A type declared elsewhere keeps its own declaration and parameters. Only an unknown
            // name is declared, with an empty parameter list, so every constant in the table
            // always gets an id. A second run reuses the types the first run declared.
            TaskType type = types.TryGet(typeName, out TaskType? declared)
                ? declared!
                : types.Declare(typeName, []);

            // The constant is bound to the type's id, not its name, so scripts see whatever id the
            // registry assigned.
            natives.RegisterConstant(constant, type.Id);
        }
    }

    /// <summary>
    ///   Every numeric constant the game registers, in registration order.
    /// </summary>
    public static IReadOnlyList<(string Name, int Value)> All { get; } =
    [
        // Game modes.
        ("GAME_GAMEMODE_SINGLEPLAYER", 0),
        ("GAME_GAMEMODE_MULTIPLAYER",  1),

        // Menu destinations.
        ("MENUMANAGER_IDLE",            10),
        ("MENUMANAGER_QUIT",            11),
        ("MENUMANAGER_QUITTOMAINMENU",  12),
        ("MENUMANAGER_STARTGAME",       14),
        ("MENUMANAGER_JOINGAME",        15),

        // Graphics options.
        ("DIRECT3DRENDER_FILTERINGTYPE_BILINEAR",    0),
        ("DIRECT3DRENDER_FILTERINGTYPE_TRILINEAR",   1),
        ("DIRECT3DRENDER_FILTERINGTYPE_ANISOTROPIC", 2),

        ("GFXOPTIONS_ANTIALIASING_DISABLED", 0),
        ("GFXOPTIONS_ANTIALIASING_X2",       1),
        ("GFXOPTIONS_ANTIALIASING_X4",       2),
        ("GFXOPTIONS_ANTIALIASING_X6",       3),

        ("WATERRENDER_QUALITY_NORMAL",   0),
        ("WATERRENDER_QUALITY_HIGH",     1),
        ("WATERRENDER_QUALITY_HIGHEST",  2),

        ("GFXOPTIONS_DETAIL_HIGH",     0),
        ("GFXOPTIONS_DETAIL_MEDIUM",   1),
        ("GFXOPTIONS_DETAIL_LOW",      2),
        ("GFXOPTIONS_DETAIL_CUSTOM",   3),

        ("GFXOPTIONS_TEXTUREDETAIL_HIGH",     0),
        ("GFXOPTIONS_TEXTUREDETAIL_LOW",      1),
        ("GFXOPTIONS_TEXTUREDETAIL_ULTRALOW", 2),

        // Human teams.
        ("HUMAN_TEAM_GOOD", 0),
        ("HUMAN_TEAM_BAD",  1),

        // Column-view data types.
        ("COLUMNVIEW_DATATYPE_BASICSTRING",   0),
        ("COLUMNVIEW_DATATYPE_NUMERICSTRING", 1),
    ];

    /// <summary>
    ///   Constant name to task-type name, in table order. Types not declared elsewhere are
    ///   declared empty and bind by name.
    /// </summary>
    public static IReadOnlyList<(string Constant, string TypeName)> TaskTypes { get; } =
    [
        ("TASKTYPE_AISTATIONARYGUN", "AIStationaryGun"),
        ("TASKTYPE_BOMBBACKPACK",    "BombBackpack"),
        ("TASKTYPE_CARDOOR",         "CarDoor"),
        ("TASKTYPE_DEATHZONE",       "DeathZone"),
        ("TASKTYPE_DRAWER",          "Drawer"),
        ("TASKTYPE_GLASS",           "Glass"),
        ("TASKTYPE_GRENADEPIN",      "GrenadePin"),
        ("TASKTYPE_HITZONE",         "HitZone"),
        ("TASKTYPE_LADDER",          "Ladder"),
        ("TASKTYPE_PRIMARYMAGICOBJ", "PrimaryMagicObj"),
        ("TASKTYPE_RPGROCKET",       "RPGRocket"),
        ("TASKTYPE_SHADOWVOLUME",    "ShadowVolume"),
        ("TASKTYPE_WEAPONMAGICOBJ",  "WeaponMagicObj"),
    ];
}
