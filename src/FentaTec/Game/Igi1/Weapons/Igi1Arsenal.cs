using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// The guest's weapon and material tables, loaded the way
/// <c>LoadWeapons</c> does: scripts, dynamic types and writable data first,
/// then the configuration blocks that initialise them, then the materials.
/// </summary>
public sealed record Igi1Arsenal(
    WeaponTypeRegistry Weapons,
    AmmoTypeRegistry Ammunition,
    GameMaterialRegistry Materials,
    int MaterialCount)
{
    /// <summary>
    /// Registers the weapon natives, reads the weapon and material
    /// configurations and registers their guest types. A missing weapon
    /// configuration leaves the weapons without one; a missing material
    /// table is logged and the materials load from what is registered.
    /// </summary>
    public static Igi1Arsenal Load(
        GameLoop loop,
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(logger);

        var weapons = new WeaponTypeRegistry(logger);
        var ammunition = new AmmoTypeRegistry(logger);
        var materials = new GameMaterialRegistry(logger);

        // Natives are registered before the weapon scripts load, so the scripts can bind to them;
        // ammunition and materials follow the same register-then-load order below.
        weapons.Register(loop.Natives);
        weapons.Load(fileSystem, resources, loop.Natives);
        WeaponConfigRegistry.RegisterTypes(loop.Types);

        var configurations = new WeaponConfigRegistry(logger);
        // A return of -1 means no configuration was found; only a loaded configuration is
        // attached, so the weapons keep none otherwise.
        if (configurations.Load(resources, loop.Natives, loop.Tasks) == -1)
            logger.Warning("Weapon", $"No weapon configuration at LOCAL:weapons/weaponconfig.qvm; this title keeps it elsewhere.");
        else
            configurations.AttachTo(weapons);

        ammunition.Register(loop.Natives);
        ammunition.Load(fileSystem, resources, loop.Natives);

        materials.Register(loop.Natives);
        // The material table is registered as a resource only when the file exists; without it,
        // materials load from whatever is already registered.
        if (fileSystem.Exists("LOCAL:material/material.qvm"))
            resources.Register("LOCAL:material/material.qvm", fileSystem.ReadAllBytes("LOCAL:material/material.qvm"));
        else
            logger.Warning("Material", "No material table at LOCAL:material/material.qvm.");

        // The count is kept beside the registry so callers can see how many materials loaded,
        // including zero when the table was missing.
        int materialCount = materials.Load(resources, loop.Natives);
        return new(weapons, ammunition, materials, materialCount);
    }
}
