using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The sealed player's scoped optics: the MP5 sight zoom, the Dragunov scope, and
/// binoculars. One held weapon owns the optic at a time; the renderer reads the
/// <see cref="HumanView"/> scales, never this object.
/// </summary>
internal sealed class PlayerOptics
{
    private readonly Mp5SightZoom _sightZoom = new();
    private readonly DragunovScope _dragunovScope = new();
    private readonly BinocularsView _binocularsView = new();

    internal bool IsSniperScoped => _dragunovScope.IsScoped;

    internal BinocularsView Binoculars => _binocularsView;

    /// <summary>Clears every optic's retained latch.</summary>
    internal void Reset()
    {
        _binocularsView.Reset();
        _sightZoom.Reset();
        _dragunovScope.Reset();
    }

    /// <summary>
    /// Drives the optics once per move; the Dragunov owns the scope, binoculars own the
    /// held view for their weapon category, and any other held weapon drives the sight zoom.
    /// </summary>
    /// <remarks>
    /// While the Dragunov is held, <see cref="Mp5SightZoom"/> is settled first. When
    /// binoculars are no longer held but their view is still live, it is reset and the
    /// default framing is restored.
    /// </remarks>
    internal void Tick(PlayerWeapons? weapons, HumanView view, PlayerInputState input)
    {
        // Holding no weapon leaves held null. A missing weapon set counts as ready.
        var held = weapons?.InHand?.Weapon;
        var ready = weapons?.IsWeaponReady ?? true;
        // The Dragunov is recognised by its exact task type name. Any other name falls through to
        // the sight or binocular path.
        if (held is not null && string.Equals(held.Weapon.TypeName, "TASKTYPE_GUNDRAGUNOV", StringComparison.Ordinal))
        {
            // Ticks the sight zoom with no input and forced ready so any zoom it held settles
            // while the scope owns the view.
            _sightZoom.Tick(held, false, view.TanX, view.ViewModelTanX, true);
            var scope = _dragunovScope.Tick(
                held,
                input.Current.IsSet(PlayerInputSlot.Reload),
                input.Previous.IsSet(PlayerInputSlot.Reload),
                input.Current.IsSet(PlayerInputSlot.ZoomOut),
                input.Current.IsSet(PlayerInputSlot.ZoomIn),
                view.TanX,
                view.ViewModelTanX,
                ready);
            // The scope's result alone decides both view scales. Returning here skips the sight
            // and binocular paths.
            view.TanX = scope.TanX;
            view.ViewModelTanX = scope.ViewModelTanX;
            return;
        }

        // Ticks the scope with all inputs off so it can release its zoom once the Dragunov is no
        // longer held. Its result is discarded.
        _dragunovScope.Tick(
            held,
            false,
            false,
            false,
            false,
            view.TanX,
            view.ViewModelTanX,
            true);
        var binoculars = held is not null && held.Category == WeaponCategory.Binocular;
        // The binocular view is cleared only after binoculars leave the hand, before the sight
        // zoom takes the view.
        if (!binoculars && _binocularsView.HasOpticsState)
        {
            _binocularsView.Reset();
            // Restores the fixed default scales so the sight zoom starts from unzoomed framing.
            view.TanX = 1f;
            view.ViewModelTanX = 0.57735026f;
        }

        var sight = binoculars
            ? _binocularsView.Tick(
                held,
                weapons?.ConsumeBinocularToggle() ?? false,
                input.IsSet(PlayerInputSlot.ZoomOut),
                input.IsSet(PlayerInputSlot.ZoomIn),
                view.TanX,
                view.ViewModelTanX,
                input.Current.IsSet(PlayerInputSlot.Reload),
                input.Previous.IsSet(PlayerInputSlot.Reload))
            : _sightZoom.Tick(
                held,
                input.IsRisingEdge(PlayerInputSlot.Reload),
                view.TanX,
                view.ViewModelTanX,
                ready);
        // Whichever optic ran last writes the scales, so the renderer sees one owner per tick.
        view.TanX = sight.TanX;
        view.ViewModelTanX = sight.ViewModelTanX;
    }
}
