using System.Collections.Generic;

namespace FentaTec.Game.Weapons;

/// <summary>Which weapons look through a scope — the <c>SCOPED</c> flag the scope-in state tests.</summary>
public static class ScopedWeapons
{
    /// <summary>The weapon has the <c>SCOPED</c> flag in <c>WEAPON.DAT</c>.</summary>
    public static bool IsScoped(string? weaponId) =>
        weaponId is { Length: > 0 } && Scoped.Contains(weaponId);

    /// <summary>
    /// Matching ignores case, so any casing of these ids counts. A null or empty id is never
    /// scoped.
    /// </summary>
    private static readonly HashSet<string> Scoped = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "WEAPON_ID_DRAGUNOV",
        "WEAPON_ID_PSG1",
        "WEAPON_ID_PSG1SD",
        "WEAPON_ID_BARRET",
        "WEAPON_ID_BARRETTHERMO",
    };
}
