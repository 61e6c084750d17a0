using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The sealed player's pickup absorption — gun pickups, generic pickups (health and
/// ammo), and per-frame origin collection.
/// </summary>
/// <remarks>
/// Each taken pickup fires its event once here; listeners bind sounds and banners.
/// </remarks>
internal sealed class PlayerPickups
{
    private readonly PlayerBody _body;
    /// <summary>
    /// Both registries may stay null. An unbound registry means that kind of pickup is never
    /// collected.
    /// </summary>
    private GunPickupRegistry? _gunPickups;
    private GenericPickupRegistry? _genericPickups;

    internal PlayerPickups(PlayerBody body)
    {
        _body = body;
    }

    /// <summary>Fires once per taken gun pickup.</summary>
    internal event Action<GunPickup>? GunPickedUp;

    /// <summary>Fires once per taken generic pickup.</summary>
    internal event Action<GenericPickup>? GenericPickedUp;

    internal GunPickupRegistry? Guns => _gunPickups;

    /// <summary>Binds the gun pickup registry; null leaves it unbound.</summary>
    internal void UseGuns(GunPickupRegistry? pickups)
    {
        _gunPickups = pickups;
    }

    /// <summary>Binds the generic pickup registry; null leaves it unbound.</summary>
    internal void UseGeneric(GenericPickupRegistry? pickups)
    {
        _genericPickups = pickups;
    }

    /// <summary>Test seam: absorbs one pickup through the carried weapon-set.</summary>
    internal void Take(GunPickup pickup, PlayerWeapons? weapons)
    {
        // Gun pickups need a weapon set to go into. The event fires only when the registry reports
        // the pickup as taken.
        if (weapons is not null && (_gunPickups?.CollectInto(pickup, weapons) ?? false))
            GunPickedUp?.Invoke(pickup);
    }

    /// <summary>Test seam: absorbs one generic pickup through the generic registry.</summary>
    internal void Take(GenericPickup pickup)
    {
        // Without a generic registry nothing is taken and no event fires.
        if (_genericPickups?.Take(pickup) ?? false)
            GenericPickedUp?.Invoke(pickup);
    }

    /// <summary>
    /// Per-frame pickup collection at the player's origin, absorbing every gun pickup
    /// and generic pickup the registries hand back.
    /// </summary>
    internal void Collect(PlayerWeapons? weapons)
    {
        // Gun collection is skipped entirely without a weapon set, but generic pickups are still
        // collected.
        if (weapons is not null && _gunPickups is not null)
            foreach (var taken in _gunPickups.CollectAt(_body.Origin, weapons))
                GunPickedUp?.Invoke(taken);

        if (_genericPickups is { } genericPickups)
            foreach (var taken in genericPickups.CollectAt(_body.Origin))
                GenericPickedUp?.Invoke(taken);
    }
}
