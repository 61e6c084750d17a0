namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// Flashbang whiteout with two independent channels that each clamp at
/// zero: the visible channel fades by <c>0.006666667</c> per tick, the close
/// channel by <c>0.016666668</c> while above 1 and <c>0.011111112</c> at or
/// below it, and a channel that would fall to <c>1e-06</c> or below snaps to
/// exactly 0.
/// </summary>
public sealed class FlashbangScreenFlash
{
    public const float VisibleFadePerTick = 0.006666667f;
    public const float CloseFadeAboveOnePerTick = 0.016666668f;
    public const float CloseFadeAtOrBelowOnePerTick = 0.011111112f;

    private float _visible;
    private float _close;

    /// <summary>Fading visible channel.</summary>
    public float VisibleStrength => _visible;

    /// <summary>Independent close channel.</summary>
    public float CloseStrength => _close;

    public float Strength => MathF.Max(_visible, _close);

    public bool IsActive => Strength > 0.0f;

    /// <summary>Raise each channel to at least its new contribution.</summary>
    public void Apply(float visible, float close)
    {
        // Negative inputs count as 0, so Apply can only raise a channel, never lower it.
        _visible = MathF.Max(_visible, MathF.Max(0.0f, visible));
        _close = MathF.Max(_close, MathF.Max(0.0f, close));
    }

    public void Tick()
    {
        _visible = Fade(_visible, VisibleFadePerTick);
        _close = Fade(
            _close,
            _close > 1.0f
                ? CloseFadeAboveOnePerTick
                : CloseFadeAtOrBelowOnePerTick);
    }

    public void Clear()
    {
        _visible = 0.0f;
        _close = 0.0f;
    }

    private static float Fade(float strength, float amount)
        => !(strength > amount + 1e-6f) ? 0.0f : strength - amount;
}
