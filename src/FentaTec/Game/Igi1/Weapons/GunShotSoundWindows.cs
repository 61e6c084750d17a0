using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// The impact and ricochet sound debounces — <c>CxGunShotSndTask</c>'s
/// <c>lastPlaySoundTime</c>/<c>RandomDebounce2</c> and
/// <c>lastPlaySoundTime1</c>/<c>RandomDebounce1</c>.
///
/// <para>Two independent windows: a hard surface must be able to ricochet
/// while the impact sound next to it is still closed. Carried on the weapon
/// <i>system</i>, not the rounds.</para>
///
/// Ricochet uses only four sounds where impact uses six.
/// </summary>
public sealed class GunShotSoundWindows
{
    /// <summary>
    /// Only the first four entries are ever drawn from, since the pick is bounded by four.
    /// </summary>
    public static readonly IReadOnlyList<string> RicochetSounds =
        Igi1.World.BulletImpactSounds.RicochetSounds;

    /// <summary>Impact window — <c>RandomDebounce2</c>.</summary>
    private int _impactStamp = -1, _impactQuiet;

    /// <summary>Ricochet window — <c>RandomDebounce1</c>.</summary>
    private int _ricochetStamp = -1, _ricochetQuiet;

    /// <summary>
    /// Resets both windows, so an impact is never swallowed by a stale
    /// debounce.
    /// </summary>
    public void Reset()
    {
        // Minus one marks the window as never closed, so the first impact after a reset always
        // plays.
        _impactStamp = -1;
        _impactQuiet = 0;
        _ricochetStamp = -1;
        _ricochetQuiet = 0;
    }

    /// <summary>Whether the impact window is open.</summary>
    public bool ImpactOpen(int now) => IsOpen(_impactStamp, _impactQuiet, now);

    public void CloseImpact(int now, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        _impactStamp = now;
        // The quiet period is six to eleven ticks, taken from six plus a draw bounded by six.
        _impactQuiet = (int)random.NextBounded(6) + 6; // NextDebounce
    }

    /// <summary>
    /// <c>TryPlayRicochetSound</c> — picks one of the ricochet sounds and
    /// closes the ricochet window. Null where its debounce has not opened.
    /// </summary>
    public string? TryRicochet(int now, IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);

        // A closed ricochet window yields null and leaves the stamp and quiet period as they were,
        // so another try while closed still fails.
        if (!IsOpen(_ricochetStamp, _ricochetQuiet, now))
            return null;

        string sound = RicochetSounds[(int)random.NextBounded(4)];
        _ricochetStamp = now;
        _ricochetQuiet = (int)random.NextBounded(6) + 6;
        return sound;
    }

    /// <summary>
    /// A stamp of -1 means the window never closed. The absolute difference also reopens the window
    /// when the clock runs backwards past the quiet period.
    /// </summary>
    private static bool IsOpen(int stamp, int quiet, int now) =>
        stamp == -1 || Math.Abs(now - stamp) > quiet;
}
