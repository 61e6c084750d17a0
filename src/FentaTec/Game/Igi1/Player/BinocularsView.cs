using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Retail BinocularView state for the binocular weapon task. The toggle opens and closes the optics.
/// While closed the already established view is returned unchanged; while open zoom in and zoom out
/// step the view by the same factors as the retail scope state machine.
/// </summary>
public sealed class BinocularsView
{
    public const string TaskType = "TASKTYPE_BINOCULAR";
    public const float ZoomInFactor = 0.96f;
    public const float ZoomOutFactor = 1.04f;
    public const string DefaultFovTag = "Binocular - Default FOV (degrees)";
    public const string MaxFovTag = "Binocular - Max FOV (degrees)";
    public const string MinFovTag = "Binocular - Min FOV (degrees)";
    private const float DefaultFovDegrees = 70f;
    private const float MaxFovDegrees = 90f;
    private const float MinFovDegrees = 5f;
    private WeaponType? _weapon;
    private bool _latched;

    public bool IsOpen { get; private set; }
    public bool HasOpticsState => IsOpen;

    public bool OpenedThisTick { get; private set; }

    public bool ClosedThisTick { get; private set; }

    public bool ZoomChangedThisTick { get; private set; }

    /// <summary>
    /// True when a held zoom input stepped the view this tick, independent of whether the visible
    /// tangent changed, so consumers get explicit zoom activity instead of inferring it.
    /// </summary>
    public bool ZoomSteppingThisTick { get; private set; }

    public void Reset()
    {
        _weapon = null;
        _latched = false;
        IsOpen = false;
        OpenedThisTick = false;
        ClosedThisTick = false;
        ZoomChangedThisTick = false;
        ZoomSteppingThisTick = false;
    }

    /// <summary>
    /// Advances one input tick. The supplied view is the already-established camera zoom. The toggle
    /// opens the optics at the authored default; while open, zoom in and zoom out step the view, and
    /// the alternate hold zooms in. Releasing the alternate hold flips a latch; while latched, the
    /// next alternate press restores the authored default.
    /// </summary>
    public SightZoomFrame Tick(WeaponType? weapon, bool togglePressed, bool zoomInHeld,
        bool zoomOutHeld, float tanX, float viewModelTanX, bool alternateHeld = false,
        bool alternateHeldLastTick = false)
    {
        OpenedThisTick = false;
        ClosedThisTick = false;
        ZoomChangedThisTick = false;
        ZoomSteppingThisTick = false;
        // A weapon switch drops the optics and reports a close only if they were open, so the new
        // weapon never starts zoomed.
        if (!ReferenceEquals(_weapon, weapon))
        {
            ClosedThisTick = IsOpen;
            _weapon = weapon;
            IsOpen = false;
        }
        // Any weapon that is not the binocular task forces the closed frame every tick, even if
        // the toggle was pressed.
        if (!TryGetBounds(weapon, out float minimum, out float maximum, out float authoredDefault))
        { IsOpen = false; return Closed(tanX); }
        if (togglePressed)
        {
            IsOpen = !IsOpen;
            OpenedThisTick = IsOpen;
            ClosedThisTick = !IsOpen;
            if (!IsOpen) return Closed(tanX);
            // Opening always clears the latch, so the first alternate hold after opening zooms in
            // instead of restoring the default.
            _latched = false;
            // Opening jumps straight to the authored default; the change flag reports whether the
            // caller's view actually moved.
            ZoomChangedThisTick = tanX != authoredDefault;
            return new SightZoomFrame(authoredDefault, HumanView.DefaultViewModelTanX);
        }
        // While closed the caller's view passes through untouched, so another sight can keep
        // control of the zoom.
        if (!IsOpen) return new SightZoomFrame(tanX, HumanView.DefaultViewModelTanX);
        float before = tanX;
        // The latch flips on the release edge of the alternate hold, not on the press.
        if (!alternateHeld && alternateHeldLastTick)
            _latched = !_latched;
        // A fresh press while latched snaps back to the default this tick and skips stepping, even
        // if zoom in is held too.
        if (alternateHeld && !alternateHeldLastTick && _latched)
            tanX = authoredDefault;
        else if (zoomInHeld || (alternateHeld && !_latched))
        {
            // The bound is checked before the step, so one step can overshoot the minimum by up to
            // 4 percent; zoom out overshoots the maximum the same way.
            if (tanX > minimum)
            {
                tanX *= ZoomInFactor;
                ZoomSteppingThisTick = true;
            }
        }
        else if (zoomOutHeld && tanX < maximum)
        {
            tanX *= ZoomOutFactor;
            ZoomSteppingThisTick = true;
        }
        // Compares against the value on entry, so a default restore that lands on the same tangent
        // reports no change.
        ZoomChangedThisTick = tanX != before;
        return new SightZoomFrame(tanX, HumanView.DefaultViewModelTanX);
    }

    /// <summary>
    /// Returns the normalized zoom-in phase: zero at or beyond the authored default view, one at the
    /// minimum FOV bound, using the authored tags. Inactive or malformed data produce zero.
    /// </summary>
    public float ZoomInFraction(float currentTanX)
    {
        if (!TryGetBounds(_weapon, out float minimum, out _, out float authoredDefault) ||
            authoredDefault <= minimum) return 0f;
        // Example with a default of 0.7 and a minimum of 0.04: a current tangent of 0.37 gives
        // 0.33 / 0.66 = 0.5.
        return Math.Clamp((authoredDefault - currentTanX) / (authoredDefault - minimum), 0f, 1f);
    }

    /// <summary>
    /// Converts a full FOV angle to the tangent of its half angle, so 90 degrees gives tan(45) = 1.
    /// </summary>
    public static float HalfAngleTangent(float degrees) =>
        (float)Math.Tan(degrees * 0.5f * (double)(MathF.PI / 180f));

    private SightZoomFrame Closed(float tanX)
    {
        // Reports a change whenever the incoming view differs from the inactive one, so closing an
        // already closed view reports nothing.
        ZoomChangedThisTick = tanX != HumanView.DefaultTanX;
        return new SightZoomFrame(HumanView.DefaultTanX, HumanView.DefaultViewModelTanX);
    }

    private static bool TryGetBounds(WeaponType? weapon, out float minimum, out float maximum,
        out float authoredDefault)
    {
        minimum = maximum = authoredDefault = 0f;
        if (weapon is null || !string.Equals(weapon.Weapon.TypeName, TaskType, StringComparison.Ordinal))
            return false;
        // Each bound falls back to its built-in degree value separately when the config or that
        // tag is missing.
        authoredDefault = HalfAngleTangent(Tag(weapon, DefaultFovTag, DefaultFovDegrees));
        maximum = HalfAngleTangent(Tag(weapon, MaxFovTag, MaxFovDegrees));
        minimum = HalfAngleTangent(Tag(weapon, MinFovTag, MinFovDegrees));
        return true;
    }

    private static float Tag(WeaponType weapon, string tag, float fallback)
    {
        WeaponConfigTask? config = weapon.RetailConfig;
        return config is not null && WeaponConfigRegistry.TryGetRealTag(config, tag, out float value)
            ? value : fallback;
    }
}
