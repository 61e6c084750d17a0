using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

// The MP5SD view-zoom controller. Only a weapon of the MP5SD task type zooms; its minimum
// tan is the weapon's first value. While active, each tick multiplies both the view and the
// view-model tans by 0.8 until the minimum is passed; when inactive, each tick divides by 0.8
// until the view is back at one, where the view model returns to its 30° default.
// Changing weapon resets the zoom, and a weapon not ready to fire shows the unzoomed view.
public sealed class Mp5SightZoom
{
    public const string TaskType = "TASKTYPE_GUNMP5SD";
    public const float ZoomInFactor = 0.8f;
    public const float ZoomOutFactor = 1f / ZoomInFactor;

    private WeaponType? _weapon;
    public bool IsActive { get; private set; }

    public void Reset()
    {
        _weapon = null;
        IsActive = false;
    }

    public SightZoomFrame Tick(
        WeaponType? weapon,
        bool togglePressed,
        float tanX,
        float viewModelTanX,
        bool weaponReady = true)
    {
        // A different weapon, compared by reference, starts unzoomed, so the tans passed in for
        // the old weapon are ignored.
        if (!ReferenceEquals(_weapon, weapon))
        {
            _weapon = weapon;
            IsActive = false;
            tanX = 1f;
            viewModelTanX = 0.57735026f;
        }
        // A weapon with no minimum, whether null, another task type or no values, never zooms.
        if (!TryGetMinimum(weapon, out var minimumTanX))
        {
            IsActive = false;
            return new SightZoomFrame(1f, 0.57735026f);
        }

        if (!weaponReady)
        {
            // The toggle is discarded and the unzoomed view presented.
            IsActive = false;
            return new SightZoomFrame(1f, 0.57735026f);
        }

        if (togglePressed)
            IsActive = !IsActive;
        if (IsActive)
        {
            // The last step may overshoot the minimum; for example, from 0.8 with a minimum of 0.7
            // one step reaches 0.64 and zooming then stops.
            if (tanX > minimumTanX)
            {
                tanX *= ZoomInFactor;
                viewModelTanX *= ZoomInFactor;
            }
        }
        else if (tanX < 1f)
        {
            tanX *= ZoomOutFactor;
            viewModelTanX *= ZoomOutFactor;
            // Dividing by 0.8 can overshoot one, so both tans snap back to their exact defaults.
            if (tanX > 1f)
            {
                tanX = 1f;
                viewModelTanX = 0.57735026f;
            }
        }
        return new SightZoomFrame(tanX, viewModelTanX);
    }

    private static bool TryGetMinimum(WeaponType? weapon, out float minimumTanX)
    {
        minimumTanX = 0f;
        // A weapon with an empty value list has no minimum and so never zooms.
        if (weapon is null ||
            !string.Equals(weapon.Weapon.TypeName, TaskType, StringComparison.Ordinal) ||
            weapon.Weapon.Values.Count == 0)
        {
            return false;
        }
        minimumTanX = weapon.Weapon.Values[0];
        return true;
    }
}
