using System;

namespace FentaTec.Game.Player;

/// <summary>
/// The weapon wheel: opened with the weapons on offer, steered by the mouse's
/// frame delta, and closed to name the weapon whose sector the pointer is in.
/// </summary>
public sealed class WeaponWheel
{
    private float _pointerX;
    private float _pointerY;

    /// <summary>How far from the centre the pointer must be before it picks a sector.</summary>
    public const float DeadZone = 40f;

    /// <summary>How far the pointer may travel from the centre, screen pixels.</summary>
    public const float Reach = 160f;

    /// <summary>How long the wheel takes to open or close, seconds.</summary>
    public const float OpenSeconds = 0.16f;

    /// <summary>Whether the wheel is open.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// How far appearance has got: <c>0</c> hidden, <c>1</c> shown. Opening and
    /// closing each take <see cref="OpenSeconds"/>.
    /// </summary>
    public float Openness { get; private set; }

    /// <summary>
    /// The sector the pointer names, <c>-1</c> when none is hovered.
    /// </summary>
    public int Hovered { get; private set; } = -1;

    /// <summary>The weapon already drawn, <c>-1</c> when none.</summary>
    public int Current { get; private set; } = -1;

    /// <summary>How many sectors the wheel has.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// The angle between the wheel's forward row and the pointer, screen orientation (counter-clockwise
    /// taken as positive); <c>null</c> while the pointer sits inside <see cref="DeadZone"/>.
    /// </summary>
    public float? PointerAngle =>
        _pointerX * _pointerX + _pointerY * _pointerY >= DeadZone * DeadZone
            ? MathF.Atan2(_pointerX, -_pointerY)
            : null;

    /// <summary>Opens the wheel with <paramref name="count"/> sectors and the drawn weapon.</summary>
    public void Open(int count, int current)
    {
        IsOpen = true;
        Count = Math.Max(0, count);
        // A drawn weapon outside the sectors counts as none, so Close can never return a sector
        // that does not exist.
        Current = current >= 0 && current < Count ? current : -1;
        // Hovering starts on the drawn weapon, so closing at once picks nothing.
        Hovered = Current;
        _pointerX = 0f;
        _pointerY = 0f;
    }

    /// <summary>
    /// A frame's mouse steering: accumulates the movement into the pointer,
    /// clamped to <see cref="Reach"/>. Returns whether <see cref="Hovered"/>
    /// moved.
    /// </summary>
    public bool Steer(float dx, float dy)
    {
        // With no sectors, steering does nothing, and SectorAt is never asked for a zero count.
        if (!IsOpen || Count == 0)
        {
            return false;
        }

        _pointerX += dx;
        _pointerY += dy;
        float length = MathF.Sqrt(_pointerX * _pointerX + _pointerY * _pointerY);
        // The pointer is scaled back onto the reach circle and keeps its direction. A flick to
        // (300, 0) ends at (160, 0), so reversing takes at most 160 pixels of travel.
        if (length > Reach)
        {
            _pointerX *= Reach / length;
            _pointerY *= Reach / length;
        }

        // Inside the dead zone the last hover stays, so drifting back to the centre does not clear
        // the pick.
        if (PointerAngle is not float angle)
        {
            return false;
        }

        int sector = SectorAt(angle, Count);
        if (sector == Hovered)
        {
            return false;
        }

        Hovered = sector;
        return true;
    }

    /// <summary>
    /// Closes the wheel and names the pick: the hovered sector unless it is the
    /// one already drawn. -1 keeps the current weapon.
    /// </summary>
    public int Close()
    {
        if (!IsOpen)
        {
            return -1;
        }

        IsOpen = false;
        // Picking the drawn weapon or no sector both give -1, so no weapon is switched.
        return Hovered < 0 || Hovered == Current ? -1 : Hovered;
    }

    /// <summary>Advances the open or close motion by one presented frame.</summary>
    public void Animate(float seconds)
    {
        // A negative frame time counts as zero. At 0.16 s, a 0.04 s frame moves the wheel a
        // quarter of the way.
        Openness = Math.Clamp(Openness + ((IsOpen ? 1f : -1f) * Math.Max(0f, seconds) / OpenSeconds), 0f, 1f);
    }

    /// <summary>
    /// Puts the wheel down without naming a pick, for when the screen is taken away
    /// from under it.
    /// </summary>
    public void Cancel()
    {
        IsOpen = false;
        Openness = 0f;
        Hovered = -1;
    }

    /// <summary>
    /// The sector nearest a pointer angle: sectors centred on their own bearing, the row straight
    /// ahead at zero and sectors counter-clockwise.
    /// </summary>
    public static int SectorAt(float angle, int count)
    {
        if (count <= 0)
        {
            return -1;
        }

        float step = MathF.Tau / count;
        // Adding half a step centres sector 0 on zero. With four sectors, step is π/2, and angles
        // from -π/4 to π/4 give 0.
        float full = (angle + (step * 0.5f)) % MathF.Tau;
        // The % operator keeps the sign of the angle, so a negative result is moved into [0, τ).
        if (full < 0f)
        {
            full += MathF.Tau;
        }

        // Float rounding can give exactly count at the top end; the cap folds that back into the
        // last sector.
        return Math.Min(count - 1, (int)(full / step));
    }
}
