using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Sniper scope state for TASKTYPE_GUNDRAGUNOV. The weapon's first authored value is the
/// minimum view tangent. A fresh alternate press toggles the scope; while scoped, zoom in
/// (or a held alternate) multiplies the tangent by 0.96 down to that minimum, and zoom out
/// multiplies it by 1.04 up to the inactive view.
/// </summary>
public sealed class DragunovScope
{
    public const string TaskType = "TASKTYPE_GUNDRAGUNOV";
    public const float ZoomInFactor = 0.96f;
    public const float ZoomOutFactor = 1.04f;
    public const float ScopedRecoilFactor = 0.05f;
    private WeaponType? _weapon;
    public bool IsScoped { get; private set; }

    public void Reset()
    {
        _weapon = null;
        IsScoped = false;
    }

    public SightZoomFrame Tick(WeaponType? weapon, bool alternateHeld,
        bool alternateHeldLastTick, bool zoomInHeld, bool zoomOutHeld,
        float tanX, float viewModelTanX, bool weaponReady = true)
    {
        if (!ReferenceEquals(_weapon, weapon))
        {
            // A weapon switch unscopes and drops the caller's tangents so the new weapon starts at
            // the inactive view.
            _weapon = weapon; IsScoped = false;
            tanX = HumanView.DefaultTanX; viewModelTanX = HumanView.DefaultViewModelTanX;
        }
        if (!TryGetMinimum(weapon, out float minimumTanX))
        {
            IsScoped = false; return new SightZoomFrame(HumanView.DefaultTanX, HumanView.DefaultViewModelTanX);
        }
        // While the weapon is not ready, the whole scoped/zoom state machine is
        // blocked, including new alternate press edges.
        if (!weaponReady) return new SightZoomFrame(tanX, viewModelTanX);

        bool toggle = alternateHeld && !alternateHeldLastTick;
        if (IsScoped)
        {
            // A fresh alternate press clears the scoped state at once and
            // therefore does not enter the zoom in/out chain.
            if (toggle)
            {
                IsScoped = false;
                return new SightZoomFrame(HumanView.DefaultTanX, HumanView.DefaultViewModelTanX);
            }
            // The last-tick hold routes to zoom in, so a held alternate keeps zooming in from the
            // tick after the press.
            if (!zoomInHeld && !alternateHeldLastTick)
            {
                if (zoomOutHeld)
                {
                    if (HumanView.DefaultTanX > tanX)
                    {
                        tanX *= ZoomOutFactor;
                        viewModelTanX *= ZoomOutFactor;
                    }
                    // The step can overshoot the inactive view, so it is clamped back and the
                    // view-model tangent reset with it.
                    if (HumanView.DefaultTanX < tanX)
                    { tanX = HumanView.DefaultTanX; viewModelTanX = HumanView.DefaultViewModelTanX; }
                }
            }
            else if (tanX > minimumTanX)
            {
                tanX *= ZoomInFactor;
                viewModelTanX *= ZoomInFactor;
            }
        }
        else if (toggle)
            IsScoped = true;
        return new SightZoomFrame(tanX, viewModelTanX);
    }

    private static bool TryGetMinimum(WeaponType? weapon, out float minimumTanX)
    {
        minimumTanX = 0f;
        if (weapon is null || !string.Equals(weapon.Weapon.TypeName, TaskType, StringComparison.Ordinal) ||
            weapon.Weapon.Values.Count == 0)
            return false;
        minimumTanX = weapon.Weapon.Values[0];
        return true;
    }
}
