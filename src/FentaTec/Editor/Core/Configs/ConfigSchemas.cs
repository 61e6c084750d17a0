/*
 * Maps a native function's name to the schema of the arguments it takes, for the two natives
 * defined here: weapons and ammunition. Names are compared ordinally, so case must match. Each
 * schema lists its fields in argument order. Each field carries a section label from the constants
 * below and a kind, and may also have a tip, choices, a resource kind or a constant prefix. For
 * looks a native up and gives null for any other name. FieldAt then turns an argument index into
 * that schema's field. Past the end, or with no schema, it gives a generic expression field
 * numbered from one.
 */
namespace FentaTec.Editor.Core.Configs;

/// <summary>What the config entities' fields mean, for the editor that shows them.</summary>
public static class ConfigSchemas
{
    /// <summary>
    /// Section for the fields that identify an entity: the numeric id and script constant of both
    /// natives, plus the weapon's category choice.
    /// </summary>
    const string Identity = "Identity";

    /// <summary>
    /// Section for what the player sees. These fields are mostly text keys, but it also holds the
    /// weapon's sight and ammo display choices and its two lengths: nine weapon fields and two ammo
    /// fields in all.
    /// </summary>
    const string Display = "Shown to the player";

    /// <summary>
    /// Section shared by both natives: six weapon fields, such as calibre and muzzle velocity, and
    /// the ammo's calibre and mass. Each native has a calibre integer, and the ammo tip says the
    /// weapons that take it name this calibre.
    /// </summary>
    const string Ballistics = "Ballistics";

    /// <summary>
    /// Weapon-only section. Its six fields are not contiguous, since fields follow argument order
    /// rather than section order. Reload time sits between penetration and muzzle velocity, both
    /// Ballistics, and the projectile task is the final argument.
    /// </summary>
    const string Firing = "Firing";

    /// <summary>
    /// Section for six numeric weapon fields. These are the least and most spread, and recoil on X
    /// and Z, each recoil axis split into a fixed and a random part.
    /// </summary>
    const string Recoil = "Spread and recoil";

    /// <summary>
    /// Section for text fields whose Values mark them as naming a model: the weapon's gun and
    /// casing models and the ammo's pickup model.
    /// </summary>
    const string Models = "Models";

    /// <summary>
    /// Weapon-only section of thirteen integer fields for whole-body and upper-body animations. It
    /// is the largest section and covers the weapon native's 32nd to 44th arguments.
    /// </summary>
    const string Animations = "Animations";

    /// <summary>
    /// Section for text fields marked as naming a sound: two for the weapon's firing and one for
    /// the ammo's pickup.
    /// </summary>
    const string Sounds = "Sounds";

    /// <summary>
    /// Section holding a single weapon field, the distance guards hear it fire. That field is an
    /// expression whose constants start with HUMANAI_DETECTIONEVENT_ rather than a plain number.
    /// </summary>
    const string Ai = "AI";

    /// <summary>
    /// Ammo-only section of seven integer fields. These are the near and far colours as red, green
    /// and blue, then a flag that is 1 to draw a tracer and 0 not to.
    /// </summary>
    const string Tracer = "Tracer";

    /// <summary>
    /// Each native function's fields, in the order it takes its arguments.
    /// </summary>
    static readonly Dictionary<string, ConfigSchema> ByNative = new(StringComparer.Ordinal)
    {
        ["DefineWeaponType"] = new(
            "DefineWeaponType",
            "Weapon",
            [
                new ConfigField("Weapon id", Identity, ConfigFieldKind.Integer, "The number scripts and the game know the weapon by; unique"),
                new ConfigField("Script id", Identity, ConfigFieldKind.Text, "The constant scripts name it with (WEAPON_ID_AK47)"),
                new ConfigField("Name", Display, ConfigFieldKind.TextKey, "The text key of its name"),
                new ConfigField("Manufacturer", Display, ConfigFieldKind.TextKey),
                new ConfigField("Description", Display, ConfigFieldKind.TextKey),
                new ConfigField("Category", Identity, ConfigFieldKind.Choice, "What kind of weapon it is, which decides how it is held and used")
                {
                    Choices =
                    [
                        "WEAPONTYPE_GUN",
                        "WEAPONTYPE_PISTOL",
                        "WEAPONTYPE_SHOTGUN",
                        "WEAPONTYPE_KNIFE",
                        "WEAPONTYPE_GRENADE",
                        "WEAPONTYPE_BINOCULAR",
                        "WEAPONTYPE_MEDIPACK",
                        "WEAPONTYPE_PROXIMITYMINE",
                    ],
                },
                new ConfigField("Sight", Display, ConfigFieldKind.Choice, "Whether it shows a crosshair")
                {
                    Choices = ["SIGHTDISPLAYTYPE_NONE", "SIGHTDISPLAYTYPE_CROSSHAIR"],
                },
                new ConfigField("Ammo display", Display, ConfigFieldKind.Choice, "How the HUD counts its ammunition")
                {
                    Choices =
                    [
                        "AMMODISPLAYTYPE_NONE",
                        "AMMODISPLAYTYPE_NORMAL",
                        "AMMODISPLAYTYPE_CLIP",
                        "AMMODISPLAYTYPE_BARREL",
                        "AMMODISPLAYTYPE_SHELL",
                        "AMMODISPLAYTYPE_GRENADE",
                    ],
                },
                new ConfigField("Mass (g)", Ballistics, ConfigFieldKind.Integer),
                new ConfigField("Calibre", Ballistics, ConfigFieldKind.Integer, "The ammunition it takes, by calibre (762 for 7.62 mm)"),
                new ConfigField("Damage factor", Ballistics, ConfigFieldKind.Number),
                new ConfigField("Penetration", Ballistics, ConfigFieldKind.Number, "How much it goes through"),
                new ConfigField("Reload time (s)", Firing, ConfigFieldKind.Number),
                new ConfigField("Muzzle velocity", Ballistics, ConfigFieldKind.Number),
                new ConfigField("Bullets per round", Firing, ConfigFieldKind.Integer, "Pellets a shot fires (a shotgun's several)"),
                new ConfigField("Rounds per minute", Firing, ConfigFieldKind.Integer),
                new ConfigField("Rounds per clip", Firing, ConfigFieldKind.Integer),
                new ConfigField("Rounds per burst", Firing, ConfigFieldKind.Integer, "The most a burst fires before the trigger is let go"),
                new ConfigField("Spread, least", Recoil, ConfigFieldKind.Number),
                new ConfigField("Spread, most", Recoil, ConfigFieldKind.Number),
                new ConfigField("Recoil X, fixed", Recoil, ConfigFieldKind.Number),
                new ConfigField("Recoil Z, fixed", Recoil, ConfigFieldKind.Number),
                new ConfigField("Recoil X, random", Recoil, ConfigFieldKind.Number),
                new ConfigField("Recoil Z, random", Recoil, ConfigFieldKind.Number),
                new ConfigField("Type of weapon", Display, ConfigFieldKind.TextKey, "The text key of its kind, as the briefing shows it"),
                new ConfigField("Effective range", Ballistics, ConfigFieldKind.Number),
                new ConfigField("Users", Display, ConfigFieldKind.TextKey, "The text key of who uses it"),
                new ConfigField("Weapon length", Display, ConfigFieldKind.Integer),
                new ConfigField("Barrel length", Display, ConfigFieldKind.Integer),
                new ConfigField("Gun model", Models, ConfigFieldKind.Text) { Values = ConfigValues.Model },
                new ConfigField("Casing model", Models, ConfigFieldKind.Text, "The spent case it ejects") { Values = ConfigValues.Model },
                new ConfigField("Stand", Animations, ConfigFieldKind.Integer),
                new ConfigField("Move", Animations, ConfigFieldKind.Integer),
                new ConfigField("Fire 1", Animations, ConfigFieldKind.Integer),
                new ConfigField("Fire 2", Animations, ConfigFieldKind.Integer),
                new ConfigField("Fire 3", Animations, ConfigFieldKind.Integer),
                new ConfigField("Reload", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, stand", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, walk", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, crouch", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, crouch run", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, run", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, fire", Animations, ConfigFieldKind.Integer),
                new ConfigField("Upper body, reload", Animations, ConfigFieldKind.Integer),
                new ConfigField("Fire sound", Sounds, ConfigFieldKind.Text) { Values = ConfigValues.Sound },
                new ConfigField("Fire loop end sound", Sounds, ConfigFieldKind.Text) { Values = ConfigValues.Sound },
                new ConfigField("Heard by guards within", Ai, ConfigFieldKind.Expression, "How far a guard hears it fire, in world units") { ConstantPrefix = "HUMANAI_DETECTIONEVENT_" },
                new ConfigField("Projectile task", Firing, ConfigFieldKind.Expression, "The task each shot is, followed by its own values") { ConstantPrefix = "TASKTYPE_" },
            ]
        ),

        ["DefineAmmoType"] = new(
            "DefineAmmoType",
            "Ammo",
            [
                new ConfigField("Ammo id", Identity, ConfigFieldKind.Integer, "The number scripts and the game know the ammunition by; unique"),
                new ConfigField("Script id", Identity, ConfigFieldKind.Text, "The constant scripts name it with (AMMO_ID_762)"),
                new ConfigField("Name", Display, ConfigFieldKind.TextKey),
                new ConfigField("Description", Display, ConfigFieldKind.TextKey),
                new ConfigField("Calibre", Ballistics, ConfigFieldKind.Integer, "The weapons that take it name this calibre"),
                new ConfigField("Mass (g)", Ballistics, ConfigFieldKind.Number),
                new ConfigField("Near colour, red", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Near colour, green", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Near colour, blue", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Far colour, red", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Far colour, green", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Far colour, blue", Tracer, ConfigFieldKind.Integer),
                new ConfigField("Draws a tracer", Tracer, ConfigFieldKind.Integer, "1 to draw a tracer, 0 not to"),
                new ConfigField("Pickup model", Models, ConfigFieldKind.Text) { Values = ConfigValues.Model },
                new ConfigField("Pickup sound", Sounds, ConfigFieldKind.Text) { Values = ConfigValues.Sound },
            ]
        ),
    };

    /// <summary>
    /// Gives null for any name that is not an exact key, such as the weapon native written in lower
    /// case, because the dictionary compares ordinally. FieldAt accepts that null: with no schema,
    /// index 0 becomes "Value 1" in section "Values". The weapon schema has 48 fields, so its index
    /// 48 becomes "Value 49" in "More values". Both are expression fields, and the number is
    /// formatted in the invariant culture.
    /// </summary>
    public static ConfigSchema? For(string native) => ByNative.GetValueOrDefault(native);

    /// <summary>The field an argument index is; past the known ones, a value the schema does not name.</summary>
    public static ConfigField FieldAt(ConfigSchema? schema, int index) =>
        schema is not null && index < schema.Fields.Count
            ? schema.Fields[index]
            : new(
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Value {index + 1}"),
                schema is null ? "Values" : "More values",
                ConfigFieldKind.Expression
            );
}
