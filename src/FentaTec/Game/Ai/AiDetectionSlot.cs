/*
 * Per-position state that AiDetectionSchedule.Sweep reads and updates; Register clears it whenever
 * a position is linked to a human, while Unregister only drops the flag.
 */
namespace FentaTec.Game.Ai;

/// <summary>
/// One position's stored state.
/// </summary>
public sealed class AiDetectionSlot
{
    /// <summary>
    /// The record's true size.
    /// </summary>
    public const int Size = 0x30;

    public bool IsRegistered { get; set; }
    public bool IsInCone { get; set; }
    public bool IsVisible { get; set; }
    /// <summary>
    /// Sweeps left before the next cone test; zero means the next sweep tests, so an interval of 2
    /// tests every third sweep.
    /// </summary>
    public int ConeCooldown { get; set; }
    public int RayCooldown { get; set; }
    public double Distance { get; set; }
    public int FirstSeenTick { get; set; }

    public void Register(int tick)
    {
        IsRegistered = true;
        IsInCone = false;
        IsVisible = false;
        ConeCooldown = 0;
        RayCooldown = 0;
        Distance = 0;
        FirstSeenTick = tick;
    }

    public void Unregister() => IsRegistered = false;
}
