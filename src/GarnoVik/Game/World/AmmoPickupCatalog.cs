using System;
using System.Collections.Generic;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.World;

/// <summary>
/// Maps the registered ammo pickup placements to loaded ammo types without altering the game data.
/// </summary>
public static class AmmoPickupCatalog
{
    /// <summary>
    /// Tries the explicit ID, then the Ammo property, then the pickup's model; a string that names
    /// no registered type falls through to the next source.
    /// </summary>
    public static bool TryResolve(GenericPickup pickup, AmmoTypeRegistry registry, out AmmoType? ammo)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        ArgumentNullException.ThrowIfNull(registry);

        if (pickup.Task.TryGetValue("ID", out object? identifier) &&
            identifier is string explicitId &&
            registry.TryGetByScriptId(explicitId, out ammo))
        {
            return true;
        }

        // Ammo is read here only as a script identifier; a numeric Ammo is an amount and is
        // handled by Amount.
        if (pickup.Task.TryGetValue("Ammo", out object? ammunition) &&
            ammunition is string ammoProperty &&
            registry.TryGetByScriptId(ammoProperty, out ammo))
        {
            return true;
        }

        // Otherwise the pickup's model names the candidate ammo types, tried in order.
        if (pickup.ModelName != null &&
            AmmoByModel.TryGetValue(pickup.ModelName, out IReadOnlyList<string>? candidates))
        {
            // List order decides a shared model: 115_01_1 resolves to AMMO_ID_1000 before
            // AMMO_ID_556 whenever both are registered.
            foreach (string candidate in candidates)
            {
                if (registry.TryGetByScriptId(candidate, out ammo))
                {
                    return true;
                }
            }
        }

        // Reached when no source names a registered type, including a pickup with no model.
        ammo = null;
        return false;
    }

    /// <summary>
    /// Resolves a script ammo identifier to the model that draws it, or an empty string when
    /// none is registered.
    /// </summary>
    public static string ModelNameForScriptId(string? scriptId)
    {
        // Lookup ignores case; AMMO_ID_127 maps to an empty string, just as an unknown or null
        // identifier does.
        return scriptId is not null && ModelByScriptId.TryGetValue(scriptId, out string? modelName)
            ? modelName
            : string.Empty;
    }

    // Script ammo identifiers and the models that draw them.
    private static readonly Dictionary<string, string> ModelByScriptId = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AMMO_ID_1000"] = "115_01_1",
        ["AMMO_ID_12"] = "114_01_1",
        ["AMMO_ID_127"] = string.Empty,
        ["AMMO_ID_357"] = "118_01_1",
        ["AMMO_ID_44"] = "120_01_1",
        ["AMMO_ID_556"] = "115_01_1",
        ["AMMO_ID_762"] = "119_01_1",
        ["AMMO_ID_919"] = "116_01_1",
        ["AMMO_ID_DRAGUNOV"] = "137_01_1",
        ["AMMO_ID_FLASHBANG"] = "137_01_1",
        ["AMMO_ID_GRENADE"] = "135_01_1",
        ["AMMO_ID_M203"] = "108_05_1",
        ["AMMO_ID_MEDIPACK"] = "104_01_1",
        ["AMMO_ID_PROXIMITYMINE"] = "136_01_1",
    };

    // Maps a model name to candidate registered ammo type script names.
    private static readonly Dictionary<string, IReadOnlyList<string>> AmmoByModel =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["115_01_1"] = ["AMMO_ID_1000", "AMMO_ID_556"],
            ["114_01_1"] = ["AMMO_ID_12"],
            ["118_01_1"] = ["AMMO_ID_357"],
            ["120_01_1"] = ["AMMO_ID_44"],
            ["119_01_1"] = ["AMMO_ID_762"],
            ["116_01_1"] = ["AMMO_ID_919"],
            ["137_01_1"] = ["AMMO_ID_DRAGUNOV", "AMMO_ID_FLASHBANG"],
            ["135_01_1"] = ["AMMO_ID_GRENADE"],
            ["108_05_1"] = ["AMMO_ID_M203"],
            ["104_01_1"] = ["AMMO_ID_MEDIPACK"],
            ["136_01_1"] = ["AMMO_ID_PROXIMITYMINE"],
        };

    // The scripts' fallback count, for a pickup whose placement states no amount.
    public static int DefaultAmount(int ammoId)
    {
        // Identifiers 0, 1, 5, 6 and 12 default to 50; every other identifier, including
        // negatives, defaults to 1.
        return ammoId switch
        {
            0 or 1 or 5 or 6 or 12 => 50,
            _ => 1,
        };
    }

    // An AmmoPickup states its amount in an `Ammo` property; other placements may state it under
    // another name. A pickup that states none gets the default amount.
    public static int Amount(GenericPickup pickup, int ammoId)
    {
        ArgumentNullException.ThrowIfNull(pickup);

        // The Ammo property counts as an amount only on an AmmoPickup task; other task types skip
        // straight to the alternative names.
        if (string.Equals(((GameTask)pickup.Task).Type.Name, "AmmoPickup", StringComparison.Ordinal)
            && pickup.Task.TryGetValue("Ammo", out object? stated))
        {
            // Unsupported value types count as 0; floats round half to even, so 2.5 becomes 2.
            int count = stated switch
            {
                short shortCount => shortCount,
                int intCount => intCount,
                ushort ushortCount => ushortCount,
                float floatCount => (int)MathF.Round(floatCount),
                double doubleCount => (int)Math.Round(doubleCount),
                _ => 0,
            };
            // Zero or negative amounts are ignored, so the lookup continues to the other names.
            if (count > 0)
            {
                return count;
            }
        }

        // The other names an amount may be stated under.
        foreach (string name in new[] { "Amount", "Rounds", "Count" })
        {
            // Names are tried in order, and the first one holding a positive count wins.
            if (pickup.Task.TryGetValue(name, out object? value))
            {
                int count = value switch
                {
                    short shortCount => shortCount,
                    int intCount => intCount,
                    ushort ushortCount => ushortCount,
                    float floatCount => (int)MathF.Round(floatCount),
                    double doubleCount => (int)Math.Round(doubleCount),
                    _ => 0,
                };
                if (count > 0)
                {
                    return count;
                }
            }
        }

        // Reached when no property states a positive count.
        return DefaultAmount(ammoId);
    }
}
