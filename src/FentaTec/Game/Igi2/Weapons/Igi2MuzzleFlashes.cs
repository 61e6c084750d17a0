using System.Collections.Generic;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>The muzzle flashes of the weapons that have one, the world's loop and its HUD
/// presentation.</summary>
public sealed class Igi2MuzzleFlashes
{
    private readonly List<Igi2MuzzleFlash> _flashes = new();

    /// <summary>The live flashes.</summary>
    public IReadOnlyList<Igi2MuzzleFlash> Active => _flashes;

    /// <summary>Adds a flash, fired with its weapon.</summary>
    public void Add(Igi2MuzzleFlash flash)
    {
        ArgumentNullException.ThrowIfNull(flash);
        _flashes.Add(flash);
    }

    /// <summary>One loop pass, removing the ended flashes.</summary>
    public void Run() => _flashes.RemoveAll(f => !f.Run());

    /// <summary>The flashes a weapon slot's visual is to show, or null when there are none.</summary>
    public IReadOnlyList<TitleMuzzleFlash>? Present(int weaponObject)
    {
        List<TitleMuzzleFlash>? result = null;
        foreach (Igi2MuzzleFlash flash in _flashes)
        {
            // Only flashes for this slot are presented and marked as drawn; other slots keep
            // theirs unfaded.
            if (flash.WeaponObject != weaponObject)
            {
                continue;
            }

            TitleMuzzleFlash? presented = flash.Present();
            if (presented != null)
            {
                (result ??= new List<TitleMuzzleFlash>()).Add(presented);
            }
        }

        return result;
    }
}
