namespace GarnoVik.Game.Igi2.Weapons;

/// <summary>
/// The survey beam-visibility state (<c>igi2sp.exe</c> <c>0x49B650</c> fire / <c>0x49C45F</c> tick / <c>0x49C96F</c>
/// release): the hit task and the tick of the first contact. Mode-independent, so it lives on the operator core and
/// both runtimes reset it through <see cref="Reset"/> instead of reaching the operator's fields.
/// </summary>
public sealed class Igi2LaserDesignatorState
{
    /// <summary>The hit task, a live <c>Igi2Task</c> in client tasks and the weapon system's level identity server-side.</summary>
    public object? HitTask { get; set; }
    /// <summary>The operator's level tick when the beam last hit the current task; cleared when the hit is lost or changes.</summary>
    public int TickFirstHit { get; set; }
    /// <summary>True once the current contact has shown the stronger lock indication (client tick; never advanced server-side).</summary>
    public bool IsLockedOn { get; set; }

    /// <summary>Drops the locked contact (release / lose-lock).</summary>
    public void LoseLock()
    {
        // IsLockedOn is left as is here; only Reset clears it.
        HitTask = null;
        TickFirstHit = 0;
    }

    /// <summary>Clears the whole visibility state for a fresh training period (<c>InitializeInactive</c> loadout init).</summary>
    public void Reset()
    {
        // Unlike LoseLock, this also clears the lock indication, so a new period starts with no
        // stronger indication shown.
        HitTask = null;
        TickFirstHit = 0;
        IsLockedOn = false;
    }

    /// <summary>Resolves a hit task's level identity; <see langword="null"/> keeps the collision owner itself.</summary>
    public Func<int, object?> TaskById { get; set; } = _ => null;

    /// <summary>The operator's level tick ((0x4A9BC4) ticks at 30 Hz).</summary>
    public Func<int> LevelTick { get; set; } = static () => 0;
}
