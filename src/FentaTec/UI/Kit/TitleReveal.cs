using System;
using FentaTec.UI.Animation;

namespace FentaTec.UI.Kit;

/// <summary>
/// Drives a folder or tool change: the title block and its plate leave the surface in
/// one direction, the page swaps, and the next title block returns from the other.
/// The plate behind the title forming and receding, a light sweeping across it and
/// the name deflating as it arrives. Every phase lasts a fixed time, so the whole
/// change stays quick whatever the page contains, and the controller is a pure
/// function of that time: an interrupted animation never resumes from a stale point.
/// </summary>
public sealed class TitleReveal
{
    private enum Phase { Idle, Out, In }

    private const float OutSeconds = 0.23f;
    private const float InSeconds = 1.2f;

    /// <summary>A change in progress, or starting on the next <see cref="Update"/>.</summary>
    public bool IsRunning => _phase != Phase.Idle;

    /// <summary>
    /// Horizontal offset of the title block, along the travel direction, in pixels.
    /// </summary>
    public float TitleOffset { get; private set; }

    /// <summary>
    /// Opacity of the title name.
    /// </summary>
    public float TitleOpacity { get; private set; } = 1.0f;

    /// <summary>
    /// Blur radius applied to the title name while it is in flight, in pixels.
    /// </summary>
    public float TitleBlur { get; private set; }

    /// <summary>
    /// Fractions of the title clipped away at its left and right ends. The exit closes
    /// the clip from the left; the entry opens it again from the right.
    /// </summary>
    public float ClipLeft { get; private set; }
    public float ClipRight { get; private set; }

    /// <summary>
    /// Horizontal spacing of the glyphs, as a fraction of the font size.
    /// </summary>
    public float LetterSpacing { get; private set; } = 0.01f;

    /// <summary>
    /// Separate offsets, in pixels, for each title block.
    /// </summary>
    public float MetaOffset { get; private set; }
    public float DescriptionOffset { get; private set; }

    /// <summary>
    /// Separate opacities for each title block.
    /// </summary>
    public float MetaOpacity { get; private set; } = 1.0f;
    public float DescriptionOpacity { get; private set; } = 1.0f;

    /// <summary>The plate behind the title expands or shrinks with the transition.</summary>
    public float BackgroundScale { get; private set; } = 1.0f;

    /// <summary>
    /// A highlight that sweeps along the top edge of the title plate.
    /// </summary>
    public float SweepProgress { get; private set; }

    /// <summary>
    /// Opacity of the highlight. It is opaque while entering and then dissolves.
    /// </summary>
    public float SweepOpacity { get; private set; }

    private Phase _phase;
    private float _time;
    private Action? _swap;
    private int _direction = 1;

    /// <summary>
    /// Begins the exit animation. <paramref name="direction"/> is signed and gives the side
    /// the title leaves toward. A change already on the way out only updates the swap
    /// action, so the animation never restarts from a later point.
    /// </summary>
    public void Start(int direction, Action swap)
    {
        // Only the sign of direction is kept, and zero counts as positive.
        _direction = direction >= 0 ? 1 : -1;
        // Calling Start again during the exit keeps the current clock and only replaces the swap.
        // The newest swap is the one that runs.
        if (_phase == Phase.Out)
        {
            _swap = swap;
            return;
        }
        _swap = swap;
        _phase = Phase.Out;
        _time = 0.0f;
        Apply();
    }

    /// <summary>
    /// Aborts the exit phase, drops any pending swap and continues with the entry
    /// transition, using the current title.
    /// </summary>
    public void Enter()
    {
        // Enter can be called from any phase, including Idle. It always restarts the entry at time
        // zero and discards the swap without running it.
        _swap = null;
        _phase = Phase.In;
        _time = 0.0f;
        Apply();
    }

    /// <summary>
    /// Instantly ends any change, snapping directly to the idle state
    /// without running a pending swap.
    /// </summary>
    public void Snap()
    {
        _phase = Phase.Idle;
        _time = 0.0f;
        Apply();
    }

    /// <summary>
    /// Advances the animation timer and transitions between phases.
    /// When the exit phase concludes, <see cref="_swap"/> is invoked to update content.
    /// </summary>
    public void Update(float elapsedSeconds)
    {
        if (_phase == Phase.Idle)
        {
            return;
        }

        // A negative elapsed time is treated as zero, so the clock never runs backwards.
        _time += MathF.Max(0.0f, elapsedSeconds);

        // At most one phase change happens per Update. Time past OutSeconds is dropped, and the
        // entry starts from zero.
        if (_phase == Phase.Out && _time >= OutSeconds)
        {
            // If the swap calls Start from inside itself, it sees Phase.Out, so it only replaces
            // _swap. The next line then clears that replacement.
            _swap?.Invoke();
            _swap = null;
            _phase = Phase.In;
            _time = 0.0f;
        }
        else if (_phase == Phase.In && _time >= InSeconds)
        {
            _phase = Phase.Idle;
            _time = 0.0f;
        }

        Apply();
    }

    /// <summary>
    /// Applies animation state.
    /// </summary>
    /// <remarks>
    /// The whole transition is a pure function of the phase and its clock. Nothing is
    /// enqueued and nothing accumulates, which is what keeps an interrupted change from
    /// resuming away from where it was.
    /// </remarks>
    private void Apply()
    {
        // A keyframe that has not reached its own timestamp rests at its starting value.
        static float Out(float time, float delay, float duration) =>
            Easing.Evaluate(Ease.OutCubic, (time - delay) / duration);

        switch (_phase)
        {
            case Phase.Out:
                // The name finishes leaving at 0.22 s and the meta lines at 0.18 s. Both finish
                // before the phase itself ends at OutSeconds (0.23 s); only the plate runs the
                // full length.
                float outProgress = Easing.Evaluate(Ease.InExponential, _time / 0.22f);
                float metaOut = Easing.Evaluate(Ease.Linear, _time / 0.18f);
                float bgOut = Easing.Evaluate(Ease.Linear, _time / OutSeconds);
                TitleOpacity = 1.0f - outProgress;
                // The title leaves opposite to direction and re-enters from the direction side.
                // For example, with direction 1 it exits to -40 px and enters from +60 px.
                TitleOffset = -_direction * 40.0f * outProgress;
                TitleBlur = 10.0f * outProgress;
                ClipLeft = outProgress;
                ClipRight = 0.0f;
                LetterSpacing = 0.01f;
                MetaOpacity = DescriptionOpacity = 1.0f - metaOut;
                MetaOffset = DescriptionOffset = -16.0f * metaOut;
                // The plate grows to 1.08 by the end of the exit. The entry then starts it at 1.1,
                // so it steps up slightly at the swap.
                BackgroundScale = 1.0f + 0.08f * bgOut;
                SweepOpacity = 0.0f;
                SweepProgress = 0.0f;
                break;

            case Phase.In:
                // Each element runs on its own duration and delay; the meta and description
                // lines follow the name, and everything lands together at rest.
                float time = _time;
                float opacity = Out(time, 0.0f, 0.5f);       // the name becomes visible
                float slide = Out(time, 0.0f, 0.7f);
                float deflate = Out(time, 0.0f, 0.5f);       // blur 10 -> 0
                float open = Out(time, 0.0f, 0.65f);         // clip opens from the right
                float tracking = Out(time, 0.0f, 0.9f);      // letter-spacing 0.12 -> 0.01
                float meta = Out(time, 0.12f, 0.5f);
                // The description starts 0.26 s in and finishes at 0.76 s. Every keyframe, the
                // sweep included, has settled before InSeconds (1.2 s), so the switch to Idle
                // causes no visible jump.
                float description = Out(time, 0.26f, 0.5f);
                float rest = Out(time, 0.0f, InSeconds);

                TitleOpacity = opacity;
                TitleOffset = _direction * 60.0f * (1.0f - slide);
                TitleBlur = 10.0f * (1.0f - deflate);
                ClipLeft = 0.0f;
                ClipRight = 1.0f - open;
                // This interpolates from 0.12 down to 0.01. For example, tracking 0.5 gives 0.065.
                LetterSpacing = 0.12f + (0.01f - 0.12f) * tracking;

                MetaOpacity = meta;
                MetaOffset = -16.0f * (1.0f - meta);
                DescriptionOpacity = description;
                DescriptionOffset = -16.0f * (1.0f - description);

                // The plate shrinks from 1.1 back to 1.0 over the whole entry.
                BackgroundScale = 1.1f - 0.1f * rest;

                // The highlight enters with its own slide, so it gets its own easing.
                SweepProgress = Easing.Evaluate(Ease.OutQuint, time / 0.8f);
                // The highlight stays fully opaque for 0.6 s, then fades linearly to zero at 0.9
                // s. For example, t = 0.75 gives 0.5.
                SweepOpacity = time < 0.6f ? 1.0f : 1.0f - Math.Clamp((time - 0.6f) / 0.3f, 0.0f, 1.0f);
                break;

            default:
                // These idle values equal the properties' initial values, so Snap leaves the same
                // state as a freshly created instance.
                MetaOpacity = DescriptionOpacity = 1.0f;
                TitleOpacity = 1.0f;
                MetaOffset = DescriptionOffset = 0.0f;
                ClipRight = ClipLeft = 0.0f;
                TitleBlur = TitleOffset = 0.0f;
                LetterSpacing = 0.01f;
                BackgroundScale = 1.0f;
                SweepProgress = SweepOpacity = 0.0f;
                break;
        }
    }
}
