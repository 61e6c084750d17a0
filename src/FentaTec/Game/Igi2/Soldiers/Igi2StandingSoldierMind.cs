using FentaTec.Game.Igi2.Ai;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>
/// The idle mind — <c>CMind</c>/<c>CMindIdle</c> @ <c>igi2.dll</c> 0x10012C1B/0x10013263:
/// each think step counts the say timer down and hands the body its fixed frame.
/// </summary>
public sealed class Igi2StandingSoldierMind : IIgi2SoldierMind
{
    /// <summary>The ticks a said sound blocks the next one — <c>igi2.dll</c> 0x10037AA0/0x39EF.</summary>
    public const int SayTimeout = 60;

    /// <summary>
    /// Becomes true at the end of the first Run and never goes back.
    /// </summary>
    public bool HasStarted { get; private set; }

    /// <summary>
    /// Scratch frame of 63 floats handed to the body each think step
    /// (<c>igi2.dll</c> 0x10036ED6/0x363B); it stays at zeros.
    /// </summary>
    private readonly float[] _frame = new float[63];

    /// <summary>
    /// 0..60: sounds skipped while the last one is still sounding.
    /// </summary>
    public int SayTimer { get; private set; }

    public void Run(Igi2HumanSoldier soldier)
    {
        ArgumentNullException.ThrowIfNull(soldier);
        // The timer goes down by one per think step and stops at zero, so a say blocks the next
        // for 60 steps.
        if (SayTimer != 0)
            SayTimer--;

        // The same zeroed frame goes to the body every step; it is not re-allocated.
        soldier.Update(_frame);
        HasStarted = true;
    }

    /// <summary>
    /// <c>CAi::SubOrderSay</c> for the non-detail mind — <c>igi2.dll</c> 0x10037AC9/0x39E8: the
    /// sound is played as this mind's own, and only while <c>SayTimer</c> is free.
    /// </summary>
    public void Say(Igi2HumanSoldier soldier, string sound)
    {
        ArgumentNullException.ThrowIfNull(soldier);
        // While the timer runs, the new sound is dropped rather than queued.
        if (SayTimer != 0)
            return;

        // The timer is set before playing, so a Say made from inside PlaySound is blocked.
        SayTimer = SayTimeout;
        soldier.Surroundings.PlaySound(sound);
    }
}
