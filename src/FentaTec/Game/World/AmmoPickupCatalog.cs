using System;
using System.Collections.Generic;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

// Which entry of the ammunition table a pickup answers for, and how much it
// gives. The pickup's ID property is tried first, then its Ammo property, then
// the rows its model name stands for.
public static class AmmoPickupCatalog
{
    // Resolves the ammunition row a pickup gives, or returns false when none
    // of its properties or its model reaches a row.
    public static bool TryResolve(GenericPickup pickup, AmmoTypeRegistry registry, out AmmoType? ammo)
    {
        // Each lookup below writes ammo even when it fails, so a later step overwrites it and the
        // final fallback clears it.
        ArgumentNullException.ThrowIfNull(pickup);
        ArgumentNullException.ThrowIfNull(registry);

        // A non-string ID is passed over, not converted to text.
        if (pickup.Task.TryGetValue("ID", out object? rawId) &&
            rawId is string id &&
            registry.TryGetByScriptId(id, out ammo))
        {
            return true;
        }

        if (pickup.Task.TryGetValue("Ammo", out object? rawAmmo) &&
            rawAmmo is string token &&
            registry.TryGetByScriptId(token, out ammo))
        {
            return true;
        }

        // Model rows are tried in order, so a shared model such as 115_01_1 resolves to its first
        // registered row.
        if (pickup.ModelName is not null &&
            AmmoByModel.TryGetValue(pickup.ModelName, out IReadOnlyList<string>? tokens))
        {
            foreach (string row in tokens)
            {
                if (registry.TryGetByScriptId(row, out ammo))
                {
                    return true;
                }
            }
        }

        // Reached when no property names a known row and the model is unknown or none of its rows
        // is registered.
        ammo = null;
        return false;
    }

    /// <summary>
    /// Case-insensitive; a null or unknown ID gives the empty string, as AMMO_ID_127 does too.
    /// </summary>
    public static string ModelNameForScriptId(string? scriptId) =>
        scriptId is not null && ModelByScriptId.TryGetValue(scriptId, out string? model) ? model : string.Empty;

    // The quantity a row hands over when the pickup's own properties say
    // nothing: fifty for a few rows, one for the rest.
    public static int DefaultAmount(int ammoId)
    {
        // Ids 0, 1, 5, 6 and 12 give 50; every other id gives 1.
        return ammoId switch
        {
            0 or 1 or 5 or 6 => 50,
            12 => 50,
            _ => 1,
        };
    }

    // The quantity a pickup hands over: an ammo pickup's Ammo property when it
    // is a positive number, else the first positive Amount, Rounds or Count,
    // else the row's default.
    public static int Amount(GenericPickup pickup, int ammoId)
    {
        ArgumentNullException.ThrowIfNull(pickup);

        // Only an AmmoPickup reads Ammo as a count; on other tasks Ammo serves only as a row name
        // in TryResolve.
        if (string.Equals(pickup.Task.Type.Name, "AmmoPickup", StringComparison.Ordinal)
            && pickup.Task.TryGetValue("Ammo", out object? shapedAmount))
        {
            // The value may arrive boxed as any of several numeric types; anything
            // else counts as no amount.
            int amount = shapedAmount switch
            {
                short value => value,
                int value => value,
                ushort value => value,
                float value => (int)MathF.Round(value),
                double value => (int)Math.Round(value),
                _ => 0,
            };
            // Zero, a negative value or an unknown type falls through to the named properties.
            if (amount > 0)
            {
                return amount;
            }
        }

        // Checked in order; the first one giving a positive count wins, so Amount beats Rounds and
        // Count.
        string[] names = { "Amount", "Rounds", "Count" };
        for (int i = 0; i < names.Length; i++)
        {
            if (pickup.Task.TryGetValue(names[i], out object? raw))
            {
                // Floating values are rounded: a float of 29.6 gives 30.
                int amount = raw switch
                {
                    short value => value,
                    int value => value,
                    ushort value => value,
                    float value => (int)MathF.Round(value),
                    double value => (int)Math.Round(value),
                    _ => 0,
                };

                if (amount > 0)
                {
                    return amount;
                }
            }
        }

        // Reached when no property gives a positive count.
        return DefaultAmount(ammoId);
    }

    /// <summary>
    /// Two IDs share 115_01_1 and two share 137_01_1, so AmmoByModel lists more than one row for
    /// those models.
    /// </summary>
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

    // The ammunition rows each pickup model may stand for, tried in order.
    private static readonly Dictionary<string, IReadOnlyList<string>> AmmoByModel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["115_01_1"] = new[] { "AMMO_ID_1000", "AMMO_ID_556" },
        ["114_01_1"] = new[] { "AMMO_ID_12" },
        ["118_01_1"] = new[] { "AMMO_ID_357" },
        ["120_01_1"] = new[] { "AMMO_ID_44" },
        ["119_01_1"] = new[] { "AMMO_ID_762" },
        ["116_01_1"] = new[] { "AMMO_ID_919" },
        ["137_01_1"] = new[] { "AMMO_ID_DRAGUNOV", "AMMO_ID_FLASHBANG" },
        ["135_01_1"] = new[] { "AMMO_ID_GRENADE" },
        ["108_05_1"] = new[] { "AMMO_ID_M203" },
        ["104_01_1"] = new[] { "AMMO_ID_MEDIPACK" },
        ["136_01_1"] = new[] { "AMMO_ID_PROXIMITYMINE" },
    };
}
